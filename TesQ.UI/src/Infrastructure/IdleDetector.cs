/*
 * Measures how much of a session passed without user input by polling the Windows last-input time
 * every 10 seconds on the dispatcher thread. StartSession clears the totals and starts polling.
 * Each tick compares the system idle time with the 5-minute threshold. It opens an idle span when
 * the threshold is reached and adds the span to the running total once input resumes. EndSession
 * stops polling, closes any open span and returns whole seconds, while PeekAccumulatedSeconds
 * reads the same figure without stopping.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace TesQ.UI.Infrastructure;

public sealed class IdleDetector : IDisposable
{
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly DispatcherTimer _timer;
    private bool _isIdle;
    private DateTime? _idleStart;
    private TimeSpan _accumulated;
    private bool _running;

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    private static TimeSpan GetSystemIdleTime()
    {
        var info = new LASTINPUTINFO
        {
            cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>()
        };
        GetLastInputInfo(ref info);
        // Both values are millisecond tick counts, so the unchecked uint subtraction stays correct
        // across the 32-bit wrap: tick 5 minus last input 4294967291 gives 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    public bool IsIdle => _isIdle;

    public IdleDetector()
    {
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += OnTick;
    }

    public void StartSession()
    {
        _timer.Stop();
        _isIdle = false;
        _idleStart = null;
        _accumulated = TimeSpan.Zero;
        _running = true;
        _timer.Start();
    }

    /// <returns>이벤트 중 누적된 유휴 시간(초)</returns>
    public int EndSession()
    {
        _timer.Stop();
        _running = false;
        if (_isIdle && _idleStart.HasValue)
        {
            _accumulated += DateTime.Now - _idleStart.Value;
        }
        _isIdle = false;
        _idleStart = null;
        return (int)_accumulated.TotalSeconds;
    }

    public int PeekAccumulatedSeconds()
    {
        var total = _accumulated;
        if (_running && _isIdle && _idleStart.HasValue)
        {
            total += DateTime.Now - _idleStart.Value;
        }
        return Math.Max(0, (int)total.TotalSeconds);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!_running) return;

        var idle = GetSystemIdleTime();
        var nowIdle = idle >= IdleThreshold;

        // Backdating the start means the first five minutes and the polling delay are counted as
        // well: a tick that sees 5:07 of idle time puts the start 5:07 ago.
        if (!_isIdle && nowIdle)
        {
            // 유휴 시작 시점 = 마지막 입력 시각
            _idleStart = DateTime.Now - idle;
            _isIdle = true;
        }
        else if (_isIdle && !nowIdle)
        {
            if (_idleStart.HasValue)
            {
                _accumulated += DateTime.Now - _idleStart.Value;
            }
            _idleStart = null;
            _isIdle = false;
        }
    }

    public void Dispose() => EndSession();
}
