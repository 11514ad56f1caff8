/*
 * Helpers for replacing a file through a temporary copy and for deleting without errors surfacing.
 */
namespace TesQ.Core.Infrastructure;

internal static class FileHelper
{
    internal static void WriteAtomically(string filePath, string content)
    {
        var tmpPath = filePath + ".tmp";
        try
        {
            // Writing to filePath + ".tmp" first means a failed write leaves the target untouched;
            // the finally block removes any leftover temp file.
            File.WriteAllText(tmpPath, content);
            File.Move(tmpPath, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmpPath))
            {
                try { File.Delete(tmpPath); } catch { }
            }
        }
    }

    internal static void SafeDelete(string filePath)
    {
        try { File.Delete(filePath); } catch { }
    }
}
