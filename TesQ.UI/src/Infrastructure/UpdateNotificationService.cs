/*
 * Runs the update check at most once per process and opens one update toast on the dispatcher
 * thread when a newer version exists; a flag cleared on close keeps a second toast from opening.
 */
using System.Windows;

namespace TesQ.UI.Infrastructure;

internal static class UpdateNotificationService
{
    private static bool _checkedThisRun;
    private static bool _toastOpen;

    /// <summary>
    /// 앱 시작 시 1회 호출. 새 버전이 있으면 토스트를 보여준다.
    /// </summary>
    public static async Task CheckAndShowAsync()
    {
        if (_checkedThisRun) return;
        _checkedThisRun = true;

        var info = await UpdateService.CheckForUpdateAsync();
        if (info == null) return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_toastOpen) return;
            var toast = new UpdateToastWindow(info);
            _toastOpen = true;
            toast.Closed += (_, _) => _toastOpen = false;
            toast.Show();
        });
    }
}
