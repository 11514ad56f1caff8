using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TesQ.Core.Data;
using TesQ.Core.Workspaces;

namespace TesQ.Core.Backup;

public class BackupService : IBackupService
{
    private readonly BackupProviderFactory _factory;

    public BackupService(BackupProviderFactory factory) => _factory = factory;

    public Task<BackupResult> RunBackupAsync(BackupOptions options, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(options.DestinationPath))
            throw new InvalidOperationException("백업 경로가 설정되지 않았습니다.");

        // WAL 파일을 flush해 Database 스코프 백업 시 데이터 정합성 보장.
        if (options.Scope.HasFlag(BackupScope.Database))
            AppDbContext.CheckpointWal(options.DbFilePath);

        // The WAL checkpoint must come first so the copied database file holds all committed
        // pages.
        return _factory.Create(options.ProviderKey).BackupAsync(options, ct);
    }

    public Task<BackupContents> InspectBackupAsync(string backupFilePath, string providerKey = "local-zip", CancellationToken ct = default)
        => _factory.Create(providerKey).InspectAsync(backupFilePath, ct);

    /// <summary>
    /// 백업 Zip에서 데이터를 복원한다.
    /// 복원 완료 후 WorkspaceService에서 복원된 워크스페이스를 등록하고 반환한다.
    /// </summary>
    public async Task<WorkspaceInfo> RestoreAsync(RestoreOptions options, CancellationToken ct = default)
    {
        var contents = await InspectBackupAsync(options.BackupFilePath, options.ProviderKey, ct);

        // 백업 Zip에서 복원 대상 워크스페이스 확인 또는 생성
        WorkspaceInfo targetWs;
        // Older backups without meta carry Guid.Empty, so the active workspace is overwritten
        // instead of registering one.
        if (contents.WorkspaceId == Guid.Empty)
        {
            // 구버전 백업(워크스페이스 정보 없음) → 현재 활성 워크스페이스에 덮어씀
            var (_, activeWs) = WorkspaceService.Load();
            targetWs = activeWs;
        }
        else
        {
            var (registry, _) = WorkspaceService.Load();
            targetWs = WorkspaceService.RestoreWorkspace(
                registry, contents.WorkspaceId, contents.WorkspaceName);
        }

        // 복원 대상 경로를 RestoreOptions에 주입
        options.DbTargetPath     = targetWs.ConnectionKey;
        // Attachments live in an "attachments" folder beside the database file, so the database's
        // directory is the parent passed on.
        options.AttachmentsDir   = Path.GetDirectoryName(targetWs.ConnectionKey)!;

        // Provider에 파일 잠금 조기 해제 요청
        AppDbContext.ClearConnectionPool();

        // 롤백을 위한 임시 백업 (Database 스코프 포함 시)
        string bakPath = options.DbTargetPath + ".bak";
        // Tracks whether a rollback copy exists; restore without Database scope, or onto a missing
        // file, makes no copy and so has nothing to roll back.
        bool bakCreated = false;
        if (options.Scope.HasFlag(BackupScope.Database) && File.Exists(options.DbTargetPath))
        {
            // Pooled connections were cleared just above so the file is not held open while it is
            // copied and later overwritten.
            File.Copy(options.DbTargetPath, bakPath, overwrite: true);
            bakCreated = true;
        }

        try
        {
            // Only the database file is rolled back on failure; attachments and settings already
            // extracted stay as written.
            await _factory.Create(options.ProviderKey).RestoreAsync(options, ct);

            // 성공 시 롤백용 .bak 파일 삭제
            if (bakCreated && File.Exists(bakPath))
            {
                try { File.Delete(bakPath); } catch { /* 최선 노력 */ }
            }
        }
        catch
        {
            // 실패 시 원래 DB 파일 되돌리기
            if (bakCreated && File.Exists(bakPath))
            {
                // Rollback errors are swallowed so the original restore exception is the one
                // rethrown.
                try { File.Copy(bakPath, options.DbTargetPath, overwrite: true); } catch { /* 최선 노력 */ }
                try { File.Delete(bakPath); }                                       catch { /* 최선 노력 */ }
            }
            throw;
        }

        return targetWs;
    }
}
