/*
 * Holds one attachment row as bindable state: a Type tag of "Link", "Script" or file, a Content
 * string and an optional Label. Display, SubText and Ext are computed from those values each time
 * they are read. Editing uses separate buffers: StartEdit copies the current values into EditLabel
 * and EditContent, CancelEdit leaves Content and Label as they were, and ApplyEdit commits the
 * values passed to it and then notifies the computed properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace TesQ.UI.ViewModels;

public class AttachmentItemVm : INotifyPropertyChanged
{
    public Guid Id { get; init; }
    public string Type { get; init; } = "";
    public string Content { get; set; } = "";
    public string Label { get; set; } = "";

    private bool _isEditing;
    public bool IsEditing
    {
        get => _isEditing;
        set { _isEditing = value; Raise(); }
    }

    private string _editLabel = "";
    public string EditLabel
    {
        get => _editLabel;
        set { _editLabel = value; Raise(); }
    }

    private string _editContent = "";
    public string EditContent
    {
        get => _editContent;
        set { _editContent = value; Raise(); }
    }

    public string Display
    {
        get
        {
            // A non-blank Label takes priority. Otherwise a link shows its raw Content, and any
            // other type shows only the file name, so Content "C:\docs\a.pdf" with no label
            // displays "a.pdf".
            if (!string.IsNullOrWhiteSpace(Label)) return Label;
            if (Type == "Link")   return Content;
            return Path.GetFileName(Content);
        }
    }

    public string SubText => Type switch
    {
        "Link"   => Content,
        "Script" => "PowerShell 스크립트",
        _        => ""
    };

    /// <summary>
    /// Only "File" items get an extension badge. "C:\docs\a.pdf" gives "PDF", "x.tar.gz" gives
    /// "GZ", and a path with no extension gives "".
    /// </summary>
    public string Ext => Type == "File"
        ? Path.GetExtension(Content).TrimStart('.').ToUpperInvariant()
        : "";

    public void StartEdit()
    {
        EditLabel   = Label;
        EditContent = Content;
        IsEditing   = true;
    }

    public void CancelEdit() => IsEditing = false;

    /// <summary>
    /// Commits the arguments, not EditLabel or EditContent, so the caller decides which values win.
    /// </summary>
    public void ApplyEdit(string newContent, string newLabel)
    {
        Content   = newContent;
        Label     = newLabel;
        IsEditing = false;
        // Display, SubText and Ext are computed from Content and Label, so they must be raised
        // after both change.
        Raise(nameof(Display));
        Raise(nameof(SubText));
        Raise(nameof(Ext));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
