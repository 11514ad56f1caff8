using System.Threading;
using System.Threading.Tasks;
using TesQ.Core.Workspaces;

namespace TesQ.Core.Backup;

/// <summary>
/// Backup checkpoints the WAL, and restore adds a rollback copy of the database around the provider
/// call.
/// </summary>
public interface IBackupService
{
    Task<BackupResult> RunBackupAsync(BackupOptions options, CancellationToken ct = default);
    Task<BackupContents> InspectBackupAsync(string backupFilePath, string providerKey = "local-zip", CancellationToken ct = default);

    /// <summary>
    /// 백업 Zip에서 워크스페이스를 확인·생성하고 복원한다.
    /// 복원된 WorkspaceInfo를 반환 (WorkspaceService.ActiveWorkspace로 이관 불필요 — 호출부가 결정).
    /// </summary>
    Task<WorkspaceInfo> RestoreAsync(RestoreOptions options, CancellationToken ct = default);
}
