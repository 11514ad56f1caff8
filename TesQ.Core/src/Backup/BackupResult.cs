/*
 * Outcome of a finished backup: archive path, creation time, size in bytes.
 */
using System;

namespace TesQ.Core.Backup;

public class BackupResult
{
    public required string   FilePath      { get; init; }
    public required DateTime CreatedAt     { get; init; }
    public required long     FileSizeBytes { get; init; }
}
