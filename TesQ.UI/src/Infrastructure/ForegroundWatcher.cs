using System.Diagnostics;
using System.Windows.Threading;

namespace TesQ.UI.Infrastructure;

/// <summary>
/// Polls the foreground window's process and reports, once per focus session, each process that
/// is neither known nor TesQ itself.
/// </summary>
public sealed class ForegroundWatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly DispatcherTimer _timer;
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _reportedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _ownProcessId = Environment.ProcessId;

    public event Action<string>? UnknownAppDetected;

    public ForegroundWatcher()
    {
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += OnTick;
    }

    public void Start() => _timer.Start();

    public void AddKnown(string processName) => _known.Add(processName);

    /// <summary>A new focus session: processes reported in the last one may be reported again.</summary>
    public void ResetSession() => _reportedThisSession.Clear();

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            var hwnd = Win32Static.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return;
            Win32Static.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0 || pid == _ownProcessId) return;

            using var process = Process.GetProcessById((int)pid);
            var name = process.ProcessName;
            if (_known.Contains(name) || !_reportedThisSession.Add(name)) return;
            UnknownAppDetected?.Invoke(name);
        }
        catch (Exception ex) { ex.Ignore(); }
    }
}
