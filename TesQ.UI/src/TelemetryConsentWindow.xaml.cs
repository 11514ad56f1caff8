/*
 * Shows a modal consent prompt for anonymous usage statistics and reports the choice through
 * Accepted, which callers read after the window closes. Accepted starts false, so closing the
 * window without pressing either button reads as declined.
 */
using System;
using System.Windows;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

/// <summary>
/// 익명 사용법 통계 수집 안내/동의 창. 모달로 표시되며 사용자 선택을 Accepted로 노출합니다.
/// </summary>
public partial class TelemetryConsentWindow : BaseModalWindow
{
    /// <summary>사용자가 수락했는지 여부 (Dialog Result를 대체).</summary>
    public bool Accepted { get; private set; }

    public TelemetryConsentWindow()
    {
        InitializeComponent();
    }

    private void DetailsToggle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any state other than Collapsed, including Hidden, counts as shown, so a click
            // collapses it; each branch also swaps the button label to match the new state.
            if (DetailsBorder.Visibility == Visibility.Collapsed)
            {
                DetailsBorder.Visibility = Visibility.Visible;
                DetailsToggleBtn.Content = "수집 항목 숨기기";
            }
            else
            {
                DetailsBorder.Visibility = Visibility.Collapsed;
                DetailsToggleBtn.Content = "수집 항목 보기";
            }
        }
        catch (Exception ex)
        {
            ex.Ignore();
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Accepted = true;
            Close();
        }
        catch (Exception ex)
        {
            ex.Ignore();
        }
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Accepted = false;
            Close();
        }
        catch (Exception ex)
        {
            ex.Ignore();
        }
    }
}
