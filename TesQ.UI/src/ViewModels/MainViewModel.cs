/*
 * Defines the view-model types for three levels of cards and for a storage section. CardItemBase
 * raises PropertyChanged from its focus, editing and edit-title setters so bound views update.
 * L3QueueItem and StorageItemVm are immutable records whose display values are computed on read.
 * StorageSectionVm gathers a memo, attachments and checklist items and derives visibility flags
 * and progress text from them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using TesQ.UI.Infrastructure;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System;
using Microsoft.Win32;

namespace TesQ.UI.ViewModels
{
    // ── 3레벨 카드 아이템 ─────────────────────────────────
    public class CardItemBase : INotifyPropertyChanged
    {
        private bool _isFocused;
        private bool _isEditing;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call Notify() with
        /// no argument.
        /// </summary>
        protected void Notify([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public Guid   Id    { get; }
        public string Title { get; }
        public bool IsFocused
        {
            get => _isFocused;
            // These setters raise PropertyChanged even when the value is unchanged, unlike
            // StorageCheckItemVm.IsChecked.
            set { _isFocused = value; Notify(); }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set { _isEditing = value; Notify(); }
        }

        private string _editTitle = "";
        public string EditTitle
        {
            get => _editTitle;
            set { _editTitle = value; Notify(); }
        }

        protected CardItemBase(Guid id, string title, bool isFocused)
        {
            Id = id; Title = title; _isFocused = isFocused;
            // EditTitle starts as the title with all leading '#' characters removed, so "##Plan"
            // gives "Plan", while Title keeps them.
            _editTitle = title.TrimStart('#');
        }
    }
    public class L1CardItem : CardItemBase
    {
        public L1CardItem(Guid id, string title, bool isFocused) : base(id, title, isFocused) { }
    }
    public class L2CardItem : CardItemBase
    {
        public L2CardItem(Guid id, string title, bool isFocused) : base(id, title, isFocused) { }
    }

    public record L3QueueItem(
        Guid Id,
        string Title,
        int Tier,
        int DeferCount,
        double CardWidth,
        double CardHeight,
        bool IsNewTierGroup)
    {
        public string TierLabel => Infrastructure.TierLabelHelper.GetLabel(Tier);
    }

    // ── 저장 섹션 뷰모델 ─────────────────────────
    public record StorageItemVm(string Type, string Content, string Label)
    {
        /// <summary>
        /// Label wins when it is not blank. Otherwise a "Link" shows its Content, and any other
        /// type shows the file name from its Content path, so "C:\docs\a.txt" shows "a.txt".
        /// </summary>
        public string Display => !string.IsNullOrWhiteSpace(Label) ? Label : Type == "Link" ? Content : Path.GetFileName(Content);
        public string SubText => Type == "Link" ? Content : "";
        /// <summary>
        /// True only for an unlabeled-or-labeled link whose URL differs from the shown text, so an
        /// unlabeled link does not show its URL twice.
        /// </summary>
        public bool HasSubText => Type == "Link" && !string.IsNullOrEmpty(Content) && Content != Display;
    }

    public class StorageCheckItemVm : INotifyPropertyChanged
    {
        public Guid Id { get; init; }
        public string Text { get; init; } = "";
        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            // The equality check means assigning the same value raises no event.
            set { if (_isChecked != value) { _isChecked = value; Notify(); } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class StorageSectionVm
    {
        public string Level { get; init; } = "";
        public string NodeTitle { get; init; } = "";
        public string MemoText { get; init; } = "";
        public IReadOnlyList<StorageItemVm> Attachments { get; init; } = Array.Empty<StorageItemVm>();
        public IReadOnlyList<StorageCheckItemVm> ChecklistItems { get; init; } = Array.Empty<StorageCheckItemVm>();

        public bool HasMemo => !string.IsNullOrWhiteSpace(MemoText);
        public bool HasAttachments => Attachments.Count > 0;
        public bool HasChecklist => ChecklistItems.Count > 0;
        public bool IsEmpty => !HasMemo && !HasAttachments && !HasChecklist;
        /// <summary>
        /// Shows checked over total, e.g. "2 / 5". This is computed on read, and StorageSectionVm
        /// raises no change notification of its own.
        /// </summary>
        public string ChecklistProgressText => ChecklistItems.Count > 0
            ? $"{ChecklistItems.Count(x => x.IsChecked)} / {ChecklistItems.Count}"
            : "";
    }
}
