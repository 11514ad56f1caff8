using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

/// <summary>
/// 새 버전 알림 팝업. 작업 영역 오른쪽 아래에 표시됩니다.
/// </summary>
public partial class UpdateToastWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// _isUpdating blocks every button while the download runs. After a run, only one of
    /// _isReadyToRestart and _isFailed is set, and that flag decides what the primary button does.
    /// </summary>
    private bool _isUpdating;
    private bool _isReadyToRestart;
    private bool _isFailed;

    internal UpdateToastWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;

        TitleBlock.Text = $"새 버전 v{info.Version}이 출시됐습니다";
        MessageBlock.Text = "지금 내려받거나 다음 실행 때 다시 확인할 수 있습니다.";

        // 15초 후 자동 닫기
        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Closes the toast after 15 s unless StartUpdateAsync stops the timer first.
        _autoCloseTimer.Tick += (_, _) => Close();
        _autoCloseTimer.Start();

        // ContentRendered 후 현재 창 크기 기준으로 좌표 확정
        ContentRendered += (_, _) => PositionBottomRight();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            Win32Static.ApplyRoundedCorners(hwnd);
        }
        catch
        {
            // 둥근 모서리 적용 실패는 업무 흐름 중단 요인이 아니므로 조용히 무시
        }
    }

    /// <summary>
    /// 오른쪽 아래의 시스템 작업 영역에 배치합니다. 슬라이드없이 즉시 표시됩니다.
    /// </summary>
    private void PositionBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        // Uses the primary display's work area with a 12 DIP margin. For example, right 1920 and
        // width 360 give Left 1548. ActualWidth is 0 before layout, so this waits for
        // ContentRendered and runs again after each content change, laying out first so the size
        // is the new content's.
        UpdateLayout();
        Left = workArea.Right - ActualWidth - 12;
        Top  = workArea.Bottom - ActualHeight - 12;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return; // 업데이트 중에는 닫기 금지
        Close();
    }

    private void LaterBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;
        Close();
    }

    private async void PrimaryBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_isUpdating) return;

        // The restart check comes before the failure check. A run sets only one of the two flags.
        if (_isReadyToRestart)
        {
            RestartApp();
            return;
        }

        if (_isFailed)
        {
            Close();
            return;
        }

        await StartUpdateAsync();
    }

    /// <summary>
    /// 다운로드 진행률을 표시하며 업데이트를 실행하고 결과에 따라 UI 상태를 전환합니다.
    /// </summary>
    private async Task StartUpdateAsync()
    {
        // Stop the timer first so the toast cannot auto-close during the download.
        _autoCloseTimer.Stop();
        _isUpdating = true;

        // UI를 다운로드 모드로 전환
        CloseBtn.Visibility = Visibility.Collapsed;
        ButtonPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        HeaderText.Text = "업데이트 내려받는 중";
        TitleBlock.Text = "TesQ 업데이트를 준비하고 있습니다";
        MessageBlock.Text = "다운로드와 교체 작업이 끝날 때까지 잠시만 기다려주세요.";
        UpdateProgress(0);
        // Content height changes with the panel swap, so the position is recalculated.
        PositionBottomRight();

        // Created on the UI thread, so Progress<T> posts the callbacks back to it and
        // UpdateProgress can touch controls.
        var progress = new Progress<double>(UpdateProgress);
        bool success = false;

        try
        {
            success = await UpdateService.DownloadAndInstallAsync(_info.DownloadUrl, progress);
        }
        catch (Exception ex)
        {
            UpdateService.WriteLog("UpdateToastWindow 업데이트 예외 발생", ex);
            // success는 false로 유지됨
        }

        // Runs on both success and exception paths, so the buttons work again.
        _isUpdating = false;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ButtonPanel.Visibility = Visibility.Visible;
        LaterBtn.Content = "나중에";
        CloseBtn.Visibility = Visibility.Visible;

        if (success)
        {
            _isReadyToRestart = true;
            HeaderText.Text = "업데이트 준비 완료";
            TitleBlock.Text = "재시작하면 새 버전이 적용됩니다";
            MessageBlock.Text = "작업을 마쳤다면 지금 바로 재시작할 수 있습니다.";
            PrimaryBtn.Content = "지금 재시작";
        }
        else
        {
            HeaderText.Text = "업데이트 실패";
            TitleBlock.Text = "내려받기에 실패했습니다";
            MessageBlock.Text = "다음 실행 때 다시 확인합니다.";
            LaterBtn.Visibility = Visibility.Collapsed;
            PrimaryBtn.Content = "닫기";
            _isReadyToRestart = false;
            _isFailed = true;
        }

        PositionBottomRight();
    }

    /// <summary>
    /// 진행 값(0-1)을 화면 표시 퍼센트와 진행률 바 폭으로 반영합니다.
    /// </summary>
    private void UpdateProgress(double value)
    {
        // Out-of-range values are clamped. For example, 0.456 shows "46%" and fills 45.6% of the
        // track.
        double clamped = Math.Clamp(value, 0, 1);
        ProgressText.Text = $"{(int)Math.Round(clamped * 100)}%";
        double trackWidth = ProgressTrack.ActualWidth;
        // The track has zero width before layout. In that case the fill keeps its previous width.
        if (trackWidth > 0) ProgressFill.Width = trackWidth * clamped;
    }

    /// <summary>
    /// 새 버전 실행 파일로 재시작을 요청하고 현재 앱을 종료합니다.
    /// </summary>
    private static void RestartApp()
    {
        string? exePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exePath))
        {
            Process.Start(new ProcessStartInfo(exePath)
            {
                Arguments        = $"--relaunch-after-pid {Environment.ProcessId}",
                UseShellExecute  = false,
            });
        }
        // Shutdown runs even when ProcessPath is empty. In that case the app exits without
        // relaunching.
        Application.Current.Shutdown();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so it cannot call Close again after the window has closed.
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }
}
