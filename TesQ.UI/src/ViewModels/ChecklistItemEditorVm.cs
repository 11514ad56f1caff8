/*
 * Holds one checklist row for inline editing, with text, a checked flag and a sort position.
 * StartEdit copies Text into the EditText buffer and sets IsEditing, and CancelEdit only clears
 * IsEditing, so Text changes only when something assigns it directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TesQ.UI.ViewModels;

public class ChecklistItemEditorVm : INotifyPropertyChanged
{
    private bool _isChecked;
    private bool _isEditing;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    public Guid Id { get; init; }
    /// <summary>
    /// SortOrder raises no change notice, unlike the other settable properties here.
    /// </summary>
    public int SortOrder { get; set; }

    private string _text = "";
    public string Text
    {
        get => _text;
        set { _text = value; Raise(); }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; Raise(); }
    }

    public bool IsEditing
    {
        get => _isEditing;
        set { _isEditing = value; Raise(); }
    }

    private string _editText = "";
    public string EditText
    {
        get => _editText;
        set { _editText = value; Raise(); }
    }

    public void StartEdit()
    {
        EditText = Text;
        IsEditing = true;
    }

    public void CancelEdit() => IsEditing = false;
}
