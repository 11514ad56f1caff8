/*
 * Implements the local-zip provider, where a backup is one zip holding backup-meta.json and,
 * depending on the scope flags, data.db, attachments/ entries and settings.json. BackupAsync
 * writes those entries in that order, removes its own partial zip on failure, then prunes older
 * zips of the same workspace name. InspectAsync reads entry names and the metadata without
 * extracting anything. RestoreAsync extracts the selected sections to the paths carried in
 * RestoreOptions. All work is synchronous and returned as completed tasks, with cancellation
 * checked only between sections and between attachment files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TesQ.Core.Infrastructure;

namespace TesQ.Core.Backup.Providers;

public class LocalZipBackupProvider : IBackupProvider
{
    private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

    public string ProviderKey => "local-zip";

    /// <summary>
    /// Synchronous despite the Task return type, so exceptions reach the caller directly rather
    /// than as a faulted task.
    /// </summary>
    public Task<BackupResult> BackupAsync(BackupOptions options, CancellationToken ct = default)
    {
        // Creates the destination folder if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(options.DestinationPath);

        // Invalid file name characters become '_', e.g. a/b becomes a_b. The sanitized name is
        // also the key ApplyRetentionPolicy uses to find this workspace's zips.
        string safeName = SanitizeFileName(options.WorkspaceName);
        // Second-resolution local time; two backups in the same second produce the same name, and
        // opening it in Create mode fails, leaving the earlier zip in place.
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // This name shape must match the regex in ApplyRetentionPolicy, or retention will never
        // count or delete the file.
        string zipFileName = $"TesQ_{safeName}_{timestamp}.zip";
        string zipPath = Path.Combine(options.DestinationPath, zipFileName);

        bool created = false;
        try
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            created = true;

            // 1) 메타데이터 (워크스페이스 ID/이름 보존 — 복원 시 정확한 워크스페이스 매핑 용도)
            var metaJson = JsonSerializer.Serialize(new BackupMeta
            {
                WorkspaceId = options.WorkspaceId,
                WorkspaceName = options.WorkspaceName,
                CreatedAt = DateTime.Now
            }, _jsonOpts);
            // Metadata is written first, so even a zip whose scope found no files still tells
            // InspectAsync which workspace it belongs to.
            using (var sw = new StreamWriter(zip.CreateEntry("backup-meta.json", CompressionLevel.Optimal).Open()))
                sw.Write(metaJson);

            ct.ThrowIfCancellationRequested();

            // 2) TesQ.db (DB 파일 그대로)
            if (options.Scope.HasFlag(BackupScope.Database) && File.Exists(options.DbFilePath))
                AddFileToZip(zip, options.DbFilePath, "data.db");

            ct.ThrowIfCancellationRequested();

            // 3) attachments/ 디렉토리
            if (options.Scope.HasFlag(BackupScope.Attachments))
            {
                // AttachmentsDir is the parent folder; only its attachments subfolder is archived,
                // and a missing folder adds nothing.
                string attachDir = Path.Combine(options.AttachmentsDir, "attachments");
                if (Directory.Exists(attachDir))
                    AddDirectoryToZip(zip, attachDir, "attachments", ct);
            }

            ct.ThrowIfCancellationRequested();

            // 4) settings.json
            if (options.Scope.HasFlag(BackupScope.Settings))
            {
                string settingsFile = Path.Combine(options.SettingsDir, "settings.json");
                if (File.Exists(settingsFile))
                    AddFileToZip(zip, settingsFile, "settings.json");
            }
        }
        catch
        {
            // A cancelled or failed run leaves no partial zip that retention or restore could
            // later pick up; a zip this run could not create belongs to another run and stays.
            if (created) FileHelper.SafeDelete(zipPath);   // 부분적으로 생성된 zip 정리
            throw;
        }

        // 보존 정책 적용 (설정에 지정된 개수 초과 시 오래된 것 삭제)
        if (options.RetentionCount > 0)
            ApplyRetentionPolicy(options.DestinationPath, safeName, options.RetentionCount);

        // The using-scoped archive was disposed when the try block ended, so this length is the
        // size of the finished zip. CreatedAt is read again here and can differ slightly from the
        // file name and metadata times.
        var info = new FileInfo(zipPath);
        return Task.FromResult(new BackupResult
        {
            FilePath      = zipPath,
            CreatedAt     = DateTime.Now,
            FileSizeBytes = info.Length
        });
    }

    public Task<BackupContents> InspectAsync(string backupFilePath, CancellationToken ct = default)
    {
        // Reads only the entry list and the metadata entry; no file is extracted.
        using var zip = ZipFile.OpenRead(backupFilePath);
        // The case-insensitive set means an entry named Data.db also counts as the database.
        var entries = zip.Entries.Select(e => e.FullName)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Guid   wsId   = Guid.Empty;
        string wsName = "";
        // Without metadata the id stays Guid.Empty and the name empty, which
        // BackupService.RestoreAsync treats as an older backup and restores into the active
        // workspace.
        var metaEntry = zip.GetEntry("backup-meta.json");
        if (metaEntry != null)
        {
            using var reader = new StreamReader(metaEntry.Open());
            var meta = JsonSerializer.Deserialize<BackupMeta>(reader.ReadToEnd());
            if (meta != null) { wsId = meta.WorkspaceId; wsName = meta.WorkspaceName; }
        }

        return Task.FromResult(new BackupContents
        {
            HasDatabase    = entries.Contains("data.db"),
            HasAttachments = entries.Any(n => n.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase)),
            HasSettings    = entries.Contains("settings.json"),
            WorkspaceId    = wsId,
            WorkspaceName  = wsName
        });
    }

    /// <summary>
    /// DbTargetPath and AttachmentsDir must already be set; BackupService.RestoreAsync fills them
    /// from the target workspace before calling this.
    /// </summary>
    public Task RestoreAsync(RestoreOptions options, CancellationToken ct = default)
    {
        using var zip = ZipFile.OpenRead(options.BackupFilePath);

        if (options.Scope.HasFlag(BackupScope.Database))
        {
            var dbEntry = zip.GetEntry("data.db");
            if (dbEntry != null)
            {
                ExtractEntry(dbEntry, options.DbTargetPath);
                // The replaced database's -wal and -shm sidecar files are removed so they are not
                // left next to the restored file.
                FileHelper.SafeDelete(options.DbTargetPath + "-wal");
                FileHelper.SafeDelete(options.DbTargetPath + "-shm");
            }
        }

        ct.ThrowIfCancellationRequested();

        if (options.Scope.HasFlag(BackupScope.Attachments))
        {
            // The full path normalizes the root. The added separator keeps a sibling folder such
            // as attachments2 from passing the prefix test below.
            string attachRoot = Path.GetFullPath(Path.Combine(options.AttachmentsDir, "attachments"));
            string attachRootWithSep = Path.EndsInDirectorySeparator(attachRoot)
                ? attachRoot
                : attachRoot + Path.DirectorySeparatorChar;

            // Entries ending in '/' are folder markers and are skipped; ExtractEntry creates
            // folders as needed.
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase)
                                                      && !e.FullName.EndsWith("/")))
            {
                ct.ThrowIfCancellationRequested();

                string relative = entry.FullName["attachments/".Length..];
                // For attachments/a/b.png the relative part is a/b.png, resolved under attachRoot.
                // An entry like attachments/../x.txt resolves outside the root and is skipped.
                string target = Path.GetFullPath(Path.Combine(attachRoot, relative));
                // attachments 폴더 밖을 가리키는 항목은 건너뛴다
                if (!target.StartsWith(attachRootWithSep, StringComparison.Ordinal))
                    continue;
                ExtractEntry(entry, target);
            }
        }

        ct.ThrowIfCancellationRequested();

        // settings.json goes to SettingsDir regardless of which workspace is restored, and it
        // overwrites any existing file.
        if (options.Scope.HasFlag(BackupScope.Settings))
        {
            var settingsEntry = zip.GetEntry("settings.json");
            if (settingsEntry != null)
                ExtractEntry(settingsEntry, Path.Combine(options.SettingsDir, "settings.json"));
        }

        // If cancellation stops the run partway, sections already extracted remain on disk.
        return Task.CompletedTask;
    }

    // ── 내부 헬퍼 ──
    private static void AddFileToZip(ZipArchive zip, string sourcePath, string entryName)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // FileShare.ReadWrite lets the copy proceed while another handle, such as the open
        // database, still has the file open for writing.
        using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var dst = entry.Open();
        src.CopyTo(dst);
    }

    private static void AddDirectoryToZip(ZipArchive zip, string sourceDir, string entryPrefix, CancellationToken ct)
    {
        // The search is recursive, and empty folders produce no entries.
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // On Windows a relative path like sub\img.png becomes the entry
            // attachments/sub/img.png.
            string relative = Path.GetRelativePath(sourceDir, file);
            // ZipArchive는 항상 '/' 구분자 사용
            string entryName = Path.Combine(entryPrefix, relative).Replace('\\', '/');
            AddFileToZip(zip, file, entryName);
        }
    }

    private static void ExtractEntry(ZipArchiveEntry entry, string targetPath)
    {
        // Creates missing parent folders. FileMode.Create truncates an existing file, and
        // FileShare.None blocks other access while writing.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        using var src = entry.Open();
        using var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        src.CopyTo(dst);
    }

    /// <summary>보존 기간 초과 백업 자동 삭제.</summary>
    private static void ApplyRetentionPolicy(string dir, string safeName, int maxCount)
    {
        // The glob alone also matches longer names that begin with this name plus '_'. The regex
        // keeps only TesQ_<name>_ followed by 8 digits, '_' and 6 digits. Those fixed-width
        // timestamps make descending name order newest first, so Skip(maxCount) leaves only the
        // oldest: with maxCount 5 and 7 matches, the last 2 are deleted.
        var existing = Directory.GetFiles(dir, $"TesQ_{safeName}_*.zip")
                                .Where(f => Regex.IsMatch(Path.GetFileName(f), $@"^TesQ_{Regex.Escape(safeName)}_\d{{8}}_\d{{6}}\.zip$"))
                                .OrderByDescending(f => f)   // 이름이 날짜 기반이므로 정렬 가능
                                .Skip(maxCount);
        foreach (var old in existing)
        {
            // A file that cannot be deleted is left in place, and the backup that already
            // succeeded still returns its result.
            try { File.Delete(old); } catch { /* 삭제 실패 무시 */ }
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
