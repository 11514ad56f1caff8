using TesQ.Core.Data;
using TesQ.Core.Entities;

namespace TesQ.Core.Tests;

public class FocusTests : CoreTestBase
{
    /// <summary>
    /// Projects #A (categories #x, #y), #B (#z) and #C (#w), in that add order.
    /// </summary>
    private void Seed()
    {
        foreach (var t in new[] { "#A #x t1", "#A #y t2", "#B #z t3", "#C #w t4" })
            Queue.AddTask(t);
    }

    private Guid Id(string title) => TestDb.Node(title).Id;

    /// <summary>
    /// Moves the start of the single open session back instead of waiting. Single throws if no
    /// session or more than one session is open.
    /// </summary>
    private void BackdateOpenSession(int seconds) =>
        TestDb.Edit(db => db.FocusLogs.Single(f => f.FocusEnd == null).FocusStart = DateTime.Now.AddSeconds(-seconds));

    [Fact]
    public void Focus_DashboardFlow_SelectsAndCyclesProjectsAndCategories()
    {
        Seed();
        // With no focus set, the first project and its first category are focused.
        Assert.Equal(new[] { "t1" }, Queue.GetL3Queue().Select(t => t.Title));
        Assert.Equal(("#A", "#x"), Queue.GetFocusedTitles());

        Assert.Equal("#y", Queue.AdvanceFocusL2());
        Assert.Equal(new[] { "t2" }, Queue.GetL3Queue().Select(t => t.Title));
        Assert.Equal("#B", Queue.AdvanceFocus());
        Assert.Equal(("#B", "#z"), Queue.GetFocusedTitles());
    }

    [Fact]
    public void EmptyWorkspace_FocusCallsReturnEmpty()
    {
        Assert.Equal(string.Empty, Queue.AdvanceFocus());
        Assert.Equal(string.Empty, Queue.AdvanceFocusL2());
        // "—" is the title shown for an unset focus level.
        Assert.Equal(("—", "—"), Queue.GetFocusedTitles());
        Assert.Empty(Queue.GetL2List());
        Assert.Empty(Queue.GetL3Queue());
        Assert.Null(Queue.GetFocusedL1Id());
    }

    [Fact]
    public void AdvanceFocus_SkipsDoneProjectsAndWraps()
    {
        Seed();
        // Done #B is skipped: from #A the next project is #C, then focus wraps back to #A.
        Queue.CompleteCurrentProject(Id("#B"));
        Queue.SetFocusedL1Id(Id("#A"));
        Assert.Equal("#C", Queue.AdvanceFocus());
        Assert.Equal("#A", Queue.AdvanceFocus());
    }

    [Fact]
    public void AdvanceFocusL2_WrapsWithinFocusedProjectAndSkipsDoneCategories()
    {
        Seed();
        Queue.AddTask("#A #v t5");
        // Categories of #A in add order are #x, #y, #v. Starting at #v, advancing wraps to #x,
        // skips done #y, and returns to #v without changing the project focus.
        Queue.CompleteCurrentCategory(Id("#y"));
        Queue.SetFocusedL1Id(Id("#A"));
        Queue.SetFocusedL2Id(Id("#v"));
        Assert.Equal("#x", Queue.AdvanceFocusL2());
        Assert.Equal("#v", Queue.AdvanceFocusL2());
        Assert.Equal(Id("#A"), Queue.GetFocusedL1Id());
    }

    [Fact]
    public void SetFocusedL1Id_RestoresLastActiveCategory_AdvanceFocusResetsToFirst()
    {
        Seed();
        Queue.AddTask("#A #v t5");
        Queue.SetFocusedL1Id(Id("#A"));
        Queue.SetFocusedL2Id(Id("#y"));
        Queue.SetFocusedL1Id(Id("#B"));
        // Each project remembers its last focused category, so returning to #A restores #y.
        Queue.SetFocusedL1Id(Id("#A"));
        Assert.Equal(Id("#y"), Queue.GetFocusedL2Id());

        Queue.SetFocusedL1Id(Id("#B"));
        // If the remembered category is done, focus falls back to the first active category, #x.
        Queue.CompleteCurrentCategory(Id("#y"));
        Queue.SetFocusedL1Id(Id("#A"));
        Assert.Equal(Id("#x"), Queue.GetFocusedL2Id());

        Queue.SetFocusedL2Id(Id("#v"));
        // Three advances cycle #A to #B to #C and back to #A, and each advance resets the category
        // to the first one, so #x replaces #v.
        Queue.AdvanceFocus();
        Queue.AdvanceFocus();
        Queue.AdvanceFocus();
        Assert.Equal(("#A", "#x"), Queue.GetFocusedTitles());
    }

    [Fact]
    public void EnsureFocus_ReplacesDoneProjectAndCategoryOfAnotherProject()
    {
        Seed();
        Queue.SetFocusedL1Id(Id("#B"));
        // EnsureFocus replaces the done focused project with the first active project and its
        // first category.
        Queue.CompleteCurrentProject(Id("#B"));

        Queue.EnsureFocus();
        Assert.Equal(("#A", "#x"), Queue.GetFocusedTitles());
        // #w belongs to #C, not the focused #A, so EnsureFocusL2 replaces it with #x.
        Queue.SetFocusedL2Id(Id("#w"));
        Queue.EnsureFocusL2();
        Assert.Equal(("#A", "#x"), Queue.GetFocusedTitles());
    }

    [Fact]
    public void ProjectWithoutActiveCategory_DoesNotKeepCategoryOfPreviousProject()
    {
        Seed();
        Queue.SetFocusedL1Id(Id("#B"));
        Queue.CompleteTask(Id("t3"));
        Queue.CompleteCurrentCategory(Id("#z"));
        Queue.SetFocusedL1Id(Id("#A"));

        // #B has no active category left, so focus must show "—" rather than carry over #x from
        // #A.
        Queue.SetFocusedL1Id(Id("#B"));

        Assert.Empty(Queue.GetL3Queue());
        Assert.Equal(("#B", "—"), Queue.GetFocusedTitles());
    }

    [Fact]
    public void ListsAndTitles_ShowActiveInOrder_DoneTitlesSeparately()
    {
        Seed();
        Queue.CompleteCurrentProject(Id("#B"));
        Queue.CompleteCurrentCategory(Id("#y"));
        Queue.SetFocusedL1Id(Id("#A"));

        Assert.Equal(new[] { "#A", "#C" }, Queue.GetL1Titles());
        Assert.Equal(new[] { "#A", "#C" }, Queue.GetL1List().Select(t => t.Title));
        Assert.Equal(new[] { "#x" }, Queue.GetL2Titles("#A"));
        Assert.Equal(new[] { "#x" }, Queue.GetL2List().Select(t => t.Title));
        // GetL2Titles still lists #z although its project #B is done. An unknown project name
        // gives an empty list.
        Assert.Equal(new[] { "#z" }, Queue.GetL2Titles("#B"));
        Assert.Empty(Queue.GetL2Titles("#none"));
        Assert.Equal(new[] { "#B" }, Queue.GetDoneL1Titles());
        Assert.Equal(new[] { "#y" }, Queue.GetDoneL2Titles("#A"));
        Assert.Empty(Queue.GetDoneL2Titles("#none"));
    }

    [Fact]
    public void FocusSession_EndSubtractsIdleAndShowsInLogWithContext()
    {
        Queue.AddTask("#P #C work");
        Queue.StartFocusSession(Id("work"));
        // 600 s elapsed minus 60 s idle gives 540 s. The range up to 542 allows for time passing
        // between backdating and ending.
        BackdateOpenSession(600);
        Queue.EndCurrentFocusSession("L2Changed", 60);

        var item = Assert.Single(Queue.GetFocusLogsWithContext(DateTime.Today, DateTime.Today.AddDays(1)));
        Assert.InRange(item.Log.DurationSec!.Value, 540, 542);
        Assert.Equal(("work", "#P", "#C", "L2Changed", false), (item.TaskTitle, item.L1Title, item.L2Title, item.DisplayEndReason, item.IsRunning));
        Assert.Equal(item.Log.DurationSec, item.DisplayDurationSec);
    }

    /// <summary>
    /// Rows, with a null expectation meaning the log row was removed: L1Changed keeps 300 - 250 =
    /// 50 s and is dropped. Deferred with the same 50 s is kept. Done with idle larger than elapsed
    /// is kept with 0.
    /// </summary>
    [Theory]
    [InlineData("L1Changed", 300, 250, null)]
    [InlineData("Deferred", 300, 250, 50)]
    [InlineData("Done", 30, 100, 0)]
    public void EndSession_ShortSessionDroppedUnlessUserEnded(string reason, int elapsed, int idle, int? kept)
    {
        Queue.AddTask("#P work");
        Queue.StartFocusSession(Id("work"));
        BackdateOpenSession(elapsed);
        Queue.EndCurrentFocusSession(reason, idle);

        using var db = new AppDbContext();
        Assert.Equal(kept, db.FocusLogs.SingleOrDefault()?.DurationSec);
    }

    /// <summary>
    /// Starting a session while another is still open closes the old one. At 600 s it is kept with
    /// reason AppClosed, at 60 s it is removed. The new session is the only open one.
    /// </summary>
    [Theory]
    [InlineData(600, true)]
    [InlineData(60, false)]
    public void StartSession_ClosesLongStaleSessionAsAppClosed_DropsShortOne(int staleSec, bool kept)
    {
        Queue.AddTask("#P a");
        Queue.AddTask("#P b");
        Queue.StartFocusSession(Id("a"));
        BackdateOpenSession(staleSec);
        Queue.StartFocusSession(Id("b"));

        using var db = new AppDbContext();
        Assert.Equal(Id("b"), db.FocusLogs.Single(f => f.FocusEnd == null).TaskId);
        var stale = db.FocusLogs.SingleOrDefault(f => f.FocusEnd != null);
        Assert.Equal(kept, stale != null);
        if (kept) Assert.Equal("AppClosed", stale!.EndReason);
    }

    [Fact]
    public void FocusLogs_RangeFilter_OpenSessionOnlyWhenAsked_UnknownTaskPlaceholder()
    {
        Queue.AddTask("#P a");
        var a = Id("a");
        // Two hours before today's midnight, which falls on the previous day.
        var yesterday = DateTime.Today.AddHours(-2);
        TestDb.Edit(db =>
        {
            db.FocusLogs.Add(new TaskFocusLog { TaskId = a, FocusStart = yesterday, FocusEnd = yesterday.AddMinutes(10), DurationSec = 600, EndReason = "Done" });
            db.FocusLogs.Add(new TaskFocusLog { TaskId = Guid.NewGuid(), FocusStart = DateTime.Today, FocusEnd = DateTime.Today.AddMinutes(10), DurationSec = 600, EndReason = "Done" });
            db.FocusLogs.Add(new TaskFocusLog { TaskId = a, FocusStart = yesterday.AddHours(1) });
        });
        var (from, to) = (DateTime.Today, DateTime.Today.AddDays(1));

        var closed = Assert.Single(Queue.GetFocusLogsWithContext(from, to));
        // A log whose task id matches no task gets this placeholder title and the #Inbox /
        // #General context.
        Assert.Equal(("(삭제된 작업)", "#Inbox", "#General"), (closed.TaskTitle, closed.L1Title, closed.L2Title));

        // The open session started the previous day, yet it is listed in today's range when asked
        // for, with reason "Running" and no duration.
        var withOpen = Queue.GetFocusLogsWithContext(from, to, includeOpenSession: true);
        var running = Assert.Single(withOpen, i => i.IsRunning);
        Assert.Equal(("a", "Running", (int?)null), (running.TaskTitle, running.DisplayEndReason, running.DisplayDurationSec));
        Assert.Equal(2, withOpen.Count);
        // The same open session is not listed for tomorrow's range.
        Assert.Empty(Queue.GetFocusLogsWithContext(from.AddDays(1), to.AddDays(1), includeOpenSession: true));
    }
}
