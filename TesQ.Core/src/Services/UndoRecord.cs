/*
 * Immutable record of one undoable action: its type, description, local execution time, target id
 * and previous values by name.
 */
namespace TesQ.Core.Services
{
    /// <summary>
    /// 되돌리기 기록 레코드.
    /// </summary>
    public record UndoRecord
    {
        public UndoActionType Action { get; init; }

        public string Description { get; init; } = "";

        public DateTime ExecutedAt { get; init; } = DateTime.Now;

        public Guid PrimaryId { get; init; }

        public Dictionary<string, object> OldValues { get; init; } = new();
    }
}
