using System.Collections.ObjectModel;
using System.Windows.Input;
using TesQ.Core.Workspaces;

namespace TesQ.UI.ViewModels;

/// <summary>One row of the workspace list.</summary>
public class WorkspaceItemDto
{
    public WorkspaceInfo Info { get; init; } = new();
    public string Name => Info.Name;
    public bool IsActive { get; init; }
    public string Display => IsActive ? $"● {Name}" : Name;
}

/// <summary>
/// The workspace window: lists the registered workspaces, switches to the picked one, creates a
/// new one and renames the active one.
/// </summary>
public class WorkspaceViewModel : ViewModelBase
{
    private WorkspaceItemDto? _selectedItem;
    private string _newName = "";
    private string _renameText = "";
    private string _activeName = "";

    public ObservableCollection<WorkspaceItemDto> Items { get; } = new();

    public ICommand CreateCommand { get; }
    public ICommand SaveRenameCommand { get; }
    public ICommand CancelRenameCommand { get; }

    public WorkspaceViewModel()
    {
        CreateCommand = new RelayCommand(Create);
        SaveRenameCommand = new RelayCommand(SaveRename);
        CancelRenameCommand = new RelayCommand(() => RenameText = _activeName);
        Reload();
    }

    /// <summary>Picking a row other than the active one switches to that workspace.</summary>
    public WorkspaceItemDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!Set(ref _selectedItem, value) || value == null || value.IsActive) return;
            WindowManager.SwitchWorkspace(value.Info);
            Reload();
        }
    }

    public string NewName
    {
        get => _newName;
        set => Set(ref _newName, value);
    }

    /// <summary>The rename box; it starts as the active workspace's name.</summary>
    public string RenameText
    {
        get => _renameText;
        set { if (Set(ref _renameText, value)) OnPropertyChanged(nameof(IsRenaming)); }
    }

    public bool IsRenaming => RenameText != _activeName;

    private void Reload()
    {
        var (registry, active) = WorkspaceService.Load();
        Items.Clear();
        foreach (var ws in registry.Workspaces)
            Items.Add(new WorkspaceItemDto { Info = ws, IsActive = ws.Id == active.Id });
        _activeName = active.Name;
        RenameText = active.Name;
    }

    private void Create()
    {
        var name = NewName.Trim();
        if (name.Length == 0) return;
        var (registry, _) = WorkspaceService.Load();
        WorkspaceService.Create(registry, name);
        NewName = "";
        Reload();
    }

    private void SaveRename()
    {
        var name = RenameText.Trim();
        if (name.Length == 0) return;
        var (registry, active) = WorkspaceService.Load();
        WorkspaceService.Rename(registry, active.Id, name);
        Reload();
    }
}
