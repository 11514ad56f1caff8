/*
 * Shows the alarm list from the shared queue service through AlarmListViewModel and keeps the
 * footer count in step with it. Loading waits for the Loaded event, and both loading and the
 * filter radio refresh the footer afterwards.
 */
using System.Windows.Controls;

using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI;

public partial class AlarmListWindow : BaseModalWindow
{
    private readonly AlarmListViewModel _viewModel;

    public AlarmListWindow()
    {
        InitializeComponent();

        _viewModel = new AlarmListViewModel(ServiceLocator.Queue);
        DataContext = _viewModel;

        // VM 의 Load() 를 Loaded 이벤트에서 명시적으로 호출.
        Loaded += (_, _) =>
        {
            _viewModel.Load();
            UpdateFooter();
        };
    }

    private void Filter_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Radios checked in XAML can fire during InitializeComponent, before _viewModel is
            // assigned, so the handler exits then.
            if (_viewModel == null)
            {
                return;
            }
            _viewModel.ShowAll = FilterAll?.IsChecked == true;
            UpdateFooter();
        }
        catch (System.Exception ex)
        {
            ex.Handling();
        }
    }

    /// <summary>
    /// 좌하단 카운트를 현재 보이는 항목 수로 갱신합니다.
    /// </summary>
    private void UpdateFooter()
    {
        try
        {
            FooterText.Text = $"총 {_viewModel.Items.Count}개";
        }
        catch (System.Exception ex)
        {
            ex.Ignore();
        }
    }
}
