using System;

namespace TesQ.Core.Backup;

public class BackupOptions
{
    /// <summary>
    /// Must not be blank; BackupService rejects a blank value before any provider runs, and the zip
    /// provider creates the directory if missing.
    /// </summary>
    public required string DestinationPath { get; init; }
    public BackupScope Scope { get; init; } = BackupScope.Database;
    /// <summary>
    /// Zero or negative disables pruning; otherwise only this many newest zips for the same
    /// sanitized workspace name are kept.
    /// </summary>
    public int RetentionCount { get; init; } = 5;
    public string ProviderKey { get; init; } = "local-zip";

    // ── 인터페이스 계약 원칙 ────────────────────────────────────────────
    // 프로바이더(LocalZip, Cloud 등)는 절대 Core 내부 로직 구현체(AppDbContext 등)를
    // 참조해서는 안 됩니다. 호출부(BackupService/Settings)가 반드시 필요한
    // 모든 경로 데이터를 본 클래스에 포장하여 Provider에 넘겨주어야 합니다.
    // ────────────────────────────────────────────────────────────────────

    public required Guid WorkspaceId { get; init; }
    /// <summary>적재된 워크스페이스의 표시 이름. backup-meta.json에 기록된다.</summary>
    public required string WorkspaceName { get; init; }
    /// <summary>원본 DB 파일 경로 (WorkspaceInfo.ConnectionKey 소스).</summary>
    public required string DbFilePath { get; init; }
    /// <summary>attachments/ 하위 폴더를 포함하는 상위 디렉토리 경로.</summary>
    public required string AttachmentsDir { get; init; }
    /// <summary>settings.json이 위치한 디렉토리 경로.</summary>
    public required string SettingsDir { get; init; }
}
