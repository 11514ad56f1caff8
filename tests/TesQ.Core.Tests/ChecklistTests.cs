using TesQ.Core.Entities;
using TesQ.Core.Exceptions;
using TesQ.Core.Services;
using TesQ.Core.Settings;

namespace TesQ.Core.Tests;

public class ChecklistTests : CoreTestBase
{
    [Fact]
    public void AddToggleEditDelete_ChangesTheTaskChecklist()
    {
        var task = Add("t");
        // Surrounding spaces are trimmed on add, so the text read back below is "a".
        var a = Queue.AddChecklistItem(task.Id, "  a  ");
        var b = Queue.AddChecklistItem(task.Id, "b");
        Queue.ToggleChecklistItem(a.Id);
        Queue.UpdateChecklistItemText(b.Id, " b2 ");

        var list = Queue.GetChecklist(task.Id);
        Assert.Equal(new[] { "a", "b2" }, list.Select(c => c.Text));
        // SortOrder follows add order from 0, and editing or toggling an item leaves it unchanged.
        Assert.Equal(new[] { 0, 1 }, list.Select(c => c.SortOrder));
        Assert.Equal(new[] { true, false }, list.Select(c => c.IsChecked));

        Queue.DeleteChecklistItem(a.Id);
        Assert.Equal(new[] { "b2" }, Queue.GetChecklist(task.Id).Select(c => c.Text));
    }

    [Fact]
    public void UnknownItemIds_AreIgnored()
    {
        var task = Add("t");
        Queue.AddChecklistItem(task.Id, "a");
        // The undo stack is emptied here so the CanUndo check below shows that the three calls
        // with unknown ids pushed no undo entry.
        ServiceLocator.Undo!.Clear();

        Queue.ToggleChecklistItem(Guid.NewGuid());
        Queue.UpdateChecklistItemText(Guid.NewGuid(), "x");
        Queue.DeleteChecklistItem(Guid.NewGuid());

        var item = Assert.Single(Queue.GetChecklist(task.Id));
        Assert.Equal("a", item.Text);
        Assert.False(item.IsChecked);
        Assert.False(ServiceLocator.Undo.CanUndo);
    }

    [Fact]
    public void Reorder_FollowsGivenIds_AndSkipsOtherTasksItems()
    {
        var task = Add("t");
        var other = Add("o");
        var a = Queue.AddChecklistItem(task.Id, "a");
        var b = Queue.AddChecklistItem(task.Id, "b");
        var c = Queue.AddChecklistItem(task.Id, "c");
        var foreign = Queue.AddChecklistItem(other.Id, "x");

        // The foreign id belongs to another task and is skipped, so c, a and b take SortOrder 0 to
        // 2 and the other task's item keeps 0.
        Queue.ReorderChecklist(task.Id, new[] { c.Id, foreign.Id, a.Id, b.Id });

        Assert.Equal(new[] { "c", "a", "b" }, Queue.GetChecklist(task.Id).Select(i => i.Text));
        Assert.Equal(0, Queue.GetChecklist(other.Id).Single().SortOrder);
    }

    [Fact]
    public void Clear_RemovesOnlyThatTask_AndEmptyClearPushesNoUndo()
    {
        var task = Add("t");
        var other = Add("o");
        Queue.AddChecklistItem(task.Id, "a");
        Queue.AddChecklistItem(other.Id, "x");

        Queue.ClearChecklist(task.Id);
        Assert.Empty(Queue.GetChecklist(task.Id));
        Assert.Single(Queue.GetChecklist(other.Id));

        // The second clear runs on an already empty checklist and must leave the emptied undo
        // stack with nothing to undo.
        ServiceLocator.Undo!.Clear();
        Queue.ClearChecklist(task.Id);
        Assert.False(ServiceLocator.Undo.CanUndo);
    }

    [Fact]
    public void ApplyTemplate_AppendsUncheckedItemsAfterExisting()
    {
        var task = Add("t");
        var first = Queue.AddChecklistItem(task.Id, "own");
        // The own item stays checked, and the template items are appended unchecked after it at
        // SortOrder 1 and 2.
        Queue.ToggleChecklistItem(first.Id);
        var tpl = ServiceLocator.Template.SaveAsTemplate("routine", new[] { "x", "y" });

        Queue.ApplyChecklistTemplate(task.Id, tpl.Id);

        var list = Queue.GetChecklist(task.Id);
        Assert.Equal(new[] { "own", "x", "y" }, list.Select(c => c.Text));
        Assert.Equal(new[] { 0, 1, 2 }, list.Select(c => c.SortOrder));
        Assert.Equal(new[] { true, false, false }, list.Select(c => c.IsChecked));
    }

    [Fact]
    public void ApplyUnknownTemplate_AddsNothing()
    {
        var task = Add("t");
        Queue.ApplyChecklistTemplate(task.Id, Guid.NewGuid());
        Assert.Empty(Queue.GetChecklist(task.Id));
    }

    [Fact]
    public void CompleteTask_BlockedByUncheckedItems_UnlessSettingOff()
    {
        var task = Add("t");
        var a = Queue.AddChecklistItem(task.Id, "a");
        Queue.AddChecklistItem(task.Id, "b");
        Queue.ToggleChecklistItem(a.Id);

        // One of the two items is checked, so one is unchecked, and the failed completion must
        // leave the task in the active queue.
        var ex = Assert.Throws<ChecklistIncompleteException>(() => Queue.CompleteTask(task.Id));
        Assert.Equal(1, ex.UncheckedCount);
        Assert.Contains(Queue.GetActiveQueue(), t => t.Id == task.Id);

        // The same QueueManager completes the task after the setting is saved, so the setting is
        // read when completing and not kept from construction.
        SettingsService.Save(new AppSettings { BlockDoneIfChecklist = false });
        Queue.CompleteTask(task.Id);
        Assert.DoesNotContain(Queue.GetActiveQueue(), t => t.Id == task.Id);
    }
}
