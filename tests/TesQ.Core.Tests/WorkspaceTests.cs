/*
 * Drives WorkspaceService's static API against the registry file under ConfigHome and the
 * per-workspace folders under WorkspacesRoot. Load reads or creates the registry and returns it
 * with the active workspace. Create, Rename, SetActive, Remove and RestoreWorkspace act on that
 * registry object, and the tests call Load again to confirm each change reached the file.
 * First-run tests check the seeded tutorial workspace and the migration of a TesQ.db found beside
 * the executable. Other tests cover an empty or unparsable registry.
 */
using TesQ.Core.Data;
using TesQ.Core.Workspaces;

namespace TesQ.Core.Tests;

public class WorkspaceTests : CoreTestBase
{
    /// <summary>
    /// Tests overwrite this file directly to simulate an empty or corrupt registry, so the path has
    /// to match the one WorkspaceService uses.
    /// </summary>
    private static readonly string RegistryPath = Path.Combine(ConfigHome, "TesQ", "workspaces.json");

    /// <summary>
    /// Each workspace folder is named by the Guid's default string form.
    /// </summary>
    private static string FolderOf(Guid id) => Path.Combine(WorkspaceService.WorkspacesRoot, id.ToString());

    [Fact]
    public void FirstRun_SeedsTutorialWorkspaceOnce()
    {
        // With no registry yet, Load seeds one tutorial workspace, and OpenWorkspace points Queue
        // at its database.
        var (registry, active) = WorkspaceService.Load();
        OpenWorkspace(active.ConnectionKey);

        Assert.Equal("시작하기", Assert.Single(registry.Workspaces).Name);
        // A workspace's ConnectionKey is the data.db file inside its folder.
        Assert.Equal(Path.Combine(FolderOf(active.Id), "data.db"), active.ConnectionKey);
        Assert.Equal(("#시작하기", "#기본"), Queue.GetFocusedTitles());
        // The seeded workspace focuses "#시작하기"/"#기본" and holds three L3 tasks in this order.
        Assert.Equal(["환영합니다! 오른쪽 메모를 확인해보세요 →", "/next 로 이 작업을 미뤄보세요", "직접 작업을 추가해보세요"],
                     Queue.GetL3Queue().Select(t => t.Title));
        // A second Load keeps the same active workspace, so seeding happens once.
        Assert.Equal(active.Id, WorkspaceService.Load().Active.Id);
    }

    [Fact]
    public void FirstRun_WithTesQDbBesideExe_MigratesItIntoDefault()
    {
        var exeDir = AppDomain.CurrentDomain.BaseDirectory;
        var oldDb = Path.Combine(exeDir, "TesQ.db");
        var oldAttach = Path.Combine(exeDir, "attachments");
        try
        {
            OpenWorkspace(oldDb);
            Queue.AddTask("예전 작업");
            Directory.CreateDirectory(Path.Combine(oldAttach, "img"));
            File.WriteAllText(Path.Combine(oldAttach, "img", "a.png"), "png");
            // Drops pooled connections to the legacy database before Load reads it.
            AppDbContext.ClearConnectionPool();

            var (registry, active) = WorkspaceService.Load();
            OpenWorkspace(active.ConnectionKey);

            // A legacy database is migrated into a workspace named "Default" instead of seeding
            // the tutorial. Its tasks and its attachments tree are carried over.
            Assert.Equal("Default", Assert.Single(registry.Workspaces).Name);
            Assert.Equal(["예전 작업"], Queue.GetActiveQueue().Select(t => t.Title));
            Assert.Equal("png", File.ReadAllText(Path.Combine(FolderOf(active.Id), "attachments", "img", "a.png")));
            // The migration copies the legacy database and leaves it in place.
            Assert.True(File.Exists(oldDb));
        }
        finally
        {
            // This cleanup runs even when an assertion fails, so later tests do not find a legacy
            // database and migrate it. The pool is cleared first so the file can be deleted.
            AppDbContext.ClearConnectionPool();
            File.Delete(oldDb);
            if (Directory.Exists(oldAttach)) Directory.Delete(oldAttach, recursive: true);
        }
    }

    [Fact]
    public void CreateRenameSetActiveRemove_PersistInRegistry()
    {
        var (registry, first) = WorkspaceService.Load();
        var ws = WorkspaceService.Create(registry, "업무");
        WorkspaceService.Rename(registry, ws.Id, "개인");
        WorkspaceService.SetActive(registry, ws.Id);

        var (reloaded, active) = WorkspaceService.Load();
        // The rename and the active choice both survived the reload, and the new folder's data.db
        // is used.
        Assert.Equal((ws.Id, "개인"), (active.Id, active.Name));
        Assert.Equal(Path.Combine(FolderOf(ws.Id), "data.db"), active.ConnectionKey);
        Assert.Equal(2, reloaded.Workspaces.Count);

        // Removing the active entry keeps its folder; Load falls back to the first workspace.
        WorkspaceService.Remove(reloaded, ws.Id);
        var (afterRemove, fallback) = WorkspaceService.Load();
        Assert.Equal(first.Id, Assert.Single(afterRemove.Workspaces).Id);
        Assert.Equal(first.Id, fallback.Id);
        Assert.True(Directory.Exists(FolderOf(ws.Id)));
    }

    [Fact]
    public void RenameAndSetActive_IgnoreUnknownId()
    {
        var (registry, first) = WorkspaceService.Load();

        // An unknown id is ignored silently, without an exception.
        WorkspaceService.Rename(registry, Guid.NewGuid(), "없음");
        WorkspaceService.SetActive(registry, Guid.NewGuid());

        // The active id is unchanged both in memory and after reloading.
        Assert.Equal(first.Id, registry.ActiveWorkspaceId);
        var (reloaded, active) = WorkspaceService.Load();
        Assert.Equal(first.Id, reloaded.ActiveWorkspaceId);
        Assert.Equal("시작하기", active.Name);
    }

    [Fact]
    public void Load_EmptyRegistry_StartsAFreshWorkspace()
    {
        var (_, first) = WorkspaceService.Load();
        // A registry whose workspace list is empty makes Load create a new workspace with a new id
        // and persist it, as the third Load confirms.
        File.WriteAllText(RegistryPath, """{"Workspaces":[]}""");

        var (registry, active) = WorkspaceService.Load();

        Assert.NotEqual(first.Id, active.Id);
        Assert.Equal(active.Id, Assert.Single(registry.Workspaces).Id);
        Assert.Equal(active.Id, WorkspaceService.Load().Active.Id);
    }

    [Fact]
    public void Load_UnreadableRegistry_ThrowsAndKeepsTheFile()
    {
        var (registry, _) = WorkspaceService.Load();
        WorkspaceService.Create(registry, "업무");
        File.WriteAllText(RegistryPath, "{ not json");

        // ThrowsAny accepts JsonException subclasses. Load does not replace the unreadable file
        // with a fresh registry.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => WorkspaceService.Load());
        Assert.Equal("{ not json", File.ReadAllText(RegistryPath));
    }

    [Theory]
    [InlineData("복원본", "복원본")]
    [InlineData(" ", "복원된 워크스페이스")]
    public void RestoreWorkspace_RegistersNewIdOnceAndReturnsExistingUnchanged(string name, string expectedName)
    {
        var (registry, _) = WorkspaceService.Load();
        var id = Guid.NewGuid();

        var ws = WorkspaceService.RestoreWorkspace(registry, id, name);
        // A repeat call with the same id returns the existing instance and ignores the new name.
        var again = WorkspaceService.RestoreWorkspace(registry, id, "다른 이름");

        Assert.Same(ws, again);
        Assert.Equal((id, expectedName), (again.Id, again.Name));
        Assert.Equal(Path.Combine(FolderOf(id), "data.db"), ws.ConnectionKey);
        Assert.True(Directory.Exists(FolderOf(id)));
        var (reloaded, _) = WorkspaceService.Load();
        Assert.Single(reloaded.Workspaces, w => w.Id == id && w.Name == expectedName);
        // The restored entry is saved once, next to the seeded workspace, for two in total.
        Assert.Equal(2, reloaded.Workspaces.Count);
    }
}
