using System.IO.Compression;
using System.Text.Json;
using TesQ.Core.Backup;
using TesQ.Core.Data;
using TesQ.Core.Services;
using TesQ.Core.Settings;
using TesQ.Core.Workspaces;

namespace TesQ.Core.Tests;

public class BackupTests : CoreTestBase
{
    private static readonly string SettingsDir = Path.Combine(ConfigHome, "TesQ");
    private string BackupDir => Path.Combine(WorkDir, "backups");
    private static IBackupService Backup => ServiceLocator.Backup;

    private BackupOptions Options(WorkspaceInfo ws, BackupScope scope, int retention = 5) => new()
    {
        DestinationPath = BackupDir,
        WorkspaceId = ws.Id,
        WorkspaceName = ws.Name,
        DbFilePath = ws.ConnectionKey,
        AttachmentsDir = Path.GetDirectoryName(ws.ConnectionKey)!,
        SettingsDir = SettingsDir,
        Scope = scope,
        RetentionCount = retention
    };

    private static RestoreOptions Restore(string file, BackupScope scope) =>
        new() { BackupFilePath = file, SettingsDir = SettingsDir, Scope = scope };

    /// <summary>
    /// Uses the test database but is not in the registry.
    /// </summary>
    private WorkspaceInfo Unregistered(string name) => new() { Name = name, ConnectionKey = DbPath };

    /// <summary>Registers, activates and opens a workspace the way the workspace screen does.</summary>
    private WorkspaceInfo ActivateNew(string name)
    {
        var (registry, _) = WorkspaceService.Load();
        var ws = WorkspaceService.Create(registry, name);
        WorkspaceService.SetActive(registry, ws.Id);
        OpenWorkspace(ws.ConnectionKey);
        return ws;
    }

    private List<string> Titles() => Queue.GetActiveQueue().Select(t => t.Title).ToList();

    private static void Write(ZipArchive zip, string entry, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(entry).Open());
        w.Write(text);
    }

    [Fact]
    public async Task RestoreDatabaseBackup_BringsBackTheBackedUpQueue()
    {
        var ws = ActivateNew("업무");
        Queue.AddTask("보고서 작성");
        var backup = await Backup.RunBackupAsync(Options(ws, BackupScope.Database));
        Queue.AddTask("메일 답장");

        // The task added after the backup must be gone, the id comes from the backup, and no .bak
        // is left on success.
        var restored = await Backup.RestoreAsync(Restore(backup.FilePath, BackupScope.Database));
        OpenWorkspace(restored.ConnectionKey);

        Assert.Equal(ws.Id, restored.Id);
        Assert.Equal(["보고서 작성"], Titles());
        Assert.False(File.Exists(ws.ConnectionKey + ".bak"));
    }

    [Theory]
    [InlineData(BackupScope.Database, true, false, false)]
    [InlineData(BackupScope.Attachments, false, true, false)]
    [InlineData(BackupScope.Settings, false, false, true)]
    [InlineData(BackupScope.None, false, false, false)]
    public async Task Backup_WritesOnlyScopedPartsPlusMeta(BackupScope scope, bool db, bool attachments, bool settings)
    {
        Directory.CreateDirectory(Path.Combine(WorkDir, "attachments", "img"));
        File.WriteAllText(Path.Combine(WorkDir, "attachments", "img", "a.png"), "png");
        SettingsService.Save(new AppSettings());
        var ws = Unregistered("업무/개인");

        var result = await Backup.RunBackupAsync(Options(ws, scope));
        var contents = await Backup.InspectBackupAsync(result.FilePath);

        Assert.Equal(BackupDir, Path.GetDirectoryName(result.FilePath));
        // The slash in the name becomes an underscore in the zip name. The meta still records the
        // id and the original name, even for scope None.
        Assert.StartsWith("TesQ_업무_개인_", Path.GetFileName(result.FilePath));
        Assert.Equal((db, attachments, settings), (contents.HasDatabase, contents.HasAttachments, contents.HasSettings));
        Assert.Equal((ws.Id, "업무/개인"), (contents.WorkspaceId, contents.WorkspaceName));
    }

    [Theory]
    [InlineData(2, 2)]
    [InlineData(0, 4)]
    public async Task Backup_Retention_PrunesOldestOfSameWorkspaceOnly(int retention, int expectedOwn)
    {
        Directory.CreateDirectory(BackupDir);
        // Three older zips of this workspace plus the new one make four. Retention 2 keeps the new
        // zip and 20200103. Retention 0 prunes nothing. The other workspace's 2019 zip survives
        // although it is the oldest.
        foreach (var stamp in new[] { "20200101_000000", "20200102_000000", "20200103_000000" })
            File.WriteAllText(Path.Combine(BackupDir, $"TesQ_업무_{stamp}.zip"), "");
        var other = Path.Combine(BackupDir, "TesQ_기타_20190101_000000.zip");
        File.WriteAllText(other, "");

        var result = await Backup.RunBackupAsync(Options(Unregistered("업무"), BackupScope.Database, retention));

        // Ordinal descending order puts the newest first, because the stamp is yyyyMMdd_HHmmss.
        var own = Directory.GetFiles(BackupDir, "TesQ_업무_*.zip").Select(Path.GetFileName).OrderDescending(StringComparer.Ordinal).ToList();
        Assert.Equal(expectedOwn, own.Count);
        Assert.Equal([Path.GetFileName(result.FilePath), "TesQ_업무_20200103_000000.zip"], own.Take(2));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task Backup_Retention_LeavesWorkspaceWhoseNameExtendsThisOne()
    {
        Directory.CreateDirectory(BackupDir);
        // This name also starts with "TesQ_업무_", so retention 1 for "업무" would delete it if
        // backups were matched by that prefix alone.
        var other = Path.Combine(BackupDir, "TesQ_업무_개인_20200101_000000.zip");
        File.WriteAllText(other, "");

        var result = await Backup.RunBackupAsync(Options(Unregistered("업무"), BackupScope.Database, retention: 1));

        Assert.True(File.Exists(result.FilePath));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task Backup_TwiceInOneSecond_KeepsTheFirstZip()
    {
        var options = Options(Unregistered("업무"), BackupScope.Database);
        while (DateTime.Now.Millisecond > 100) await Task.Delay(5);   // both runs fall in one second

        // The zip name is stamped only to the second, so the second run collides, throws
        // IOException and leaves the first zip intact.
        var first = await Backup.RunBackupAsync(options);
        await Assert.ThrowsAsync<IOException>(() => Backup.RunBackupAsync(options));

        Assert.True((await Backup.InspectBackupAsync(first.FilePath)).HasDatabase);
    }

    [Fact]
    public async Task Backup_Database_LeavesNoConnectionHoldingTheFile()
    {
        Queue.AddTask("보고서 작성");

        await Backup.RunBackupAsync(Options(Unregistered("업무"), BackupScope.Database));

        // Reads the open file descriptors under /proc, so this check works only on Linux.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget == DbPath);
    }

    [Theory]
    [InlineData(" ", "local-zip")]
    [InlineData(null, "cloud")]
    public async Task RunBackup_RejectsBlankDestinationOrUnknownProvider(string? destination, string providerKey)
    {
        var ws = Unregistered("업무");
        var options = new BackupOptions
        {
            DestinationPath = destination ?? BackupDir, ProviderKey = providerKey,
            WorkspaceId = ws.Id, WorkspaceName = ws.Name, DbFilePath = DbPath, AttachmentsDir = WorkDir, SettingsDir = SettingsDir
        };

        // The options are rejected before the destination folder is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Backup.RunBackupAsync(options));
        Assert.False(Directory.Exists(BackupDir));
    }

    [Fact]
    public async Task Backup_Cancelled_LeavesNoPartialZip()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Backup.RunBackupAsync(Options(Unregistered("업무"), BackupScope.Database), cts.Token));

        // GetFiles throws when the folder is missing, so this also requires the folder to exist
        // and hold no zip.
        Assert.Empty(Directory.GetFiles(BackupDir));
    }

    [Fact]
    public async Task Restore_BackupWithoutMeta_OverwritesActiveWorkspace()
    {
        var source = ActivateNew("원본");
        Queue.AddTask("원본 작업");
        var backup = await Backup.RunBackupAsync(Options(source, BackupScope.Database));
        using (var zip = ZipFile.Open(backup.FilePath, ZipArchiveMode.Update))
            zip.GetEntry("backup-meta.json")!.Delete();
        var target = ActivateNew("대상");
        Queue.AddTask("대상 작업");
        File.WriteAllText(target.ConnectionKey + "-wal", "stale");
        File.WriteAllText(target.ConnectionKey + "-shm", "stale");

        // Without the meta entry the backup reports an empty id, and the restore writes into the
        // active workspace, here the target.
        Assert.Equal(Guid.Empty, (await Backup.InspectBackupAsync(backup.FilePath)).WorkspaceId);
        var restored = await Backup.RestoreAsync(Restore(backup.FilePath, BackupScope.Database));
        // The restore removes stale -wal and -shm files beside the target database.
        Assert.False(File.Exists(target.ConnectionKey + "-wal") || File.Exists(target.ConnectionKey + "-shm"));
        OpenWorkspace(target.ConnectionKey);

        Assert.Equal(target.Id, restored.Id);
        Assert.Equal(["원본 작업"], Titles());
        // Two workspaces were created here plus one the registry already held. The restore
        // registers none.
        Assert.Equal(3, WorkspaceService.Load().Registry.Workspaces.Count);
    }

    [Fact]
    public async Task Restore_UnregisteredWorkspace_RegistersItUnderItsIdAndName()
    {
        var ws = ActivateNew("업무");
        Queue.AddTask("보고서 작성");
        var backup = await Backup.RunBackupAsync(Options(ws, BackupScope.Database));
        var (registry, _) = WorkspaceService.Load();
        WorkspaceService.Remove(registry, ws.Id);
        // Pooled connections are cleared first, so nothing holds the database file while its
        // folder is deleted.
        AppDbContext.ClearConnectionPool();
        Directory.Delete(Path.GetDirectoryName(ws.ConnectionKey)!, recursive: true);

        var restored = await Backup.RestoreAsync(Restore(backup.FilePath, BackupScope.Database));
        OpenWorkspace(restored.ConnectionKey);

        // The restore re-registers the workspace with the id, name and path stored in the backup.
        Assert.Equal((ws.Id, "업무", ws.ConnectionKey), (restored.Id, restored.Name, restored.ConnectionKey));
        Assert.Contains(WorkspaceService.Load().Registry.Workspaces, w => w.Id == ws.Id);
        Assert.Equal(["보고서 작성"], Titles());
    }

    [Fact]
    public async Task Restore_FailingAfterDatabaseExtracted_RollsBackTheDatabase()
    {
        var ws = ActivateNew("업무");
        var attachDir = Path.Combine(Path.GetDirectoryName(ws.ConnectionKey)!, "attachments");
        Directory.CreateDirectory(Path.Combine(attachDir, "img"));
        File.WriteAllText(Path.Combine(attachDir, "img", "a.png"), "png");
        Queue.AddTask("보고서 작성");
        var backup = await Backup.RunBackupAsync(Options(ws, BackupScope.Database | BackupScope.Attachments));
        Queue.AddTask("메일 답장");
        // A file where the attachment folder should be makes extraction fail after data.db is replaced.
        Directory.Delete(Path.Combine(attachDir, "img"), recursive: true);
        File.WriteAllText(Path.Combine(attachDir, "img"), "");

        // Extracting attachments hits the blocked img path after data.db is replaced. The old
        // database with both tasks must come back, and its .bak must be removed.
        await Assert.ThrowsAsync<IOException>(() => Backup.RestoreAsync(Restore(backup.FilePath, BackupScope.Database | BackupScope.Attachments)));
        OpenWorkspace(ws.ConnectionKey);

        Assert.Equal(["보고서 작성", "메일 답장"], Titles());
        Assert.False(File.Exists(ws.ConnectionKey + ".bak"));
    }

    [Fact]
    public async Task Restore_AttachmentsAndSettings_LandInTargetFoldersSkippingEscapingEntries()
    {
        var ws = ActivateNew("업무");
        Queue.AddTask("보고서 작성");
        var file = Path.Combine(WorkDir, "hand.zip");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            Write(zip, "backup-meta.json", JsonSerializer.Serialize(new BackupMeta { WorkspaceId = ws.Id, WorkspaceName = ws.Name }));
            Write(zip, "attachments/img/a.png", "png");
            // This entry resolves outside attachments and must be skipped.
            Write(zip, "attachments/../attachments2/evil.txt", "evil");
            Write(zip, "settings.json", JsonSerializer.Serialize(new AppSettings { TierAgingDays = 3 }));
            Write(zip, "data.db", "not a database");
        }

        // data.db is ignored because Database is not in scope, so the queue stays unchanged.
        await Backup.RestoreAsync(Restore(file, BackupScope.Attachments | BackupScope.Settings));
        OpenWorkspace(ws.ConnectionKey);

        var folder = Path.GetDirectoryName(ws.ConnectionKey)!;
        Assert.Equal("png", File.ReadAllText(Path.Combine(folder, "attachments", "img", "a.png")));
        Assert.False(File.Exists(Path.Combine(folder, "attachments2", "evil.txt")));
        Assert.Equal(3, SettingsService.Load().TierAgingDays);
        Assert.Equal(["보고서 작성"], Titles());
    }
}
