/*
 * Code-behind for the workspace dialog; it binds to a new WorkspaceViewModel and forwards keys and
 * clicks to it. Escape cancels an active rename or otherwise closes the window. Return in the
 * new-name box runs the create command, and Return in the rename box runs the save command.
 * Clicking a row selects its WorkspaceItemDto. Errors from commands go to Handling, while errors
 * from row clicks are ignored.
 */
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;
using System.Windows.Input;

namespace TesQ.UI;

public partial class WorkspaceWindow : BaseModalWindow
{
    private readonly WorkspaceViewModel _vm;

    public WorkspaceWindow()
    {
        InitializeComponent();
        _vm = new WorkspaceViewModel();
        DataContext = _vm;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            try
            {
                // Escape is marked handled in both cases, so during a rename it cancels only the
                // rename and never reaches the base handler.
                if (_vm.IsRenaming)
                    _vm.CancelRenameCommand.Execute(null);
                else
                    Close();
            }
            catch (Exception ex) { ex.Handling(); }
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void WorkspaceRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            // Rows without a WorkspaceItemDto as their DataContext leave the selection unchanged.
            if (sender is System.Windows.FrameworkElement fe && fe.DataContext is WorkspaceItemDto item)
                _vm.SelectedItem = item;
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    private void NewNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
        {
            try { _vm.CreateCommand.Execute(null); }
            catch (Exception ex) { ex.Handling(); }
            e.Handled = true;
        }
    }

    private void RenameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
        {
            try { _vm.SaveRenameCommand.Execute(null); }
            catch (Exception ex) { ex.Handling(); }
            e.Handled = true;
        }
    }
}
