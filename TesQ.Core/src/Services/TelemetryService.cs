/*
 * Sends an anonymous daily summary of task and focus counts over HTTP. Initialize or UpdateEnabled
 * starts an hourly timer that calls TrySendAsync. TrySendAsync reads settings and the app
 * database, posts a JSON payload, and records the send time in settings only when the post
 * succeeds. The enabled flag, device id and timer are static state shared by these methods.
 * Initialize must run first for a device id to exist.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TesQ.Core.Data;
using TesQ.Core.Settings;
using TesQ.Core.Workspaces;

namespace TesQ.Core.Services;

/// <summary>
/// 익명 텔레메트리 — 하루 1회 서버로 통계 전송
/// </summary>
public static class TelemetryService
{
    /// <summary>
    /// The endpoint URL is fixed unless TESQ_TELEMETRY_URL is set. Only the device id and the counts below leave the
    /// machine.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("TESQ_TELEMETRY_URL") ?? "https://telemetry.example/events";
    private static System.Threading.Timer? _timer;
    private static bool _enabled;
    private static string? _deviceId;

    public static void Initialize(bool enabled, string deviceId)
    {
        _enabled = enabled;
        _deviceId = deviceId;
        // An earlier timer is disposed first, so calling Initialize again never leaves two timers
        // firing.
        _timer?.Dispose();
        _timer = null;
        // With telemetry off or no device id, no timer is created, and TrySendAsync also returns
        // at once.
        if (!_enabled || string.IsNullOrEmpty(_deviceId)) return;
        // 1시간마다 확인 (전송은 24시간에 한 번)
        _timer = new System.Threading.Timer(_ => _ = TrySendAsync(),
            null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    public static void UpdateEnabled(bool enabled)
    {
        _enabled = enabled;
        // Disabling drops the timer; enabling creates one only if none exists and Initialize
        // stored a device id, and its first tick comes an hour later.
        if (!_enabled)
        {
            _timer?.Dispose();
            _timer = null;
        }
        else if (_timer is null && !string.IsNullOrEmpty(_deviceId))
        {
            _timer = new System.Threading.Timer(_ => _ = TrySendAsync(),
                null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }
    }

    /// <summary>
    /// Every failure is swallowed, so a network or database error never reaches the timer thread.
    /// The timer checks every hour, and the saved LastTelemetrySentAt keeps the send to at most
    /// once per 24 hours, even across restarts.
    /// </summary>
    public static async Task TrySendAsync()
    {
        try
        {
            if (!_enabled || string.IsNullOrEmpty(_deviceId)) return;
            var settings = SettingsService.Load();
            var now = DateTime.UtcNow;
            // 24시간 경과 체크
            if (settings.LastTelemetrySentAt is { } last && (now - last).TotalHours < 24) return;

            // The window starts at the last successful send, or 24 hours back on the first run; a
            // last send 30 hours ago gives a 30-hour window, while one 23.5 hours ago returned
            // above.
            var from = settings.LastTelemetrySentAt ?? now.AddDays(-1);
            var to = now;

            int taskCreated, taskCompleted, taskDeferred, pomodoroCount;
            using (var db = new AppDbContext())
            {
                // Both bounds are converted to local time before they are compared with the stored
                // task and focus timestamps.
                var localStart = from.ToLocalTime();
                var localEnd = to.ToLocalTime();
                taskCreated = db.Tasks.Count(t => t.CreatedAt >= localStart && t.CreatedAt <= localEnd);
                taskCompleted = db.Tasks.Count(t => t.Status == "Done" && t.UpdatedAt >= localStart && t.UpdatedAt <= localEnd);
                // Adds up each matching task's whole DeferCount; the int? cast makes an empty
                // match give null, which becomes 0.
                taskDeferred = db.Tasks.Where(t => t.UpdatedAt >= localStart && t.UpdatedAt <= localEnd && t.DeferCount > 0).Sum(t => (int?)t.DeferCount) ?? 0;
                pomodoroCount = db.FocusLogs.Count(f => f.FocusStart >= localStart && f.FocusStart <= localEnd);
            }

            int workspaceCount;
            // A failure loading workspaces reports 1 instead of aborting the send.
            try { workspaceCount = WorkspaceService.Load().Registry.Workspaces.Count; }
            catch { workspaceCount = 1; }

            var payload = new
            {
                type = "daily_summary",
                data = new
                {
                    deviceId = _deviceId,
                    date_from = from.ToString("yyyyMMdd"),
                    date_to = to.ToString("yyyyMMdd"),
                    task_created = taskCreated,
                    task_completed = taskCompleted,
                    task_deferred = taskDeferred,
                    pomodoro_count = pomodoroCount,
                    version = 1,
                    workspaces = workspaceCount
                }
            };
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(Endpoint, content);
            // On a failed status the time is not saved, so the next hourly tick tries again.
            if (response.IsSuccessStatusCode)
            {
                settings.LastTelemetrySentAt = now;
                SettingsService.Save(settings);
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared client with a 5-second timeout; a timeout throws and is swallowed by the catch in
    /// TrySendAsync.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
}
