using TesQ.Core.Data;
using TesQ.Core.Engines;
using TesQ.Core.Exceptions;
using TesQ.Core.Services;
using TesQ.Core.Settings;

namespace TesQ.Core.Tests;

public class QueueTests : CoreTestBase
{
    [Fact]
    public void QuickInput_AddsTaskUnderTaggedProjectAndCategory()
    {
        const string raw = "#Work #Docs write spec !1";
        // Plain text with tags parses as the ADD command.
        Assert.Equal("ADD", TaskInputEngine.Parse(raw).Command);
        Queue.AddTask(raw);

        var item = Assert.Single(Queue.GetAllActiveQueueWithContext());
        Assert.Equal(("#Work", "#Docs", "write spec", 1), (item.L1Title, item.L2Title, item.Task.Title, item.Task.Tier));
        // Each add pushes an AddTask entry onto the undo stack.
        Assert.Equal(UndoActionType.AddTask, ServiceLocator.Undo!.PeekUndo!.Action);
    }

    [Fact]
    public void Parse_ReadsTokensAnywhereAndLastCommandWins()
    {
        // Tokens count anywhere. Of /done and /stats the last wins, @NOW matches regardless of
        // case, the unreadable !x is dropped, !2 sets tier 2, and tags are removed from the
        // content.
        var p = TaskInputEngine.Parse("  fix /done bug #a !x @NOW #b !2 today /stats ");
        Assert.Equal(("STATS", 2, InsertMode.Front, "fix bug today"), (p.Command, p.TargetTier, p.InsertMode, p.Content));
        Assert.Equal(new[] { "#a", "#b" }, p.Tags);

        // Markers inside a word ("3/4", "C#", "me@nowhere") are plain text, not tokens.
        var plain = TaskInputEngine.Parse("pay 3/4 of C# course to me@nowhere.kr");
        Assert.Equal(("ADD", InsertMode.End, "pay 3/4 of C# course to me@nowhere.kr"), (plain.Command, plain.InsertMode, plain.Content));
        Assert.Empty(plain.Tags);

        // Blank input is an ADD with no tier, End mode and empty content.
        var blank = TaskInputEngine.Parse("   ");
        Assert.Equal(("ADD", null, InsertMode.End, ""), (blank.Command, blank.TargetTier, blank.InsertMode, blank.Content));
    }

    [Fact]
    public void AddTask_WithoutTag_UsesFocusedCategoryElseInbox()
    {
        // Before any focus is set, an untagged task goes to #Inbox / #General, and a project-only
        // tag gives category #General under that project.
        Queue.AddTask("plain");
        Queue.AddTask("#Work one");
        Queue.AddTask("#Work #B two");
        Queue.SetFocusedL1Id(TestDb.Node("#Work").Id);
        Queue.SetFocusedL2Id(TestDb.Node("#B").Id);
        Queue.AddTask("three");

        var all = Queue.GetAllActiveQueueWithContext().ToDictionary(c => c.Task.Title, c => (c.L1Title, c.L2Title));
        Assert.Equal(("#Inbox", "#General"), all["plain"]);
        Assert.Equal(("#Work", "#General"), all["one"]);
        Assert.Equal(("#Work", "#B"), all["three"]);
    }

    [Fact]
    public void AddTask_WithoutTag_StaysInFocusedProjectThatHasNoActiveCategory()
    {
        Queue.AddTask("#A #x a1");
        Queue.AddTask("#B #z b1");
        Queue.SetFocusedL1Id(TestDb.Node("#B").Id);
        Queue.CompleteTask(TestDb.Node("b1").Id);
        Queue.CompleteCurrentCategory(TestDb.Node("#z").Id);
        Queue.SetFocusedL1Id(TestDb.Node("#A").Id);
        Queue.SetFocusedL1Id(TestDb.Node("#B").Id);

        // Focused #B has no active category, yet the untagged task must stay in #B.
        Queue.AddTask("new");

        Assert.Equal("#B", Queue.GetAllActiveQueueWithContext().Single(c => c.Task.Title == "new").L1Title);
    }

    [Fact]
    public void AddTask_ReactivatesDoneFocusedCategoryAndTaggedProject()
    {
        Queue.AddTask("#P #C a");
        var cat = TestDb.Node("#C");
        Queue.SetFocusedL1Id(cat.ParentId!.Value);
        Queue.CompleteCurrentCategory(cat.Id);
        Queue.CompleteCurrentProject(cat.ParentId!.Value);

        // Adding into a done focused category makes both the category and its project Active
        // again.
        Queue.AddTask("b");
        Assert.Equal(("Active", "Active"), (TestDb.Node("#C").Status, TestDb.Node("#P").Status));

        Queue.CompleteCurrentProject(cat.ParentId!.Value);
        // Tagging a done project reactivates the existing node instead of creating a second #P.
        Queue.AddTask("#P #C c");
        using var db = new AppDbContext();
        Assert.Equal("Active", Assert.Single(db.Tasks.Where(t => t.Title == "#P").ToList()).Status);
    }

    [Fact]
    public void AddTask_NextGoesAfterHeadAndNowGoesFirst()
    {
        // Appends step by 50000: a 50000, b 100000, c 150000. x @next takes the midpoint after the
        // head (75000), and y @now halves the head (25000).
        foreach (var t in new[] { "a", "b", "c", "x @next", "y @now" })
            Queue.AddTask("#W " + t);

        var l3 = Queue.GetL3Queue();
        Assert.Equal(new[] { "y", "a", "x", "b", "c" }, l3.Select(t => t.Title));
        Assert.Equal(new[] { 25000L, 50000, 75000, 100000, 150000 }, l3.Select(t => t.Sequence));
    }

    [Theory]
    [InlineData("@now", false, 50000L)]
    [InlineData("@next", false, 50000L)]
    [InlineData("@next", true, 100000L)]
    public void AddTask_PlacementInEmptyOrSingleTaskCategory(string mode, bool seedOne, long expected)
    {
        if (seedOne) Queue.AddTask("#W head");
        Queue.AddTask("#W new " + mode);
        Assert.Equal(expected, TestDb.Node("new").Sequence);
    }

    [Fact]
    public void Lifecycle_CompleteAndKillMoveTasksToHistory()
    {
        Queue.AddTask("#W a");
        Queue.AddTask("#W b");
        var (a, b) = (TestDb.Node("a").Id, TestDb.Node("b").Id);
        Queue.CompleteTask(a);
        Queue.KillTask(b);

        Assert.Empty(Queue.GetAllActiveQueueWithContext());
        // History is newest first, so Killed b precedes Done a, and the undo stack top is
        // KillTask.
        Assert.Equal(new[] { ("b", "Killed"), ("a", "Done") }, Queue.GetHistoryQueue().Select(h => (h.Task.Title, h.Task.Status)));
        Assert.Equal(UndoActionType.KillTask, ServiceLocator.Undo!.PeekUndo!.Action);
    }

    [Fact]
    public void CompleteTask_BlockedByUncheckedChecklist_UntilSettingIsOff()
    {
        Queue.AddTask("#W a");
        var id = TestDb.Node("a").Id;
        Queue.AddChecklistItem(id, "one");
        Queue.ToggleChecklistItem(Queue.AddChecklistItem(id, "two").Id);
        Queue.AddChecklistItem(id, "three");

        var ex = Assert.Throws<ChecklistIncompleteException>(() => Queue.CompleteTask(id));
        Assert.Equal(2, ex.UncheckedCount);
        Assert.Equal("Active", TestDb.Node("a").Status);
        // Two of three items are unchecked. The failed completion pushes no undo entry, so the top
        // is still the toggle.
        Assert.Equal(UndoActionType.ToggleChecklistItem, ServiceLocator.Undo!.PeekUndo!.Action);

        SettingsService.Save(new AppSettings { BlockDoneIfChecklist = false });
        Queue.CompleteTask(id);
        Assert.Equal("Done", TestDb.Node("a").Status);
    }

    [Fact]
    public void CompleteCategoryAndProject_MarkOnlyTheirOwnNodeAndIgnoreOtherDepths()
    {
        Queue.AddTask("#P #C a");
        var (p, c, a) = (TestDb.Node("#P").Id, TestDb.Node("#C").Id, TestDb.Node("a").Id);
        // Ids of the wrong depth are ignored: completing a task as a category, or a category as a
        // project, changes nothing.
        Queue.CompleteCurrentCategory(a);
        Queue.CompleteCurrentProject(c);
        Assert.Equal(new[] { "Active", "Active", "Active" }, new[] { "#P", "#C", "a" }.Select(t => TestDb.Node(t).Status));

        // Completing a category and its project does not cascade down to task a.
        Queue.CompleteCurrentCategory(c);
        Queue.CompleteCurrentProject(p);
        Assert.Equal(new[] { "Done", "Done", "Active" }, new[] { "#P", "#C", "a" }.Select(t => TestDb.Node(t).Status));
    }

    [Fact]
    public void DeferTask_MovesToEndAndRaisesTierEveryThirdDeferUpToTwo()
    {
        foreach (var t in new[] { "a", "b", "c" }) Queue.AddTask("#W " + t);
        var id = TestDb.Node("a").Id;

        // Defer moves the task after the last one (c at 150000), adding 50000.
        Queue.DeferTask(id);
        Assert.Equal(new[] { "b", "c", "a" }, Queue.GetL3Queue().Select(t => t.Title));
        Assert.Equal(200000L, TestDb.Node("a").Sequence);

        var tiers = new List<int>();
        for (var i = 2; i <= 9; i++) { Queue.DeferTask(id); tiers.Add(TestDb.Node("a").Tier); }
        // For defers 2 to 9, the tier rises by one on every third defer (3rd and 6th) and stops at
        // 2.
        Assert.Equal(new[] { 0, 1, 1, 1, 2, 2, 2, 2 }, tiers);
        Assert.Equal(9, TestDb.Node("a").DeferCount);
    }

    [Theory]
    [InlineData(true, "Active")]
    [InlineData(false, "Done")]
    public void RestoreTask_OnlyDoneTasks_ToEnd_ParentsOnlyThroughDoneCategory(bool completeCategory, string projectAfter)
    {
        foreach (var t in new[] { "a", "b", "c" }) Queue.AddTask("#P #C " + t);
        var (a, b) = (TestDb.Node("a").Id, TestDb.Node("b").Id);
        Queue.CompleteTask(a);
        Queue.KillTask(b);
        if (completeCategory) Queue.CompleteCurrentCategory(TestDb.Node("#C").Id);
        Queue.CompleteCurrentProject(TestDb.Node("#P").Id);

        // The killed task is not restored. The done task returns Active at the end, 200000 after
        // c's 150000.
        Queue.RestoreTask(b);
        Queue.RestoreTask(a);

        Assert.Equal("Killed", TestDb.Node("b").Status);
        Assert.Equal(("Active", 200000L), (TestDb.Node("a").Status, TestDb.Node("a").Sequence));
        // The category is reactivated. The project becomes Active only when the category had been
        // done too, otherwise it stays Done.
        Assert.Equal(("Active", projectAfter), (TestDb.Node("#C").Status, TestDb.Node("#P").Status));
    }

    [Fact]
    public void SetTierAndEditTitle_IgnoreOutOfRangeTierAndTrimTitle()
    {
        Queue.AddTask("#W a");
        var id = TestDb.Node("a").Id;
        Queue.SetTaskTier(id, 2);
        // Tiers outside 0 to 2 are ignored, so 2 remains, and the title is trimmed.
        Queue.SetTaskTier(id, 3);
        Queue.SetTaskTier(id, -1);
        Queue.UpdateTaskTitle(id, "  renamed  ");

        using var db = new AppDbContext();
        Assert.Equal((2, "renamed"), (db.Tasks.Find(id)!.Tier, db.Tasks.Find(id)!.Title));
    }

    [Fact]
    public void ActiveView_FollowsFocusedProject_AllActiveViewDoesNot()
    {
        Queue.AddTask("#A #x a1");
        Queue.AddTask("#B #y b1");
        Queue.AddTask("#B #z b2");
        Queue.CompleteTask(TestDb.Node("b2").Id);

        Assert.Equal(new[] { "a1" }, Queue.GetActiveQueueWithContext().Select(c => c.Task.Title));
        Assert.Equal(TestDb.Node("#A").Id, Queue.GetFocusedL1Id());

        Queue.SetFocusedL1Id(TestDb.Node("#B").Id);
        var b = Assert.Single(Queue.GetActiveQueueWithContext());
        Assert.Equal(("b1", "#B", "#y", TestDb.Node("#B").Id, TestDb.Node("#y").Id), (b.Task.Title, b.L1Title, b.L2Title, b.L1Id, b.L2Id));
        // By default the first project #A is focused and the active view follows it. The
        // all-active view spans projects, so it is sorted before comparing.
        Assert.Equal(new[] { "a1", "b1" }, Queue.GetAllActiveQueueWithContext().Select(c => c.Task.Title).Order());
    }

    /// <summary>
    /// A null filter returns both Done and Killed, newest first. Active d never appears.
    /// </summary>
    [Theory]
    [InlineData(null, new[] { "c", "b", "a" })]
    [InlineData("Done", new[] { "c", "a" })]
    [InlineData("Killed", new[] { "b" })]
    public void GetHistoryQueue_NullMeansDoneAndKilled_FilterMatchesExactly(string? filter, string[] expected)
    {
        foreach (var t in new[] { "a", "b", "c", "d" }) Queue.AddTask("#W " + t);
        Queue.CompleteTask(TestDb.Node("a").Id);
        Queue.KillTask(TestDb.Node("b").Id);
        Queue.CompleteTask(TestDb.Node("c").Id);

        Assert.Equal(expected, Queue.GetHistoryQueue(filter).Select(h => h.Task.Title));
    }
}

/// <summary>
/// Each helper opens its own context, so reads see only saved state.
/// </summary>
internal static class TestDb
{
    /// <summary>
    /// Throws unless exactly one row of any depth or status has the title.
    /// </summary>
    public static TesQ.Core.Entities.TaskNode Node(string title)
    {
        using var db = new AppDbContext();
        return db.Tasks.Single(t => t.Title == title);
    }

    public static void Edit(Action<AppDbContext> change)
    {
        using var db = new AppDbContext();
        change(db);
        db.SaveChanges();
    }
}
