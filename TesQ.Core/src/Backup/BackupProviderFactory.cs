/*
 * Maps provider keys to registered provider instances. Create returns the same registered instance
 * every time, so one provider object is shared across all backups and restores.
 */
using System;
using System.Collections.Generic;

namespace TesQ.Core.Backup;

public class BackupProviderFactory
{
    private readonly Dictionary<string, IBackupProvider> _providers = new();

    public BackupProviderFactory Register(IBackupProvider provider)
    {
        // Registering a second provider with the same key replaces the first; returning this
        // allows chained Register calls.
        _providers[provider.ProviderKey] = provider;
        return this;
    }

    public IBackupProvider Create(string providerKey)
    {
        if (_providers.TryGetValue(providerKey, out var provider))
            return provider;
        throw new InvalidOperationException($"백업 제공자 '{providerKey}'를 찾을 수 없습니다.");
    }
}
