/*
 * Checks that UndoService records an entry for each queue operation and that ExecuteUndo reverses
 * it. Cases cover killing an added task, reactivating a completed task with its completed parents,
 * rolling back one defer, and restoring checklist contents and check states. Other tests cover a
 * failed undo, an operation that throws, and the stack's limit of twenty entries. Results are read
 * from the database through Load.
 */
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Exceptions;
using TesQ.Core.Services;

namespace TesQ.Core.Tests;

public class UndoTests : CoreTestBase
{
    /// <summary>
    /// ServiceLocator.Undo is nullable; the ! assumes it is set for these tests.
    /// </summary>
    private UndoService Undo => ServiceLocator.Undo!;

    /// <summary>
    /// Opens and disposes its own AppDbContext on each call, so it reads the persisted row rather
    /// than an entity tracked elsewhere. The id must exist.
    /// </summary>
    private static TaskNode Load(Guid id)
    {
        using var db = new AppDbContext();
        return db.Tasks.Find(id)!;
    }

    [Fact]
    public void AddTask_UndoKillsTheNewTask()
    {
        var task = Add("write report");
        Assert.Equal(UndoActionType.AddTask, Undo.PeekUndo!.Action);
        Assert.Equal("write report", Undo.PeekUndo.Description);

        // Undoing an add keeps the row and sets its Status to "Killed", which is why Load still
        // finds it.
        Assert.True(Undo.ExecuteUndo());

        Assert.Equal("Killed", Load(task.Id).Status);
        Assert.False(Undo.CanUndo);
    }

    [Fact]
    public void CompleteTask_UndoRestoresTaskAndDoneParents()
    {
        var task = Add("t");
        var seq = task.Sequence;
        Queue.CompleteTask(task.Id);
        Queue.CompleteCurrentCategory(task.ParentId!.Value);
        var l1Id = Load(task.ParentId.Value).ParentId!.Value;
        // The category and then the project (the task's grandparent) are completed after the task.
        // The top record is still CompleteTask, and the single undo below reactivates all three.
        Queue.CompleteCurrentProject(l1Id);
        Assert.Equal(UndoActionType.CompleteTask, Undo.PeekUndo!.Action);

        Assert.True(Undo.ExecuteUndo());

        var restored = Load(task.Id);
        // The task regains its original Sequence, not just its status.
        Assert.Equal(("Active", seq), (restored.Status, restored.Sequence));
        Assert.Equal("Active", Load(task.ParentId.Value).Status);
        Assert.Equal("Active", Load(l1Id).Status);
    }

    [Fact]
    public void KillTask_UndoRestoresStatus()
    {
        var task = Add("t");
        Queue.KillTask(task.Id);
        Assert.Equal(UndoActionType.KillTask, Undo.PeekUndo!.Action);

        Assert.True(Undo.ExecuteUndo());

        Assert.Contains(Queue.GetActiveQueue(), t => t.Id == task.Id);
    }

    [Fact]
    public void DeferTask_UndoRestoresCountsAndPutsTaskFirst()
    {
        var task = Add("t");
        Add("u");
        Queue.DeferTask(task.Id);
        Queue.DeferTask(task.Id);
        Queue.DeferTask(task.Id);
        // The third defer raises Tier from 0 to 1.
        Assert.Equal((3, 1), (Load(task.Id).DeferCount, Load(task.Id).Tier));

        Assert.True(Undo.ExecuteUndo());

        var t = Load(task.Id);
        // One undo reverts only the last defer, giving DeferCount 3 → 2 and Tier back to 0.
        Assert.Equal((2, 0), (t.DeferCount, t.Tier));
        // The restored task is placed ahead of "u".
        Assert.Equal(task.Id, Queue.GetActiveQueue().First().Id);
    }

    [Fact]
    public void ClearChecklist_UndoRestoresItemsWithIdsStateAndOrder()
    {
        var task = Add("t");
        var a = Queue.AddChecklistItem(task.Id, "a");
        var b = Queue.AddChecklistItem(task.Id, "b");
        Queue.ToggleChecklistItem(b.Id);
        // Stores b checked and in first place, so the undo must restore ids, check states and
        // order.
        Queue.ReorderChecklist(task.Id, new[] { b.Id, a.Id });
        Queue.ClearChecklist(task.Id);
        Assert.Equal(UndoActionType.ClearChecklist, Undo.PeekUndo!.Action);

        Assert.True(Undo.ExecuteUndo());

        var list = Queue.GetChecklist(task.Id);
        Assert.Equal(new[] { b.Id, a.Id }, list.Select(c => c.Id));
        Assert.Equal(new[] { true, false }, list.Select(c => c.IsChecked));
    }

    [Fact]
    public void ToggleChecklistItem_UndoRestoresCheckState()
    {
        var task = Add("t");
        var a = Queue.AddChecklistItem(task.Id, "a");
        Queue.ToggleChecklistItem(a.Id);
        Assert.Equal(UndoActionType.ToggleChecklistItem, Undo.PeekUndo!.Action);

        Assert.True(Undo.ExecuteUndo());

        Assert.False(Queue.GetChecklist(task.Id).Single().IsChecked);
    }

    [Fact]
    public void FailedUndo_KeepsRecord_AndEmptyStackReturnsFalse()
    {
        var task = Add("t");
        var a = Queue.AddChecklistItem(task.Id, "a");
        Queue.ToggleChecklistItem(a.Id);
        var record = Undo.PeekUndo;
        // With the item deleted, the toggle cannot be reversed. ExecuteUndo returns false and
        // leaves that same record on top instead of popping it.
        Queue.DeleteChecklistItem(a.Id);

        Assert.False(Undo.ExecuteUndo());
        Assert.Same(record, Undo.PeekUndo);

        Undo.Clear();
        // An empty stack gives false rather than an exception.
        Assert.False(Undo.ExecuteUndo());
    }

    [Fact]
    public void BlockedComplete_PushesNoRecord()
    {
        var task = Add("t");
        Queue.AddChecklistItem(task.Id, "a");
        // Empties the stack so that only a record from the blocked CompleteTask could make CanUndo
        // true.
        Undo.Clear();

        Assert.Throws<ChecklistIncompleteException>(() => Queue.CompleteTask(task.Id));

        Assert.False(Undo.CanUndo);
    }

    [Fact]
    public void Stack_KeepsNewestTwenty_AndUndoesLastFirst()
    {
        // Adds 21 tasks, ids[0] through ids[20]. The loop undoes the newest twenty in reverse. The
        // record for ids[0] has been dropped as the oldest, so that task stays active and nothing
        // is left to undo.
        var ids = Enumerable.Range(0, 21).Select(i => Add("t" + i).Id).ToList();

        for (var i = 20; i >= 1; i--)
        {
            Assert.Equal(ids[i], Undo.PeekUndo!.PrimaryId);
            Assert.True(Undo.ExecuteUndo());
        }

        Assert.False(Undo.CanUndo);
        Assert.Equal(new[] { ids[0] }, Queue.GetActiveQueue().Select(t => t.Id));
    }
}
