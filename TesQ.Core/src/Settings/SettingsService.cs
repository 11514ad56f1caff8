/*
 * Loads and saves AppSettings as indented JSON in a TesQ folder under the user's roaming
 * application data.
 */
using System;
using System.IO;
using System.Text.Json;
using TesQ.Core.Infrastructure;

namespace TesQ.Core.Settings;

public static class SettingsService
{
    private static readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TesQ", "settings.json");

    private static readonly JsonSerializerOptions _writeOpts = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            // A missing file yields defaults.
            if (!File.Exists(_path)) return new AppSettings();
            var json = File.ReadAllText(_path);
            // A JSON null also yields defaults, and any read or parse error falls to the catch and
            // returns defaults too.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public static void Save(AppSettings settings)
    {
        // The folder is created first so the first save works when no TesQ folder exists yet.
        var dir = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(settings, _writeOpts);
        // 부분 파일 방지 — 원자적 교체
        FileHelper.WriteAtomically(_path, json);
    }
}
