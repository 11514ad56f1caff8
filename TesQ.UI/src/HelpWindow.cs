/*
 * Shows a help dialog with two panels, concept and command, chosen by one flag. The nav clicks
 * flip that flag, and ApplyTabState brings the panel visibility and nav highlighting in line with
 * it. Callers can choose a tab through SelectTab even before the window is loaded, and Escape or
 * the close button close the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TesQ.UI.Infrastructure;

namespace TesQ.UI
{
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// True means the concept panel; ApplyTabState is not run at construction, so the first
        /// visuals come from the XAML until a switch or a SelectTab call.
        /// </summary>
        private bool _isConceptSelected = true;

        public HelpWindow()
        {
            InitializeComponent();
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            Win32Static.ApplyRoundedCorners(new WindowInteropHelper(this).Handle);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); }
            catch (Exception ex) { ex.Ignore(); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        private void NavConcept_Click(object sender, MouseButtonEventArgs e)
        {
            // A click on the tab that is already selected changes nothing.
            if (_isConceptSelected) return;
            _isConceptSelected = true;
            ApplyTabState();
        }

        private void NavCommand_Click(object sender, MouseButtonEventArgs e)
        {
            if (!_isConceptSelected) return;
            _isConceptSelected = false;
            ApplyTabState();
        }

        private void ApplyTabState()
        {
            PanelConcept.Visibility = _isConceptSelected ? Visibility.Visible : Visibility.Collapsed;
            PanelCommand.Visibility = _isConceptSelected ? Visibility.Collapsed : Visibility.Visible;

            // FindResource throws if the brush key is missing, unlike TryFindResource.
            Brush selected = (Brush)FindResource("Brush.Accent.CardBg");
            NavConcept.Background = _isConceptSelected ? selected : Brushes.Transparent;
            NavCommand.Background = _isConceptSelected ? Brushes.Transparent : selected;
        }

        public void SelectTab(bool conceptTab)
        {
            _isConceptSelected = conceptTab;
            // Before the window is loaded, the update waits for Loaded; each such call adds
            // another handler, and all of them read the field, so the last chosen tab wins.
            if (IsLoaded)
                ApplyTabState();
            else
                Loaded += (_, _) => ApplyTabState();
        }
    }
}
