using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesQ.Core.Infrastructure;

namespace TesQ.Core.Workspaces;

/// <summary>
/// 워크스페이스(프로필) 등록·전환·마이그레이션 서비스. 상태는 %AppData%\TesQ\workspaces.json에 저장된다.
/// 각 워크스페이스는 %AppData%\TesQ\workspaces\{Id}\data.db의 독립된 DB를 가진다.
/// </summary>
public static class WorkspaceService
{
    private static readonly string _appDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TesQ");
    private static readonly string _registryPath = Path.Combine(_appDataDir, "workspaces.json");
    public static readonly string WorkspacesRoot = Path.Combine(_appDataDir, "workspaces");

    private static readonly JsonSerializerOptions _writeOpts = new() { WriteIndented = true };

    /// <summary>등록부를 로드한다. 없으면 기존 단일 DB에서 마이그레이션하거나 기본 워크스페이스를 생성한다.</summary>
    public static (WorkspaceRegistry Registry, WorkspaceInfo Active) Load()
    {
        // A read or parse failure of an existing registry is thrown, so it is reported and the file
        // is not overwritten; only a missing file falls through to MigrateOrCreateDefault.
        try
        {
            if (File.Exists(_registryPath))
            {
                var json = File.ReadAllText(_registryPath);
                var registry = JsonSerializer.Deserialize<WorkspaceRegistry>(json);
                // An empty list is treated like a missing registry, so there is always at least
                // one workspace.
                if (registry != null && registry.Workspaces.Count > 0)
                {
                    var active = registry.Workspaces.FirstOrDefault(w => w.Id == registry.ActiveWorkspaceId)
                                 ?? registry.Workspaces[0];
                    return (registry, active);
                }
            }
        }
        catch when (!File.Exists(_registryPath)) { /* 읽는 사이 사라진 경우만 마이그레이션 */ }

        return MigrateOrCreateDefault();
    }

    public static void Save(WorkspaceRegistry registry)
    {
        Directory.CreateDirectory(_appDataDir);
        var json = JsonSerializer.Serialize(registry, _writeOpts);
        // Save always rewrites the whole registry.
        FileHelper.WriteAtomically(_registryPath, json);
    }

    public static WorkspaceInfo Create(WorkspaceRegistry registry, string name)
    {
        // The folder and DB path follow the generated Id; the DB file itself is not created here.
        var ws = new WorkspaceInfo { Name = name };
        var dir = Path.Combine(WorkspacesRoot, ws.Id.ToString());
        Directory.CreateDirectory(dir);
        ws.ConnectionKey = Path.Combine(dir, "data.db");
        registry.Workspaces.Add(ws);
        Save(registry);
        return ws;
    }

    public static void Remove(WorkspaceRegistry registry, Guid id)
    {
        // Only the registry entry is dropped; the workspace folder and its DB stay on disk, and
        // ActiveWorkspaceId is left as is.
        registry.Workspaces.RemoveAll(w => w.Id == id);
        Save(registry);
    }

    public static void Rename(WorkspaceRegistry registry, Guid id, string newName)
    {
        var ws = registry.Workspaces.FirstOrDefault(w => w.Id == id);
        if (ws == null) return;
        ws.Name = newName;
        Save(registry);
    }

    /// <summary>
    /// Unknown Ids are ignored, so ActiveWorkspaceId only ever gets an Id that is registered.
    /// </summary>
    public static void SetActive(WorkspaceRegistry registry, Guid id)
    {
        var ws = registry.Workspaces.FirstOrDefault(w => w.Id == id);
        if (ws == null) return;
        registry.ActiveWorkspaceId = id;
        ws.LastOpenedAt = DateTime.Now;
        Save(registry);
    }

    /// <summary>워크스페이스 DB가 있는 폴더.</summary>
    public static string GetWorkspaceFolder(WorkspaceInfo ws) => Path.GetDirectoryName(ws.ConnectionKey)!;

    /// <summary>등록부에 항목이 없을 때 동일 Id 폴더를 재사용해 복원한다.</summary>
    public static WorkspaceInfo RestoreWorkspace(WorkspaceRegistry registry, Guid id, string name)
    {
        // Returns the existing entry without renaming it, so a repeated restore has no effect.
        var existing = registry.Workspaces.FirstOrDefault(w => w.Id == id);
        if (existing != null) return existing;

        // A blank or null name falls back to a default label.
        var ws = new WorkspaceInfo { Id = id, Name = string.IsNullOrWhiteSpace(name) ? "복원된 워크스페이스" : name };
        var dir = Path.Combine(WorkspacesRoot, id.ToString());
        Directory.CreateDirectory(dir);
        ws.ConnectionKey = Path.Combine(dir, "data.db");
        registry.Workspaces.Add(ws);
        Save(registry);
        return ws;
    }

    /// <summary>기존 단일 DB(TesQ.db) → Default 워크스페이스로 이전. DB가 없으면 튜토리얼 워크스페이스 생성.</summary>
    private static (WorkspaceRegistry Registry, WorkspaceInfo Active) MigrateOrCreateDefault()
    {
        // Runs whenever the registry is missing or empty, so a user with several workspaces who
        // loses workspaces.json gets a brand-new workspace here.
        var registry = new WorkspaceRegistry();
        var exeDir = AppDomain.CurrentDomain.BaseDirectory;
        var oldDbPath = Path.Combine(exeDir, "TesQ.db");
        // The old TesQ.db is only checked for next to the executable.
        var hasExistingData = File.Exists(oldDbPath);

        var ws = new WorkspaceInfo { Name = hasExistingData ? "Default" : "시작하기" };
        var dir = Path.Combine(WorkspacesRoot, ws.Id.ToString());
        Directory.CreateDirectory(dir);
        ws.ConnectionKey = Path.Combine(dir, "data.db");

        if (hasExistingData)
        {
            // A copy, not a move; TesQ.db stays in the executable folder.
            File.Copy(oldDbPath, ws.ConnectionKey, overwrite: true);
            // 첨부 파일은 배포 폴더에 있으므로 워크스페이스 폴더로도 복사해 둔다.
            var oldAttach = Path.Combine(exeDir, "attachments");
            if (Directory.Exists(oldAttach))
                CopyDirectory(oldAttach, Path.Combine(dir, "attachments"));
        }
        else
        {
            // 데이터가 없는 최초 실행 → 튜토리얼이 든 체험용 워크스페이스
            TutorialSeeder.Seed(ws);
        }

        registry.Workspaces.Add(ws);
        registry.ActiveWorkspaceId = ws.Id;
        // Saved last, so a failure during copy or seeding leaves no registry and the next Load
        // tries again with a new Id.
        Save(registry);
        return (registry, ws);
    }

    /// <summary>
    /// Recursive copy that overwrites files already at the destination.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }
}
