/*
 * Shows a modal window listing task history from the shared queue service. The status radio
 * buttons and the search box pass their values to the view model, which filters the list it loaded
 * at construction. Row buttons open task details and then reload the list, and the breadcrumb
 * buttons open node storage for the Guid kept in their Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI
{
    public partial class HistoryWindow : BaseModalWindow
    {
        private HistoryViewModel ViewModel { get; }

        public HistoryWindow()
        {
            InitializeComponent();
            ViewModel = new HistoryViewModel(TesQ.Core.Services.ServiceLocator.Queue);
            DataContext = ViewModel;
            // The history is loaded once here, then again after each task-detail visit.
            ViewModel.LoadHistory();
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Skips Checked events raised while the XAML is still loading, such as an
                // IsChecked set in markup.
                if (!IsInitialized) return;
                if (sender is RadioButton rb)
                {
                    string? tag = rb.Tag as string;
                    // A missing Tag and an empty Tag both become null.
                    ViewModel.SetStatusFilter(string.IsNullOrEmpty(tag) ? null : tag);
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The placeholder shows only while the box is empty and is hidden once any text is
                // typed.
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                ViewModel.SetSearchText(SearchBox.Text);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void DetailButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is HistoryTaskItem item)
                {
                    // The row's DataContext must be a HistoryTaskItem; the window passes both the
                    // title and the id of its task.
                    WindowManager.OpenTaskDetail(item.Task.Title, item.Task.Id);
                    // The list is reloaded right after OpenTaskDetail returns, so it is re-read
                    // from the queue.
                    ViewModel.LoadHistory();
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L1Breadcrumb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Tag must hold a boxed Guid, or nothing opens; content that is not a string
                // is passed as "".
                if (sender is Button btn && btn.Tag is Guid id)
                    WindowManager.OpenNodeStorage(btn.Content as string ?? "", id);
            }
            catch (Exception ex) { ex.Handling(); }
        }

        private void L2Breadcrumb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does the same as the first-level breadcrumb, for the second-level button.
                if (sender is Button btn && btn.Tag is Guid id)
                    WindowManager.OpenNodeStorage(btn.Content as string ?? "", id);
            }
            catch (Exception ex) { ex.Handling(); }
        }
    }
}
