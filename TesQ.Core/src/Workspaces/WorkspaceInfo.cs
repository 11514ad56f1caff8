using System;

namespace TesQ.Core.Workspaces;

/// <summary>워크스페이스(프로필) 메타데이터. 각자 독립된 SQLite DB를 가진다.</summary>
public class WorkspaceInfo
{
    /// <summary>
    /// A fresh Guid per instance; RestoreWorkspace overrides it so an existing folder named by that
    /// Id is reused.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Default";
    /// <summary>SQLite 파일 경로(절대).</summary>
    public string ConnectionKey { get; set; } = "";
    public BackendType BackendType { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime LastOpenedAt { get; set; } = DateTime.Now;
}
