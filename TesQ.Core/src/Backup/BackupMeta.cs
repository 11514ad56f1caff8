using System;

namespace TesQ.Core.Backup;

/// <summary>백업 Zip 내부 backup-meta.json에 저장되는 메타데이터.</summary>
public class BackupMeta
{
    /// <summary>
    /// Guid.Empty here marks a backup with no workspace identity, and restore then targets the
    /// active workspace.
    /// </summary>
    public Guid     WorkspaceId { get; init; }
    public string   WorkspaceName { get; init; } = "";
    public DateTime CreatedAt   { get; init; }
}
