/*
 * Lists every task from the queue service through AllTasksViewModel, with a category tree, a table
 * of rows and a search box. Tree rows, storage buttons, detail buttons and search text each
 * forward to a view model or WindowManager call. The view model loads once in the constructor and
 * reloads right after OpenTaskDetail returns. Exceptions in every handler are passed to the
 * Handling extension.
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

public partial class AllTasksWindow : BaseModalWindow
{
    private readonly AllTasksViewModel _vm;

    public AllTasksWindow()
    {
        InitializeComponent();
        _vm = new AllTasksViewModel(ServiceLocator.Queue);
        DataContext = _vm;

        _vm.LoadTasks();
    }

    // ═══════════════════════════════════════════════════════════════
    //  트리 클릭 핸들러
    // ═══════════════════════════════════════════════════════════════

    /// <summary>"전체" 행 클릭.</summary>
    private void TreeAll_Click(object sender, MouseButtonEventArgs e)
    {
        try { _vm.SelectAll(); }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// 대분류/소분류 행 클릭. MouseLeftButtonUp 에서 받아서 리프 Button 은 건너뜀.
    /// </summary>
    private void TreeItem_MouseUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // 리프 Button 위에서 발생한 이벤트는 Button Click 으로 처리되므로 스킵.
            DependencyObject? src = e.OriginalSource as DependencyObject;
            // The first walk climbs from the hit element through visual parents, or logical
            // parents for non-visual nodes such as text runs. It stops if any ancestor is a
            // Button, so a click on a leaf button is not also taken as a row selection.
            while (src != null)
            {
                if (src is Button) { return; }
                src = src is Visual
                    ? VisualTreeHelper.GetParent(src)
                    : System.Windows.LogicalTreeHelper.GetParent(src);
            }

            // The second walk restarts from the hit element and picks the nearest ancestor whose
            // DataContext is one of the two tree item types. Elements with other DataContexts are
            // passed over.
            src = e.OriginalSource as DependencyObject;
            while (src != null)
            {
                if (src is FrameworkElement fe)
                {
                    switch (fe.DataContext)
                    {
                        case AllTasksTreeL1Item l1:
                            _vm.SelectL1(l1.L1Id);
                            return;
                        case AllTasksTreeL2Item l2:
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

    private void TreeStorageButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button button)
            {
                switch (button.DataContext)
                {
                    // Rows whose id has no value fall through both cases, and nothing opens.
                    case AllTasksTreeL1Item l1 when l1.L1Id.HasValue:
                        WindowManager.OpenNodeStorage(l1.Label, l1.L1Id.Value);
                        break;
                    case AllTasksTreeL2Item l2 when l2.L2Id.HasValue:
                        WindowManager.OpenNodeStorage(l2.Label, l2.L2Id.Value);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  테이블 행 핸들러
    // ═══════════════════════════════════════════════════════════════

    private void DetailButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button button &&
                button.DataContext is AllTasksRowItem rowItem)
            {
                WindowManager.OpenTaskDetail(rowItem.Task.Title, rowItem.Task.Id);
                // Reloads the table immediately after OpenTaskDetail returns.
                _vm.LoadTasks();
            }
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  검색 핸들러
    // ═══════════════════════════════════════════════════════════════

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            var text = SearchBox.Text;
            // The placeholder is visible only while the box is empty, and every change forwards
            // the full text to the view model.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            _vm.SetSearchText(text);
        }
        catch (Exception ex)
        {
            ex.Handling();
        }
    }
}
