using TesQ.Core.Entities;

namespace TesQ.Core.Tests;

public class DetailTests : CoreTestBase
{
    [Fact]
    public void MemoAndAttachments_AreStoredAndListedByTypeThenOrder()
    {
        var task = Add("t");
        // UpsertMemo replaces the memo, so only one Memo row, holding "second", is expected.
        Queue.UpsertMemo(task.Id, "first");
        Queue.UpsertMemo(task.Id, "second");
        Queue.AddScript(task.Id, "s/run.ps1", "run");
        Queue.AddLink(task.Id, "https://a.example", "A");
        Queue.AddLink(task.Id, "https://b.example");
        Queue.AddImage(task.Id, "img/x.png");
        Queue.AddFile(task.Id, "f/doc.pdf", "doc");

        var list = Queue.GetAttachments(task.Id);
        // Rows are ordered by type name, then SortOrder.
        Assert.Equal(new[] { "File", "Image", "Link", "Link", "Memo", "Script" }, list.Select(d => d.Type));
        Assert.Equal(new[] { "f/doc.pdf", "img/x.png", "https://a.example", "https://b.example", "second", "s/run.ps1" },
            list.Select(d => d.Content));
        // SortOrder counts within one type on one task: the second Link gets 1 and every other
        // type starts at 0.
        Assert.Equal(new[] { 0, 0, 0, 1, 0, 0 }, list.Select(d => d.SortOrder));
        // An omitted label is stored as null.
        Assert.Equal(new[] { "doc", null, "A", null, null, "run" }, list.Select(d => d.Label));
    }

    [Fact]
    public void UpdateAndDelete_TouchOnlyTheGivenDetail()
    {
        var task = Add("t");
        Queue.AddLink(task.Id, "https://a.example", "A");
        Queue.AddLink(task.Id, "https://b.example", "B");
        var ids = Queue.GetAttachments(task.Id).Select(d => d.Id).ToList();

        Queue.UpdateAttachment(ids[0], "https://c.example", "C");
        Queue.UpdateAttachmentLabel(ids[1], "B2");
        // An unknown id is ignored without throwing, and both links keep their values.
        Queue.UpdateAttachment(Guid.NewGuid(), "x", "x");
        var list = Queue.GetAttachments(task.Id);
        Assert.Equal(new[] { "https://c.example", "https://b.example" }, list.Select(d => d.Content));
        Assert.Equal(new[] { "C", "B2" }, list.Select(d => d.Label));

        Queue.DeleteAttachment(ids[0]);
        Queue.DeleteAttachment(Guid.NewGuid());
        Assert.Equal(ids[1], Assert.Single(Queue.GetAttachments(task.Id)).Id);
    }

    [Fact]
    public void MoveAttachment_GoesToEndOfSameTypeOnTarget()
    {
        var src = Add("src");
        var dst = Add("dst");
        Queue.AddFile(src.Id, "a/one.txt");
        Queue.AddFile(dst.Id, "b/two.txt");
        Queue.AddImage(dst.Id, "b/pic.png");
        var moving = Queue.GetAttachments(src.Id).Single();

        // The target already has one File at 0 and one Image. Only the File counts, so the moved
        // file lands at SortOrder 1 with the new path.
        Queue.MoveAttachment(moving.Id, dst.Id, "b/one.txt");

        Assert.Empty(Queue.GetAttachments(src.Id));
        var moved = Queue.GetAttachments(dst.Id).Single(d => d.Id == moving.Id);
        Assert.Equal("b/one.txt", moved.Content);
        Assert.Equal(1, moved.SortOrder);
    }

    [Fact]
    public void TaskIdsWithDetails_IgnoreBlankMemosAndUnaskedTasks()
    {
        var memo = Add("memo");
        var blank = Add("blank");
        var lines = Add("lines");
        var link = Add("link");
        var none = Add("none");
        var unasked = Add("unasked");
        Queue.UpsertMemo(memo.Id, "note");
        // Memos of only spaces or only a line break count as no detail. The result is limited to
        // the ids passed in, so "unasked" is left out despite its link.
        Queue.UpsertMemo(blank.Id, "   ");
        Queue.UpsertMemo(lines.Id, "\r\n");
        Queue.AddLink(link.Id, "https://a.example");
        Queue.AddLink(unasked.Id, "https://b.example");

        var ids = Queue.GetTaskIdsWithDetails(new[] { memo.Id, blank.Id, lines.Id, link.Id, none.Id });

        Assert.Equal(new[] { memo.Id, link.Id }.ToHashSet(), ids);
    }
}
