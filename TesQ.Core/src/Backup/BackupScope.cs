/*
 * Flags combine bitwise, e.g. Database | Settings equals 5.
 */
namespace TesQ.Core.Backup;

using System;

[Flags]
public enum BackupScope
{
    None        = 0,
    Database    = 1 << 0,
    Attachments = 1 << 1,
    Settings    = 1 << 2
}
