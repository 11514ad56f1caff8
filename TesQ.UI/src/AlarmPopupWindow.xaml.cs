/*
 * A popup for one task's alarm, placed at the bottom-right of the desktop work area, that closes
 * from its buttons or after an eight-second timer. Every path ends in Dismiss, which stops the
 * timer, closes the window and then runs the OnDismissed callback. Snooze first asks the queue
 * service for a new alarm five minutes from now.
 */
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

public partial class AlarmPopupWindow
{
    private readonly System.Guid _taskId;
    private readonly System.Windows.Threading.DispatcherTimer _autoCloseTimer;

    public System.Action? OnDismissed { get; set; }

    public AlarmPopupWindow(System.Guid taskId, string taskTitle)
    {
        InitializeComponent();

        _taskId = taskId;
        TaskTitleBlock.Text = taskTitle;

        // Position at bottom-right of work area
        var workArea = System.Windows.SystemParameters.WorkArea;
        // Relies on the Width and Height set in XAML and keeps a 12-pixel gap from the work-area
        // edges.
        Left = workArea.Right - Width - 12;
        Top = workArea.Bottom - Height - 12;

        // Auto-close after 8 seconds
        _autoCloseTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(8)
        };
        _autoCloseTimer.Tick += (_, _) => Dismiss();
        _autoCloseTimer.Start();
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        try { Win32Static.ApplyRoundedCorners(new System.Windows.Interop.WindowInteropHelper(this).Handle); }
        catch { }
    }

    private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e) => Dismiss();

    private void ConfirmBtn_Click(object sender, System.Windows.RoutedEventArgs e) => Dismiss();

    /// <summary>
    /// 알림 창을 5분 뒤에 다시 띄우겠다는 의미로
    /// SetAlarm(+5분) 을 부여하고 창을 닫습니다.
    /// </summary>
    private void SnoozeBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            ServiceLocator.Queue.SetAlarm(_taskId, System.DateTime.Now.AddMinutes(5));
        }
        catch (System.Exception ex)
        {
            ex.Ignore();
        }
        Dismiss();
    }

    private void Dismiss()
    {
        _autoCloseTimer.Stop();
        Close();
        // The callback runs after Close, so the owner is notified only once the window has started
        // closing.
        OnDismissed?.Invoke();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }
}
