using System.Windows.Threading;
using TesQ.Core.Services;

namespace TesQ.UI.Infrastructure;

/// <summary>
/// Polls for alarms that are due, marks each fired and shows an AlarmPopupWindow for it.
/// </summary>
public sealed class AlarmService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private readonly DispatcherTimer _timer;
    private readonly List<AlarmPopupWindow> _popups = new();

    public AlarmService()
    {
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += (_, _) => CheckAlarms();
    }

    public void Start()
    {
        _timer.Start();
        CheckAlarms();
    }

    /// <summary>Stops polling and closes the popups still open.</summary>
    public void Stop()
    {
        _timer.Stop();
        foreach (var popup in _popups.ToList())
            popup.Close();
        _popups.Clear();
    }

    private void CheckAlarms()
    {
        try
        {
            foreach (var (alarm, title) in ServiceLocator.Queue.GetPendingAlarms())
            {
                // Marked first, so a popup that fails to show is not shown again on every tick.
                ServiceLocator.Queue.MarkAlarmTriggered(alarm.Id);
                var popup = new AlarmPopupWindow(alarm.TaskId, title);
                popup.Closed += (_, _) => _popups.Remove(popup);
                _popups.Add(popup);
                popup.Show();
            }
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    public void Dispose() => Stop();
}
