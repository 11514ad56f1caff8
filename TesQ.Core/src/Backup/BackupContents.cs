using System;

namespace TesQ.Core.Backup;

/// <summary>
/// Flags read back from a backup zip's entry names; all false when the zip holds none of the known
/// entries.
/// </summary>
public class BackupContents
{
    public bool HasDatabase    { get; init; }
    public bool HasAttachments { get; init; }
    public bool HasSettings    { get; init; }

    /// <summary>백업 Zip에서 읽은 워크스페이스 식별자. GUID.Empty = 구버전 호환.</summary>
    public Guid   WorkspaceId   { get; init; }
    /// <summary>백업 Zip에서 읽은 워크스페이스 표시 이름.</summary>
    public string WorkspaceName { get; init; } = "";
}
