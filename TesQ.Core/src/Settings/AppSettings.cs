using System;

namespace TesQ.Core.Settings;

public class AppSettings
{
    /// <summary>
    /// Modifier bit values; combined with OR, so Ctrl+Shift is 2 | 4 = 6.
    /// </summary>
    private const int MOD_CONTROL = 2;
    private const int MOD_SHIFT = 4;

    public bool RunOnStartup { get; set; }

    // ── 단축키 설정 ──
    public HotKeyData DashboardHotKey { get; set; } = new() { Modifiers = MOD_CONTROL | MOD_SHIFT, VirtualKey = 0x44 }; // Ctrl+Shift+D

    // ── 시작 설정 ──
    public bool ShowOverlayOnStartup { get; set; }

    // ── 테마 설정 ──
    public string Theme { get; set; } = "Dark"; // "Dark" | "White"

    // ── 작업 흐름 설정 ──
    public bool BlockDoneIfChecklist { get; set; } = true;
    /// <summary>
    /// Day count used by tier aging.
    /// </summary>
    public int TierAgingDays { get; set; } = 7;

    // ── 텔레메트리 (옵트인, 기본 거부) ──
    public bool AllowTelemetry { get; set; }
    /// <summary>
    /// Starts null and is serialized only when set.
    /// </summary>
    public string? DeviceId { get; set; }
    public DateTime? LastTelemetrySentAt { get; set; }
    public string? LastSurveyPayloadJson { get; set; }

    // ── 백업 설정 ──
    public bool BackupEnabled { get; set; }
    public string BackupPath { get; set; } = "";              // 사용자 지정 백업 저장 폴더
    public string BackupProviderKey { get; set; } = "local-zip"; // 로컬 zip 기본
    public TesQ.Core.Backup.BackupScope BackupScope { get; set; } = TesQ.Core.Backup.BackupScope.Database;
    /// <summary>
    /// Backup count to keep, 5 by default.
    /// </summary>
    public int BackupRetentionCount { get; set; } = 5;         // 보존 개수
}
