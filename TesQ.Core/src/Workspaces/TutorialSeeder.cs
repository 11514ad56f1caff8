/*
 * Fills a new workspace database with a tutorial: one project at depth 0, two categories at depth
 * 1 and six depth-2 tasks with memos and one checklist. Seed points the global AppDbContext path
 * at the workspace file and builds the schema before opening a context. It then adds everything
 * and saves once. The helpers only stage entities, so nothing reaches the file until SaveChanges.
 * Afterwards a QueueManager focuses the new project and its first category.
 */
using System;
using System.IO;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Services;

namespace TesQ.Core.Workspaces;

/// <summary>최초 실행 시 튜토리얼 작업이 든 체험용 워크스페이스 DB를 채운다.</summary>
public static class TutorialSeeder
{
    /// <summary>
    /// This is the sequence gap between siblings. Orders 1, 2 and 3 become 50000, 100000 and
    /// 150000.
    /// </summary>
    private const long SeqStep = 50000L;

    public static void Seed(WorkspaceInfo ws)
    {
        // Repoints the shared global database path to this workspace before any context is opened
        // below.
        AppDbContext.CurrentDbPath = ws.ConnectionKey;
        AppDbContext.CurrentDbDirectory = Path.GetDirectoryName(ws.ConnectionKey);
        Directory.CreateDirectory(AppDbContext.CurrentDbDirectory);
        AppDbContext.InitializeSchema(ws.ConnectionKey);

        using var db = new AppDbContext();

        var project = new TaskNode { Title = "#시작하기", Depth = 0, Sequence = SeqStep };
        db.Tasks.Add(project);

        // Uses project.Id right after Add, before SaveChanges, so this relies on TaskNode holding
        // its Id from construction.
        var basicCategory = new TaskNode { Title = "#기본", Depth = 1, ParentId = project.Id, Sequence = SeqStep };
        var exploreCategory = new TaskNode { Title = "#탐색", Depth = 1, ParentId = project.Id, Sequence = SeqStep * 2 };
        db.Tasks.Add(basicCategory);
        db.Tasks.Add(exploreCategory);

        var welcome = AddL3(db, basicCategory.Id, "환영합니다! 오른쪽 메모를 확인해보세요 →", 1);
        AddMemo(db, welcome.Id, "이 영역에 각 작업의 힌트가 표시됩니다.\n\"/done\" 은 현재 작업을 완료 처리합니다. 완료된 작업은 대시보드에서 사라집니다.\n→ 아래 입력창에 \"/done\" 을 입력해보세요!");

        var deferTask = AddL3(db, basicCategory.Id, "/next 로 이 작업을 미뤄보세요", 2);
        AddMemo(db, deferTask.Id, "\"/next\" 는 작업을 미루고 현재 카테고리의 맨 뒤로 보냅니다. 미룬 작업은 반드시 다시 나타납니다.\n→ \"/next\" 를 입력하세요. 다시 돌아오면 \"/done\" 으로 완료하세요.");

        var addTask = AddL3(db, basicCategory.Id, "직접 작업을 추가해보세요", 3);
        AddMemo(db, addTask.Id, "입력창에 아무 텍스트나 입력 후 Enter. 예: 점심 메뉴 고르기\n→ 추가한 뒤 \"/done\" 으로 이 작업을 완료하세요.");

        var detailTask = AddL3(db, exploreCategory.Id, "/detail 을 입력해서 상세 화면을 열어보세요", 1);
        AddMemo(db, detailTask.Id, "메모, 체크리스트, 링크를 추가할 수 있습니다.\n체크리스트가 남아있으면 완료 처리가 차단됩니다. (설정에서 해제 가능)\n→ \"/detail\" 입력 후, 체크리스트를 모두 체크하고 \"/done\" 으로 완료하세요.");
        AddChecklist(db, detailTask.Id, "이 항목을 체크해보세요", 0);
        AddChecklist(db, detailTask.Id, "체크리스트 항목 추가도 해보세요", 1);

        // Starts at tier 2 with six deferrals. This matches the memo's rule of one tier drop per
        // three defers: 6 / 3 = 2.
        var agedTask = AddL3(db, exploreCategory.Id, "이 작업은 오래 미뤄진 상태입니다", 2, tier: 2, deferCount: 6);
        AddMemo(db, agedTask.Id, "3회 미룰 때마다 Tier 강등. 파랑(활성) → 주황(보통) → 회색(정체)\n→ \"/done\" 으로 완료하세요.");

        var finishTask = AddL3(db, exploreCategory.Id, "튜토리얼 완료! 이제 나만의 작업을 추가해보세요", 3);
        AddMemo(db, finishTask.Id, "\"보고서 작성 #업무 #기획\" 처럼 입력하면 새 프로젝트가 생성됩니다.\n첫 번째 #태그 = 프로젝트, 두 번째 #태그 = 카테고리\n태그 없이 입력하면 현재 보고 있는 곳에 추가됩니다.\n→ \"/done\" 으로 튜토리얼을 마무리하세요.");

        // One save commits the tree, memos and checklist items together.
        db.SaveChanges();

        // Focus is set only after the save, on the project and its first category.
        var queue = new QueueManager();
        queue.SetFocusedL1Id(project.Id);
        queue.SetFocusedL2Id(basicCategory.Id);
    }

    private static TaskNode AddL3(AppDbContext db, Guid parentId, string title, int order, int tier = 0, int deferCount = 0)
    {
        var task = new TaskNode
        {
            ParentId = parentId,
            Title = title,
            Depth = 2,
            Sequence = SeqStep * order,
            Tier = tier,
            DeferCount = deferCount
        };
        db.Tasks.Add(task);
        return task;
    }

    private static void AddMemo(AppDbContext db, Guid taskId, string content)
    {
        db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "Memo", Content = content, SortOrder = 0 });
    }

    private static void AddChecklist(AppDbContext db, Guid taskId, string text, int sortOrder)
    {
        db.ChecklistItems.Add(new ChecklistItem { TaskId = taskId, Text = text, IsChecked = false, SortOrder = sortOrder });
    }
}
