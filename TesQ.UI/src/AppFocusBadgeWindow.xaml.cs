/*
 * Small badge shown beside the mouse cursor that closes itself after five seconds and runs the
 * caller's callback when it times out; a click instead stops the timer, opens the dashboard and
 * closes without running the callback.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

public partial class AppFocusBadgeWindow : Window
{
    private Action? _onAutoClose;
    private readonly DispatcherTimer _autoClose = new() { Interval = TimeSpan.FromSeconds(5) };

    public AppFocusBadgeWindow()
    {
        InitializeComponent();
        _autoClose.Tick += (_, _) => AutoCloseBadge();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        try
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from OnSourceInitialized on; any failure applying the
            // corners is ignored and the badge still shows.
            var hwnd = new WindowInteropHelper(this).Handle;
            Win32Static.ApplyRoundedCorners(hwnd);
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    public void Show(string processName, Action onAutoClose)
    {
        _onAutoClose = onAutoClose;
        // Position is set before Show so the window first appears at the cursor.
        PlaceNearCursor();
        Show();
        _autoClose.Start();
    }

    private void PlaceNearCursor()
    {
        if (!Win32Static.GetCursorPos(out var cursor)) return;
        var wa = SystemParameters.WorkArea;
        // Example: cursor at (1900, 500) with the work area's right edge at 1920 gives 1920 + 36 >
        // 1920, so left flips to 1844, placing the badge left of the cursor.
        double left = cursor.X + 20, top = cursor.Y + 20;
        if (left + 36 > wa.Right) left = cursor.X - 56;
        if (top + 36 > wa.Bottom) top = cursor.Y - 56;
        Left = left;
        Top = top;
    }

    private void AutoCloseBadge()
    {
        _autoClose.Stop();
        // Exceptions from the callback are swallowed so the badge still closes.
        try { _onAutoClose?.Invoke(); } catch { }
        Close();
    }

    private void Badge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _autoClose.Stop();
        try { WindowManager.ShowDashboard(); }
        catch (Exception ex) { ex.Handling(); }
        Close();
    }
}
