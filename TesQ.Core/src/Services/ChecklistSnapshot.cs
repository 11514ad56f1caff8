/*
 * Immutable value record of one checklist item's id, text, checked state and sort position.
 */
namespace TesQ.Core.Services
{
    public record ChecklistSnapshot
    {
        public Guid Id { get; init; }

        public string Text { get; init; } = "";

        public bool IsChecked { get; init; }

        public int SortOrder { get; init; }
    }
}
