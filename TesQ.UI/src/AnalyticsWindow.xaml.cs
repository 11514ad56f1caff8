/*
 * An analytics window with two sections, stats and focus log, driven by AnalyticsViewModel over
 * the queue service. The constructor picks the starting section. For the focus log it applies
 * today-based defaults to the view model and checks the matching radios before the first Load.
 * Radio handlers for date preset, reason and grouping map each button's Tag string onto view model
 * calls or properties. Tree clicks and search text forward selection and filtering.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI;

public partial class AnalyticsWindow : BaseModalWindow
{
    private readonly AnalyticsViewModel _vm;
    /// <summary>
    /// True only while ApplyFocusLogInitialControls sets radios from code, so their Checked
    /// handlers skip pushing the same state back into the view model.
    /// </summary>
    private bool _isApplyingInitialState;

    public AnalyticsWindow(AnalyticsSection initialSection = AnalyticsSection.Stats)
    {
        InitializeComponent();
        _vm = new AnalyticsViewModel(ServiceLocator.Queue, initialSection);
        DataContext = _vm;

        if (initialSection == AnalyticsSection.FocusLog)
        {
            // The defaults are set on the view model before Load so the first load already uses
            // them. The radios are then checked to match without re-triggering the setters.
            _vm.UseTodayTaskSummaryDefaults();
            ApplyFocusLogInitialControls();
        }

        _vm.Load();
    }

    private void ApplyFocusLogInitialControls()
    {
        _isApplyingInitialState = true;
        try
        {
            TodayPresetRadio.IsChecked = true;
            GroupTaskRadio.IsChecked = true;
        }
        finally
        {
            _isApplyingInitialState = false;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  핸들러
    // ═══════════════════════════════════════════════════════════════

    private void Preset_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Radios checked in XAML fire during InitializeComponent, before _vm is assigned,
            // while IsInitialized is still false, so the handler exits.
            if (!IsInitialized)
            {
                return;
            }

            if (_isApplyingInitialState)
            {
                return;
            }

            if (sender is RadioButton rb)
            {
                var tag = rb.Tag as string ?? "";
                // The custom date row shows only for the Tag "Custom", and that choice leaves the
                // preset unchanged. Every other tag, including the empty string from a missing
                // Tag, goes to SetPreset.
                CustomDateRow.Visibility = tag == "Custom" ? Visibility.Visible : Visibility.Collapsed;
                if (tag != "Custom")
                {
                    _vm.SetPreset(tag);
                }
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    private void StatsSection_Click(object sender, RoutedEventArgs e)
    {
        try { _vm.SelectSection(AnalyticsSection.Stats); }
        catch (Exception ex) { ex.Handling(); }
    }

    private void FocusLogSection_Click(object sender, RoutedEventArgs e)
    {
        try { _vm.SelectSection(AnalyticsSection.FocusLog); }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>"전체" 행 클릭.</summary>
    private void TreeAll_Click(object sender, MouseButtonEventArgs e)
    {
        try { _vm.SelectAllTree(); }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// 트리 항목 클릭.
    /// </summary>
    private void TreeItem_MouseUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Unlike AllTasksWindow, no Button check is made first. The nearest ancestor whose
            // DataContext is a tree item decides the selection.
            DependencyObject? src = e.OriginalSource as DependencyObject;
            while (src != null)
            {
                if (src is FrameworkElement fe)
                {
                    switch (fe.DataContext)
                    {
                        case FocusLogTreeL1Item l1:
                            _vm.SelectL1(l1.L1Id);
                            return;
                        case FocusLogTreeL2Item l2:
                            _vm.SelectL2(l2.L2Id, l2.L1Id);
                            return;
                    }
                }
                src = src is Visual
                    ? VisualTreeHelper.GetParent(src)
                    : System.Windows.LogicalTreeHelper.GetParent(src);
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            _vm.SearchText = SearchBox.Text;
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    private void ReasonFilter_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!IsInitialized)
            {
                return;
            }

            if (_isApplyingInitialState)
            {
                return;
            }

            if (sender is RadioButton rb)
            {
                // A missing Tag becomes an empty string.
                _vm.SelectedReason = rb.Tag as string ?? "";
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    private void GroupMode_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!IsInitialized)
            {
                return;
            }

            if (_isApplyingInitialState)
            {
                return;
            }

            if (sender is RadioButton rb)
            {
                // An unknown or missing Tag falls back to FocusLogGroupMode.None.
                _vm.GroupMode = (rb.Tag as string) switch
                {
                    "ByTask"     => FocusLogGroupMode.ByTask,
                    "ByCategory" => FocusLogGroupMode.ByCategory,
                    _             => FocusLogGroupMode.None
                };
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }
}
