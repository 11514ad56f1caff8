/*
 * Contract for a backup backend, chosen by ProviderKey through BackupProviderFactory;
 * BackupService inspects a backup before restoring it and fills in the restore paths.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TesQ.Core.Backup;

public interface IBackupProvider
{
    string ProviderKey { get; }
    Task<BackupResult> BackupAsync(BackupOptions options, CancellationToken ct = default);
    Task<BackupContents> InspectAsync(string backupFilePath, CancellationToken ct = default);
    Task RestoreAsync(RestoreOptions options, CancellationToken ct = default);
}
