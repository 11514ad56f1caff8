/*
 * Exercises the template service reached through ServiceLocator: saving checklist texts as a
 * template, listing by category and name, keeping names unique within a category, renaming, and
 * deleting templates and single items. Every result is read back through the same service.
 * Assertions such as Assert.Single assume no templates exist when each test starts.
 */
using TesQ.Core.Exceptions;
using TesQ.Core.Services;

namespace TesQ.Core.Tests;

public class TemplateTests : CoreTestBase
{
    /// <summary>
    /// Static and expression-bodied, so ServiceLocator.Template is read again on every access.
    /// </summary>
    private static ITemplateService Templates => ServiceLocator.Template;

    [Fact]
    public void SaveChecklistAsTemplate_IsListedWithItemsInOrder()
    {
        Queue.AddTask("#P #C t");
        var task = Queue.GetActiveQueue().Single();
        Queue.AddChecklistItem(task.Id, "pack");
        Queue.AddChecklistItem(task.Id, "go");
        // The texts come from the stored checklist, so the template receives them in checklist
        // order.
        var texts = Queue.GetChecklist(task.Id).Select(c => c.Text).ToList();

        var saved = Templates.SaveAsTemplate("trip", texts);

        // SaveAsTemplate files the new template under the "Checklist" category, where it is the
        // only entry.
        Assert.Equal(saved, Assert.Single(Templates.GetTemplates("Checklist")));
        var items = Templates.GetTemplateItems(saved.Id);
        Assert.Equal(new[] { "pack", "go" }, items.Select(i => i.Content));
        // SortOrder is the zero-based position in the list passed in.
        Assert.Equal(new[] { 0, 1 }, items.Select(i => i.SortOrder));
        Assert.All(items, i => Assert.Equal("Check", i.ItemType));
    }

    [Fact]
    public void GetTemplates_FiltersByCategoryAndSortsByName()
    {
        Templates.CreateTemplate("b");
        Templates.CreateTemplate("a");
        Templates.CreateTemplate("m", "Misc");

        // Templates created without a category stay out of the "Misc" listing. Results come back
        // sorted by name even though "b" was created before "a".
        Assert.Equal(new[] { "a", "b" }, Templates.GetTemplates().Select(t => t.Name));
        Assert.Equal(new[] { "m" }, Templates.GetTemplates("Misc").Select(t => t.Name));
    }

    [Fact]
    public void DuplicateNameInCategory_Throws_AndSaveAddsNoItems()
    {
        var first = Templates.SaveAsTemplate("dup", new[] { "x" });
        // The same name in another category is allowed.
        Templates.CreateTemplate("dup", "Misc");

        Assert.Throws<DataPersistenceException>(() => Templates.CreateTemplate("dup"));
        Assert.Throws<DataPersistenceException>(() => Templates.SaveAsTemplate("dup", new[] { "y" }));

        // The failed SaveAsTemplate created no second template and added no "y" item to the first
        // one.
        Assert.Equal(first.Id, Assert.Single(Templates.GetTemplates()).Id);
        Assert.Equal(new[] { "x" }, Templates.GetTemplateItems(first.Id).Select(i => i.Content));
    }

    [Fact]
    public void Rename_ChangesName_ButNotOntoAnExistingOne()
    {
        var a = Templates.CreateTemplate("a");
        Templates.CreateTemplate("b");

        Templates.UpdateTemplateName(a.Id, "c");
        Assert.Equal(new[] { "b", "c" }, Templates.GetTemplates().Select(t => t.Name));

        Assert.Throws<DataPersistenceException>(() => Templates.UpdateTemplateName(a.Id, "b"));
        // The rejected rename changes nothing.
        Assert.Equal(new[] { "b", "c" }, Templates.GetTemplates().Select(t => t.Name));
    }

    [Fact]
    public void DeleteTemplate_RemovesItsItems()
    {
        var keep = Templates.SaveAsTemplate("keep", new[] { "k" });
        var gone = Templates.SaveAsTemplate("gone", new[] { "x", "y" });

        Templates.DeleteTemplate(gone.Id);

        Assert.Equal(new[] { keep.Id }, Templates.GetTemplates().Select(t => t.Id));
        // Deleting a template also removes its items, while the other template's items remain.
        Assert.Empty(Templates.GetTemplateItems(gone.Id));
        Assert.Single(Templates.GetTemplateItems(keep.Id));
    }

    [Fact]
    public void DeleteItem_LeavesGap_NextItemGoesAfterMax()
    {
        var t = Templates.SaveAsTemplate("t", new[] { "a", "b", "c" });
        // Removes "b", which has SortOrder 1.
        Templates.DeleteTemplateItem(Templates.GetTemplateItems(t.Id)[1].Id);

        Templates.AddTemplateItem(t.Id, "d", "Pass");

        var items = Templates.GetTemplateItems(t.Id);
        // Existing orders are not renumbered, leaving a gap at 1. The new item takes max + 1 = 3
        // rather than the count, 2.
        Assert.Equal(new[] { ("a", 0), ("c", 2), ("d", 3) }, items.Select(i => (i.Content!, i.SortOrder)));
        Assert.Equal("Pass", items[^1].ItemType);
    }
}
