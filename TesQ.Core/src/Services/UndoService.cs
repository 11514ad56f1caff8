/*
 * Keeps an in-memory stack of at most 20 UndoRecords and reverses database changes from them.
 * Callers build a record with one of the UndoRecordExtensions factories and Push it; ExecuteUndo
 * takes the top record, ApplyUndo writes its stored values back through a fresh AppDbContext, and
 * the record is popped only when that succeeds. The factories and ApplyUndo must agree on the
 * OldValues key names and types for each action. UndoStackChanged fires on every push, undo
 * attempt and clear, while UndoExecuted fires only after a successful undo.
 */
using TesQ.Core.Data;
using TesQ.Core.Entities;

namespace TesQ.Core.Services;

/// <summary>
/// Undo 스택 관리. 최대 20단계.
/// ViewModel에서 액션 수행 전 OldValues를 수집하여 Push.
/// </summary>
public class UndoService
{
    /// <summary>
    /// The top is the most recent record; the history lives only as long as this service instance.
    /// </summary>
    private readonly Stack<UndoRecord> _undoStack = new();
    /// <summary>
    /// Called once per undo, so each undo runs in its own short-lived context.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    private const int MaxStackSize = 20;

    public UndoService(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public event EventHandler? UndoStackChanged;
    public event EventHandler? UndoExecuted;

    public bool CanUndo => _undoStack.Count > 0;
    public UndoRecord? PeekUndo => _undoStack.Count > 0 ? _undoStack.Peek() : null;

    /// <summary>OldValues가 채워진 변경 레코드를 스택에 추가</summary>
    public void Push(UndoRecord record)
    {
        // When full, the stack is rebuilt without its oldest entry: ToArray returns newest first,
        // so items[19] is the oldest, and pushing items[18] down to items[0] restores the other 19
        // in their order before the new record goes on top, keeping the count at 20.
        if (_undoStack.Count >= MaxStackSize)
        {
            // 가장 오래된 항목 제거
            var items = _undoStack.ToArray();
            _undoStack.Clear();
            for (var i = items.Length - 2; i >= 0; i--)
                _undoStack.Push(items[i]);
        }

        _undoStack.Push(record);
        UndoStackChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>최근 변경을 되돌림</summary>
    public bool ExecuteUndo()
    {
        if (!CanUndo) return false;

        // Peek rather than Pop keeps a record whose undo failed on top, so the next ExecuteUndo
        // tries the same record again.
        var record = _undoStack.Peek();
        var success = ApplyUndo(record);
        if (success)
        {
            _undoStack.Pop();
        }

        // Raised even when the undo fails so listeners can refresh CanUndo and PeekUndo.
        UndoStackChanged?.Invoke(this, EventArgs.Empty);
        if (success) UndoExecuted?.Invoke(this, EventArgs.Empty);
        return success;
    }

    public void Clear()
    {
        _undoStack.Clear();
        UndoStackChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── 실제 Undo 적용 ──
    private bool ApplyUndo(UndoRecord record)
    {
        try
        {
            // Disposed when the method returns, including the early returns for missing rows.
            using var db = _dbFactory();

            // OldValues is read with direct casts under the key names the matching factory writes;
            // a missing key or different type throws and ends in the catch, returning false.
            switch (record.Action)
            {
                case UndoActionType.CompleteTask:
                case UndoActionType.KillTask:
                    {
                        var task = db.Tasks.Find(record.PrimaryId);
                        if (task == null) return false;
                        // Status, Sequence and UpdatedAt go back to the values captured before the
                        // complete or kill.
                        task.Status = (string)record.OldValues["Status"];
                        task.Sequence = (long)record.OldValues["Sequence"];
                        task.UpdatedAt = (DateTime)record.OldValues["UpdatedAt"];

                        // 부모/조부모 Blocked 복원
                        if (task.Depth == 2 && task.ParentId.HasValue)
                        {
                            // Only depth-2 tasks reach up the tree; a parent or grandparent whose
                            // status is anything other than Active is set Active, with UpdatedAt
                            // set to now.
                            var parent = db.Tasks.Find(task.ParentId.Value);
                            if (parent != null && parent.Status != "Active")
                            {
                                parent.Status = "Active";
                                parent.UpdatedAt = DateTime.Now;
                            }

                            if (parent?.ParentId is Guid gpId)
                            {
                                var grandparent = db.Tasks.Find(gpId);
                                if (grandparent != null && grandparent.Status != "Active")
                                {
                                    grandparent.Status = "Active";
                                    grandparent.UpdatedAt = DateTime.Now;
                                }
                            }
                        }

                        db.SaveChanges();
                        return true;
                    }

                case UndoActionType.AddTask:
                    {
                        var task = db.Tasks.Find(record.PrimaryId);
                        if (task == null) return false;
                        // Undoing an add marks the task Killed instead of removing the row.
                        task.Status = "Killed";
                        task.UpdatedAt = DateTime.Now;
                        db.SaveChanges();
                        return true;
                    }

                case UndoActionType.DeferTask:
                    {
                        var task = db.Tasks.Find(record.PrimaryId);
                        if (task == null) return false;
                        // DeferCount and Tier come back from OldValues, while the position is
                        // recomputed below.
                        task.DeferCount = (int)record.OldValues["DeferCount"];
                        task.Tier = (int)record.OldValues["Tier"];

                        // 하단 배치 → 상단으로
                        var minSeq = db.Tasks
                            .Where(t => t.Depth == 2 && t.Status == "Active" 
                                   && t.ParentId == task.ParentId && t.Id != task.Id)
                            .Select(t => (long?)t.Sequence)
                            .Min();
                        // Halving the smallest Sequence among other active depth-2 siblings under
                        // the same parent puts the task first: a minimum of 40 gives 20, a minimum
                        // of 1 gives 0, which is clamped to 1, and no siblings gives 50000.
                        task.Sequence = Math.Max(1L, (minSeq ?? 100000L) / 2L);
                        task.UpdatedAt = DateTime.Now;

                        db.SaveChanges();
                        return true;
                    }

                case UndoActionType.ClearChecklist:
                    {
                        var taskId = (Guid)record.OldValues["TaskId"];
                        var items = (List<ChecklistSnapshot>)record.OldValues["Items"];

                        // 현재 체크리스트 전부 삭제
                        var existing = db.ChecklistItems
                            .Where(c => c.TaskId == taskId)
                            .ToList();
                        // Items added after the clear are removed with the rest, so the task is
                        // left with just the snapshot items.
                        db.ChecklistItems.RemoveRange(existing);

                        // 복원
                        foreach (var item in items)
                        {
                            // Original Ids are reused; CreatedAt and UpdatedAt take the current
                            // time from the entity defaults.
                            db.ChecklistItems.Add(new ChecklistItem
                            {
                                Id = item.Id,
                                TaskId = taskId,
                                Text = item.Text,
                                IsChecked = item.IsChecked,
                                SortOrder = item.SortOrder
                            });
                        }
                        db.SaveChanges();
                        return true;
                    }

                case UndoActionType.ToggleChecklistItem:
                    {
                        var itemId = (Guid)record.OldValues["ItemId"];
                        var oldChecked = (bool)record.OldValues["IsChecked"];
                        var item = db.ChecklistItems.Find(itemId);
                        if (item == null) return false;
                        item.IsChecked = oldChecked;
                        item.UpdatedAt = DateTime.Now;
                        db.SaveChanges();
                        return true;
                    }

                // Unrecognised action types return false, so ExecuteUndo leaves the record on the
                // stack.
                default:
                    return false;
            }
        }
        catch
        {
            // Any exception, whether from the database or a failed cast, is reported as a failed
            // undo.
            return false;
        }
    }
}

/// <summary>UndoRecord 헬퍼 확장</summary>
public static class UndoRecordExtensions
{
    /// <summary>
    /// Each factory writes the OldValues keys that ApplyUndo reads for its action type, and
    /// shortens the title into Description.
    /// </summary>
    public static UndoRecord ForCompleteTask(Guid taskId, string title, string oldStatus, long oldSequence, DateTime oldUpdatedAt) => new()
    {
        Action = UndoActionType.CompleteTask,
        PrimaryId = taskId,
        Description = Truncate(title),
        OldValues = new() { ["Status"] = oldStatus, ["Sequence"] = oldSequence, ["UpdatedAt"] = oldUpdatedAt },
    };

    public static UndoRecord ForKillTask(Guid taskId, string title, string oldStatus, long oldSequence, DateTime oldUpdatedAt) => new()
    {
        Action = UndoActionType.KillTask,
        PrimaryId = taskId,
        Description = Truncate(title),
        OldValues = new() { ["Status"] = oldStatus, ["Sequence"] = oldSequence, ["UpdatedAt"] = oldUpdatedAt },
    };

    /// <summary>
    /// No OldValues are needed because undoing an add only marks the task Killed.
    /// </summary>
    public static UndoRecord ForAddTask(Guid taskId, string title) => new()
    {
        Action = UndoActionType.AddTask,
        PrimaryId = taskId,
        Description = Truncate(title),
    };

    public static UndoRecord ForDeferTask(Guid taskId, string title, int oldDeferCount, int oldTier, long oldSequence) => new()
    {
        Action = UndoActionType.DeferTask,
        PrimaryId = taskId,
        Description = Truncate(title),
        OldValues = new() { ["DeferCount"] = oldDeferCount, ["Tier"] = oldTier, ["Sequence"] = oldSequence },
    };

    /// <summary>
    /// The Description shows the snapshot count, e.g. 4 items give "체크리스트 (4개)".
    /// </summary>
    public static UndoRecord ForClearChecklist(Guid taskId, List<ChecklistSnapshot> items) => new()
    {
        Action = UndoActionType.ClearChecklist,
        PrimaryId = taskId,
        Description = $"체크리스트 ({items.Count}개)",
        OldValues = new() { ["TaskId"] = taskId, ["Items"] = items },
    };

    public static UndoRecord ForToggleChecklistItem(Guid itemId, bool oldIsChecked, string itemText) => new()
    {
        Action = UndoActionType.ToggleChecklistItem,
        PrimaryId = itemId,
        Description = Truncate(itemText),
        OldValues = new() { ["ItemId"] = itemId, ["IsChecked"] = oldIsChecked },
    };

    /// <summary>
    /// Strings longer than 20 characters keep their first 20 plus an ellipsis, so a 25-character
    /// title becomes 21 characters; 20 or fewer pass unchanged.
    /// </summary>
    private static string Truncate(string s) => s.Length > 20 ? s[..20] + "…" : s;
}
