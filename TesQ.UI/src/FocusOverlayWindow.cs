/*
 * Runs a small overlay window that sits near the bottom-right corner of the work area and is bound
 * to a view model built over the shared queue service. Button handlers pass work on to
 * WindowManager to open the dashboard, or to the view model to refresh and open attachments. The
 * close button only hides the window, so the instance stays alive and
 * WindowManager.OnOverlayClosed runs only when the window is really closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI
{
    public partial class FocusOverlayWindow : Window
    {
        public FocusOverlayViewModel ViewModel { get; }

        public FocusOverlayWindow()
        {
            InitializeComponent();
            ViewModel = new FocusOverlayViewModel(TesQ.Core.Services.ServiceLocator.Queue);
            DataContext = ViewModel;

            Rect wa = SystemParameters.WorkArea;
            // Width and Height come from InitializeComponent, so they must be fixed sizes; an
            // unset (NaN) size would make the position NaN. For example, a work area right edge of
            // 1920 with Width 300 gives Left = 1920 - 300 - 20 = 1600.
            Left = wa.Right - Width - 20;
            Top = wa.Bottom - Height - 20;

            // Hide() does not raise Closed, so this notification is sent only when the window is
            // really closed.
            Closed += (_, _) => WindowManager.OnOverlayClosed();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            try
            {
                base.OnSourceInitialized(e);
                // The HWND exists only from OnSourceInitialized onward; if applying corners fails,
                // the exception is ignored and the window still shows with square corners.
                Win32Static.ApplyRoundedCorners(new WindowInteropHelper(this).Handle);
            }
            catch (Exception ex) { ex.Ignore(); }
        }

        public void RefreshOverlay()
        {
            // Refresh failures go to Handling rather than Ignore, unlike the purely visual steps.
            try { ViewModel.Refresh(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, which can happen on fast
            // clicks, so the error is ignored.
            try { DragMove(); }
            catch (Exception ex) { ex.Ignore(); }
        }

        private void OpenDashboard_Click(object sender, RoutedEventArgs e)
        {
            try { WindowManager.ShowDashboard(); }
            catch (Exception ex) { ex.Handling(); }
        }

        private void CloseOverlay_Click(object sender, RoutedEventArgs e)
        {
            // Hide keeps the overlay instance and its view model, so a later show reuses them.
            try { Hide(); }
            catch (Exception ex) { ex.Ignore(); }
        }

        private void AttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new menu is built on each click, so it lists the attachments as they are at
                // that moment.
                ContextMenu menu = new ContextMenu();
                menu.Style = TryFindResource("MoreMenuStyle") as Style;

                if (ViewModel.HasAttachments)
                {
                    foreach (StorageItemVm item in ViewModel.Attachments)
                    {
                        // Each entry runs the view model's OpenAttachmentCommand with its own item
                        // as the parameter.
                        var mi = new MenuItem
                        {
                            Header = item.Display,
                            CommandParameter = item,
                            Command = ViewModel.OpenAttachmentCommand
                        };
                        mi.Style = TryFindResource("MoreMenuItemStyle") as Style;
                        menu.Items.Add(mi);
                    }
                }
                else
                {
                    // With no attachments, a single disabled placeholder entry is shown instead of
                    // an empty menu.
                    var mi = new MenuItem { Header = "첨부파일 없음", IsEnabled = false };
                    mi.Style = TryFindResource("MoreMenuItemStyle") as Style;
                    menu.Items.Add(mi);
                }

                // The menu opens below the button only when the sender is a Button; otherwise it
                // is built but never shown.
                if (sender is Button btn)
                {
                    menu.PlacementTarget = btn;
                    menu.Placement = PlacementMode.Bottom;
                    menu.IsOpen = true;
                }
            }
            catch (Exception ex) { ex.Handling(); }
        }
    }
}
