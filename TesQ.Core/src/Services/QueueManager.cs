/*
 * Manages a three-level task tree held in one Tasks table, together with each node's attachments,
 * alarms, checklists and focus-time logs. Depth 0 is a project, depth 1 a category and depth 2 a
 * queue item. Every public operation opens its own short-lived context from the factory, does its
 * work and disposes the context. Most operations run inside ExecuteDbOperation, so failures
 * surface as DataPersistenceException. The focused project and category are stored as AppCodes
 * rows. Many reads first call EnsureFocus or EnsureFocusL2, so the focus points at active rows
 * before results are filtered by it. Queue order comes from a long Sequence spaced 50000 apart;
 * inserts split these gaps and NormalizeSequences respaces them. Tree changes usually raise
 * QueueStateChanged and checklist changes raise ChecklistChanged, both synchronously after the
 * save.
 */
using Microsoft.EntityFrameworkCore;
using TesQ.Core.Constants;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Engines;
using TesQ.Core.Exceptions;

namespace TesQ.Core.Services;

/// <summary>
/// Holds no cached rows between calls, only the context factory and event subscribers, so every
/// read reflects the database at that moment.
/// </summary>
public class QueueManager : IQueueService
{
    /// <summary>
    /// Must return a new context on each call, because every method disposes what it gets. Nested
    /// calls such as GetFocusedL1Id open a second context while the caller's context is still open.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    /// <summary>
    /// AppCodes division under which all focus rows live: CURRENT_L1, CURRENT_L2, and one
    /// L2_FOR_{l1Id} row per project that remembers its last chosen category.
    /// </summary>
    private const string DivFocus = "FOCUS";
    private const string KeyCurrentL1 = "CURRENT_L1";
    private const string KeyCurrentL2 = "CURRENT_L2";
    /// <summary>
    /// Focus sessions shorter than this many seconds are discarded as noise unless they end with
    /// Done or Deferred; 120 is two minutes.
    /// </summary>
    private const int NoisySessionThresholdSec = 120;

    /// <summary>
    /// Raised after saved changes to tasks, tiers or focus. Handlers run synchronously inside the
    /// calling operation, so an exception thrown by a handler is wrapped like a database failure.
    /// </summary>
    public event EventHandler? QueueStateChanged;

    private void NotifyStateChanged()
    {
        QueueStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the settings on every call, so changing BlockDoneIfChecklist takes effect at once. It
    /// counts unchecked items attached directly to the given id; for a category or project that is
    /// the node's own list, not its children's. Example: with 2 of 5 items unchecked it throws
    /// ChecklistIncompleteException(2), and the caller saves nothing.
    /// </summary>
    private void ValidateChecklistBlock(AppDbContext db, Guid taskId)
    {
        if (!Settings.SettingsService.Load().BlockDoneIfChecklist) return;

        var incomplete = db.ChecklistItems.Count(c => c.TaskId == taskId && !c.IsChecked);
        if (incomplete > 0)
            throw new ChecklistIncompleteException(incomplete);
    }

    /// <summary>
    /// Raised with the task id after checklist items are added, toggled, edited, deleted, cleared
    /// or filled from a template; reordering does not raise it.
    /// </summary>
    public event EventHandler<Guid>? ChecklistChanged;

    private void NotifyChecklistChanged(Guid taskId)
    {
        ChecklistChanged?.Invoke(this, taskId);
    }

    /// <summary>
    /// The parameterless path builds a plain AppDbContext for each operation; the second
    /// constructor accepts any factory.
    /// </summary>
    public QueueManager()
        : this(static () => new AppDbContext())
    {
    }

    public QueueManager(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Parses the raw text, picks or creates the parent project and category, computes a Sequence
    /// from the insert mode, and saves the new depth-2 row. Parents are settled first because the
    /// sequence calculation reads the chosen category's active children.
    /// </summary>
    public void AddTask(string rawInput)
    {
        ExecuteDbOperation(() =>
        {
            var cmd = TaskInputEngine.Parse(rawInput);
            var title = cmd.Content;

            using var db = _dbFactory();

            TaskNode l1Node, l2Node;
            // With tags, the first tag names the project and the second the category, or
            // DefaultL2Tag when only one tag is given. Nodes are matched by parent and title, then
            // reactivated or created. Example: tags [A, B] file the task under A > B.
            if (cmd.Tags.Count >= 1)
            {
                l1Node = GetOrCreateNode(db, null, cmd.Tags[0], 0);
                l2Node = GetOrCreateNode(db, l1Node.Id, cmd.Tags.ElementAtOrDefault(1) ?? TaskDefaults.DefaultL2Tag, 1);
            }
            else
            {
                // Without tags the current focus is used; a focus id whose row no longer exists
                // falls back to the default project or category. The category is taken from
                // CURRENT_L2 as stored, independently of which project was chosen.
                var focusedL1 = GetFocusedL1Id();
                var focusedL2 = GetFocusedL2Id();
                l1Node = focusedL1 is Guid f1 ? db.Tasks.Find(f1) ?? GetOrCreateNode(db, null, TaskDefaults.DefaultL1Tag, 0)
                                              : GetOrCreateNode(db, null, TaskDefaults.DefaultL1Tag, 0);
                l2Node = focusedL2 is Guid f2 ? db.Tasks.Find(f2) ?? GetOrCreateNode(db, l1Node.Id, TaskDefaults.DefaultL2Tag, 1)
                                              : GetOrCreateNode(db, l1Node.Id, TaskDefaults.DefaultL2Tag, 1);
                // Parents reached through focus may be Done or Killed, so they are reactivated;
                // otherwise the new task would not appear in the active queries.
                if (l1Node.Status != "Active") { l1Node.Status = "Active"; l1Node.UpdatedAt = DateTime.Now; }
                if (l2Node.Status != "Active") { l2Node.Status = "Active"; l2Node.UpdatedAt = DateTime.Now; }
                db.SaveChanges();
            }

            // Next puts the task right behind the category's current first item, Front puts it
            // before that item, and any other mode appends it at the end.
            var sequence = cmd.InsertMode switch
            {
                InsertMode.Next => CalcNextSequence(db, l2Node.Id),
                InsertMode.Front => CalcFrontSequence(db, l2Node.Id),
                _ => CalcEndSequence(db, l2Node.Id)
            };

            // Depth 2 marks a queue item; a missing target tier becomes 0.
            var newTask = new TaskNode
            {
                ParentId = l2Node.Id,
                Title    = title,
                Depth    = 2,
                Sequence = sequence,
                Tier     = cmd.TargetTier ?? 0
            };
            db.Tasks.Add(newTask);
            db.SaveChanges();

            // The undo record is pushed after the save, so it carries the stored Id. Any failure
            // while recording undo is swallowed, so a saved task is not reported as an error.
            try { ServiceLocator.Undo?.Push(UndoRecordExtensions.ForAddTask(newTask.Id, newTask.Title)); } catch { }
            NotifyStateChanged();
        }, "작업을 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// A null filter returns both Done and Killed items; any other value must match Status exactly.
    /// Results are ordered newest UpdatedAt first.
    /// </summary>
    public List<TaskNodeWithContext> GetHistoryQueue(string? statusFilter = null)
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var tasks = db.Tasks
                .Where(t => t.Depth == 2 && (statusFilter == null ? t.Status == "Done" || t.Status == "Killed" : t.Status == statusFilter))
                .OrderByDescending(t => t.UpdatedAt)
                .ToList();

            if (!tasks.Any()) return new List<TaskNodeWithContext>();

            // Parents are loaded in two batched queries, categories and then their projects,
            // instead of one query per item. Items with missing parents are kept, with null ids
            // and the default titles.
            var l2Ids = tasks.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l2Map = db.Tasks.Where(t => l2Ids.Contains(t.Id)).ToDictionary(t => t.Id);
            var l1Ids = l2Map.Values.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l1Map = db.Tasks.Where(t => l1Ids.Contains(t.Id)).ToDictionary(t => t.Id);

            return tasks.Select(t =>
            {
                var l2 = t.ParentId != null && l2Map.TryGetValue(t.ParentId.Value, out var l2Node) ? l2Node : null;
                var l1 = l2?.ParentId != null && l1Map.TryGetValue(l2.ParentId.Value, out var l1Node) ? l1Node : null;
                return new TaskNodeWithContext
                {
                    Task    = t,
                    L1Id    = l1?.Id,
                    L2Id    = l2?.Id,
                    L2Title = l2?.Title ?? TaskDefaults.DefaultL2Tag,
                    L1Title = l1?.Title ?? TaskDefaults.DefaultL1Tag
                };
            }).ToList();
        }, "이력을 불러오는 중 오류가 발생했습니다.");
    }

    // ---------------------------------------------------------------
    // 전체 리스트 탭용 — 포커스 무관하게 모든 활성 작업 반환
    // ---------------------------------------------------------------
    public List<TaskNodeWithContext> GetAllActiveQueueWithContext()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            // No project filter is passed, so items from every category are merged into a single
            // Sequence ordering.
            return BuildActiveWithContext(db, null);
        }, "활성 작업 목록을 불러오는 중 오류가 발생했습니다.");
    }

    public List<TaskNodeWithContext> GetActiveQueueWithContext()
    {
        return ExecuteDbOperation(() =>
        {
            // EnsureFocus runs first so that, whenever any active project exists, the filter uses
            // one; a null id leaves the list unfiltered.
            EnsureFocus();
            var focusedL1Id = GetFocusedL1Id();
            using var db = _dbFactory();
            return BuildActiveWithContext(db, focusedL1Id);
        }, "활성 작업 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Wrapped in ExecuteDbOperation even though its callers already are. A failure here is wrapped
    /// with this message, and the outer wrapper passes that DataPersistenceException through
    /// unchanged.
    /// </summary>
    private List<TaskNodeWithContext> BuildActiveWithContext(AppDbContext db, Guid? filterL1Id)
    {
        return ExecuteDbOperation(() =>
        {
            var query = db.Tasks.Where(t => t.Status == "Active" && t.Depth == 2);

            // Project filter: collect the ids of that project's categories, whatever their status,
            // then keep only items whose parent is one of them.
            if (filterL1Id.HasValue)
            {
                var focusedL2s = db.Tasks
                    .Where(t => t.Depth == 1 && t.ParentId == filterL1Id.Value)
                    .Select(t => t.Id).ToList();
                query = query.Where(t => t.ParentId.HasValue && focusedL2s.Contains(t.ParentId.Value));
            }

            var l3List = query.OrderBy(t => t.Sequence).ToList();
            if (!l3List.Any()) return new List<TaskNodeWithContext>();

            // 일괄 로드 (N+1 방지)
            var l2Ids = l3List.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l2Map = db.Tasks.Where(t => l2Ids.Contains(t.Id)).ToDictionary(t => t.Id);

            var l1Ids = l2Map.Values.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l1Map = db.Tasks.Where(t => l1Ids.Contains(t.Id)).ToDictionary(t => t.Id);

            return l3List
                .Select(t =>
                {
                    var l2 = t.ParentId != null && l2Map.TryGetValue(t.ParentId.Value, out var l2Node) ? l2Node : null;
                    var l1 = l2?.ParentId != null && l1Map.TryGetValue(l2.ParentId.Value, out var l1Node) ? l1Node : null;
                    if (l1 == null || l2 == null) return null; // 고아 레코드 제외
                    return new TaskNodeWithContext
                    {
                        Task    = t,
                        L1Id    = l1.Id,
                        L2Id    = l2.Id,
                        L2Title = l2?.Title ?? TaskDefaults.DefaultL2Tag,
                        L1Title = l1?.Title ?? TaskDefaults.DefaultL1Tag
                    };
                })
                .Where(x => x != null)
                .Cast<TaskNodeWithContext>()
                .ToList();
        }, "활성 작업 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Applies the same filtering as GetActiveQueueWithContext but returns bare rows in Sequence
    /// order, without parent titles.
    /// </summary>
    public List<TaskNode> GetActiveQueue()
    {
        return ExecuteDbOperation(() =>
        {
            EnsureFocus();
            var focusedL1Id = GetFocusedL1Id();

            using var db = _dbFactory();

            var query = db.Tasks.Where(t => t.Status == "Active" && t.Depth == 2);

            if (focusedL1Id.HasValue)
            {
                var focusedL2s = db.Tasks
                    .Where(t => t.Depth == 1 && t.ParentId == focusedL1Id.Value)
                    .Select(t => t.Id).ToList();

                query = query.Where(t => t.ParentId.HasValue && focusedL2s.Contains(t.ParentId.Value));
            }

            return query.OrderBy(t => t.Sequence).ToList();
        }, "활성 작업 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns the lowest-Sequence active item of the focused category, or null when there are no
    /// active items. EnsureFocusL2 already calls EnsureFocus. When CURRENT_L2 is absent the
    /// category filter is skipped, and the lowest item across all categories is returned.
    /// </summary>
    public TaskNode? GetTopTask()
    {
        return ExecuteDbOperation(() =>
        {
            EnsureFocus();
            EnsureFocusL2();
            var focusedL2Id = GetFocusedL2Id();

            using var db = _dbFactory();

            var query = db.Tasks.Where(t => t.Status == "Active" && t.Depth == 2);

            if (focusedL2Id.HasValue)
                query = query.Where(t => t.ParentId == focusedL2Id.Value);

            return query.OrderBy(t => t.Sequence).FirstOrDefault();
        }, "현재 작업을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Unknown ids are ignored silently; the title is stored trimmed.
    /// </summary>
    public void UpdateTaskTitle(Guid taskId, string newTitle)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var task = db.Tasks.Find(taskId);
            if (task == null) return;
            task.Title = newTitle.Trim();
            task.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }, "작업 제목을 수정하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Uses its own try/catch rather than ExecuteDbOperation, so ChecklistIncompleteException
    /// reaches the caller as itself. Other failures become DataPersistenceException carrying the
    /// completion message.
    /// </summary>
    public void CompleteTask(Guid taskId)
    {
        try
        {
            using var db = _dbFactory();
            var task = db.Tasks.Find(taskId);
            if (task == null) return;
            // The checklist check runs before the undo record and the status change, so a blocked
            // completion leaves nothing saved and nothing to undo.
            ValidateChecklistBlock(db, taskId);
            // Captures the previous status, Sequence and UpdatedAt so an undo can return the task
            // to where it was.
            try { ServiceLocator.Undo?.Push(UndoRecordExtensions.ForCompleteTask(task.Id, task.Title, task.Status, task.Sequence, task.UpdatedAt)); } catch { }
            task.Status = "Done";
            task.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }
        catch (ChecklistIncompleteException) { throw; }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex) { throw new DataPersistenceException("작업을 완료 처리하는 중 오류가 발생했습니다.", ex); }
    }

    /// <summary>
    /// Marks the item Killed without deleting the row, so it still appears in GetHistoryQueue; the
    /// undo record keeps the prior status, Sequence and UpdatedAt.
    /// </summary>
    public void KillTask(Guid taskId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var task = db.Tasks.Find(taskId);
            if (task == null) return;
            try { ServiceLocator.Undo?.Push(UndoRecordExtensions.ForKillTask(task.Id, task.Title, task.Status, task.Sequence, task.UpdatedAt)); } catch { }
            task.Status = "Killed";
            task.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }, "작업을 삭제하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Only Done depth-2 items are restored; Killed items and other depths are ignored without an
    /// error.
    /// </summary>
    public void RestoreTask(Guid taskId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var task = db.Tasks.Find(taskId);
            if (task == null || task.Depth != 2 || task.Status != "Done") return;
            RestoreInternal(db, task);
            NotifyStateChanged();
        }, "작업을 복원하는 중 오류가 발생했습니다.");
    }

    /// <summary>DB 컨텍스트를 열린 상태로 재사용하는 복원 내부 로직.</summary>
    private static void RestoreInternal(AppDbContext db, TaskNode task)
    {
        task.Status    = "Active";
        task.UpdatedAt = DateTime.Now;
        // The maximum is read from the database, where the task still has its old status, so only
        // its active siblings count and the task lands after them. Example: siblings at 50000 and
        // 100000 put it at 150000; with no siblings it gets 50000.
        var maxSeq     = db.Tasks
            .Where(t => t.Depth == 2 && t.Status == "Active" && t.ParentId == task.ParentId)
            .Max(t => (long?)t.Sequence) ?? 0L;
        task.Sequence  = maxSeq + 50000L;
        db.SaveChanges();

        // L2·L1이 Done이면 함께 Active로 복원
        if (task.ParentId == null) return;
        // The parent category is reactivated only if it is not Active. When the category is
        // already Active, the project is not examined, even if that project is Done.
        var l2 = db.Tasks.Find(task.ParentId.Value);
        if (l2 == null || l2.Status == "Active") return;
        l2.Status    = "Active";
        l2.UpdatedAt = DateTime.Now;

        // A category without a parent still needs its own status change saved before returning.
        if (l2.ParentId == null) { db.SaveChanges(); return; }
        var l1 = db.Tasks.Find(l2.ParentId.Value);
        if (l1 != null && l1.Status != "Active")
        {
            l1.Status    = "Active";
            l1.UpdatedAt = DateTime.Now;
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Expects a depth-1 id; other depths and unknown ids return silently. Only the category row
    /// changes: its items keep their status, and no undo record is written.
    /// </summary>
    public void CompleteCurrentCategory(Guid l2Id)
    {
        try
        {
            using var db = _dbFactory();
            var l2 = db.Tasks.Find(l2Id);
            if (l2 == null || l2.Depth != 1) return;
            ValidateChecklistBlock(db, l2Id);
            l2.Status    = "Done";
            l2.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }
        catch (ChecklistIncompleteException) { throw; }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex) { throw new DataPersistenceException("카테고리를 완료 처리하는 중 오류가 발생했습니다.", ex); }
    }

    /// <summary>
    /// Works like CompleteCurrentCategory but for a depth-0 project; the categories and items below
    /// keep their status.
    /// </summary>
    public void CompleteCurrentProject(Guid l1Id)
    {
        try
        {
            using var db = _dbFactory();
            var l1 = db.Tasks.Find(l1Id);
            if (l1 == null || l1.Depth != 0) return;
            ValidateChecklistBlock(db, l1Id);
            l1.Status    = "Done";
            l1.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }
        catch (ChecklistIncompleteException) { throw; }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex) { throw new DataPersistenceException("프로젝트를 완료 처리하는 중 오류가 발생했습니다.", ex); }
    }

    /// <summary>
    /// Tiers outside 0 to 2 are ignored silently before any database work.
    /// </summary>
    public void SetTaskTier(Guid taskId, int tier)
    {
        ExecuteDbOperation(() =>
        {
            if (tier < 0 || tier > 2) return;
            using var db = _dbFactory();
            var task = db.Tasks.Find(taskId);
            if (task == null) return;
            task.Tier = tier;
            task.UpdatedAt = DateTime.Now;
            db.SaveChanges();
            NotifyStateChanged();
        }, "작업 Tier를 변경하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Records the prior DeferCount, Tier and Sequence for undo, then counts the deferral, may
    /// raise the tier, and moves the item to the end of its category.
    /// </summary>
    public void DeferTask(Guid taskId)
    {
        ExecuteDbOperation(() =>
        {
            TaskNode? task;
            using (var db = _dbFactory())
            {
                task = db.Tasks.Find(taskId);
                if (task == null) return;
                try { ServiceLocator.Undo?.Push(UndoRecordExtensions.ForDeferTask(task.Id, task.Title, task.DeferCount, task.Tier, task.Sequence)); } catch { }
                // Example: DeferCount going from 2 to 3 lifts Tier 0 to 1; going from 5 to 6 lifts
                // Tier 1 to 2; at 9 the tier is already 2 and stays there.
                task.DeferCount++;

                // Tier Aging: 3회 미룰 때마다 Tier 자동 상향 (단기(0) → 중기(1) → 장기(2))
                if (task.DeferCount % 3 == 0 && task.Tier < 2)
                    task.Tier++;

                // Defer는 해당 L2 안에서 순서만 내림 (L2를 넘어가지 않음)
                var maxSeq = db.Tasks
                    .Where(t => t.Depth == 2 && t.Status == "Active" && t.ParentId == task.ParentId)
                    .Max(t => (long?)t.Sequence) ?? 0L;
                // The maximum includes the task's own current Sequence, so even the last item
                // moves further back. Example: siblings at 50000 and 100000, with the task at
                // 50000, put it at 150000.
                task.Sequence  = maxSeq + 50000L;
                task.UpdatedAt = DateTime.Now;
                db.SaveChanges();
                NotifyStateChanged();
            }
        }, "작업을 미루는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns only the titles of active projects, in Sequence order.
    /// </summary>
    public List<string> GetL1Titles()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.Tasks
                .Where(t => t.Depth == 0 && t.Status == "Active")
                .OrderBy(t => t.Sequence)
                .Select(t => t.Title)
                .ToList();
        }, "프로젝트 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Resolves the project by title across all statuses. If several projects share the title, the
    /// query has no ordering, so which one is used is not fixed. An unknown title returns an empty
    /// list.
    /// </summary>
    public List<string> GetL2Titles(string l1Title)
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var l1 = db.Tasks.FirstOrDefault(t => t.Depth == 0 && t.Title == l1Title);
            if (l1 == null) return new List<string>();
            return db.Tasks
                .Where(t => t.Depth == 1 && t.ParentId == l1.Id && t.Status == "Active")
                .OrderBy(t => t.Sequence)
                .Select(t => t.Title)
                .ToList();
        }, "카테고리 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Lists Done projects only; Killed ones are excluded.
    /// </summary>
    public List<string> GetDoneL1Titles()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.Tasks
                .Where(t => t.Depth == 0 && t.Status == "Done")
                .OrderBy(t => t.Sequence)
                .Select(t => t.Title)
                .ToList();
        }, "완료된 프로젝트 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Uses the same project lookup as GetL2Titles but lists Done categories.
    /// </summary>
    public List<string> GetDoneL2Titles(string l1Title)
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var l1 = db.Tasks.FirstOrDefault(t => t.Depth == 0 && t.Title == l1Title);
            if (l1 == null) return new List<string>();
            return db.Tasks
                .Where(t => t.Depth == 1 && t.ParentId == l1.Id && t.Status == "Done")
                .OrderBy(t => t.Sequence)
                .Select(t => t.Title)
                .ToList();
        }, "완료된 카테고리 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// A missing focus id or missing row yields the dash placeholder for that title alone, so one
    /// title can resolve while the other does not.
    /// </summary>
    public (string l1Title, string l2Title) GetFocusedTitles() => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var l1 = GetFocusedL1Id();
        var l2 = GetFocusedL2Id();
        var l1Title = l1.HasValue ? db.Tasks.Find(l1.Value)?.Title ?? "—" : "—";
        var l2Title = l2.HasValue ? db.Tasks.Find(l2.Value)?.Title ?? "—" : "—";
        return (l1Title, l2Title);
    }, "포커스 정보를 불러오는 중 오류가 발생했습니다.");

    /// <summary>
    /// A missing row, a null value or a value that does not parse as a Guid all give null.
    /// </summary>
    public Guid? GetFocusedL1Id()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var code = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == KeyCurrentL1);
            return code?.CodeVal1 != null && Guid.TryParse(code.CodeVal1, out var id) ? id : (Guid?)null;
        }, "포커스 정보를 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// CURRENT_L1 is saved before the category step because SetFocusedL2Id and EnsureFocusL2 open
    /// new contexts and read the project from the database. Example: switching to a project whose
    /// remembered category is still active restores that category; otherwise EnsureFocusL2 picks
    /// the first active category.
    /// </summary>
    public void SetFocusedL1Id(Guid l1Id)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var code = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == KeyCurrentL1);
            if (code == null)
                db.AppCodes.Add(new AppCode { CodeDiv = DivFocus, CodeKey1 = KeyCurrentL1, CodeVal1 = l1Id.ToString() });
            else
                code.CodeVal1 = l1Id.ToString();
            db.SaveChanges();

            // L1 변경 시 해당 L1에서 마지막으로 사용한 L2 복원, 없으면 첫 번째 L2
            var perL1Key = $"L2_FOR_{l1Id}";
            var savedL2 = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == perL1Key);
            if (savedL2?.CodeVal1 != null && Guid.TryParse(savedL2.CodeVal1, out var savedL2Id))
            {
                // The remembered category must still exist, be active and belong to this project;
                // any other case falls through to EnsureFocusL2.
                var exists = db.Tasks.Any(t => t.Id == savedL2Id && t.Depth == 1 && t.ParentId == l1Id && t.Status == "Active");
                if (exists)
                {
                    // SetFocusedL2Id raises QueueStateChanged itself, so the early return avoids a
                    // second notification.
                    SetFocusedL2Id(savedL2Id);
                    return;
                }
            }
            EnsureFocusL2();
            NotifyStateChanged();
        }, "포커스를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Cycles to the next active project in Sequence order and returns its title, or an empty
    /// string when there is none. If the current focus is not in the list, FindIndex gives -1 and
    /// the first project is chosen. Example: with three projects and focus on index 2, focus wraps
    /// to index 0.
    /// </summary>
    public string AdvanceFocus()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var l1s = db.Tasks
                .Where(t => t.Depth == 0 && t.Status == "Active")
                .OrderBy(t => t.Sequence)
                .ToList();

            if (l1s.Count == 0) return string.Empty;

            var currentId = GetFocusedL1Id();

            var idx = l1s.FindIndex(t => currentId.HasValue && t.Id == currentId.Value);
            var nextIdx = (idx + 1) % l1s.Count;
            var next = l1s[nextIdx];

            // SetFocusedL1Id may restore a remembered category, but the code below then replaces
            // it with the first active category of the new project whenever one exists.
            SetFocusedL1Id(next.Id);

            // L1 변경 시 첫 번째 L2도 초기화
            var firstL2 = db.Tasks
                .Where(t => t.Depth == 1 && t.ParentId == next.Id && t.Status == "Active")
                .OrderBy(t => t.Sequence).FirstOrDefault();
            if (firstL2 != null) SetFocusedL2Id(firstL2.Id);

            return next.Title;
        }, "다음 프로젝트로 이동하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Repairs CURRENT_L1 when it is missing or points to a row that is no longer an active
    /// project, by focusing the first active project in Sequence order. With no active projects,
    /// the stored value is left untouched.
    /// </summary>
    public void EnsureFocus()
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var currentId = GetFocusedL1Id();
            var focused = currentId == null
                ? null
                : db.Tasks.FirstOrDefault(t => t.Id == currentId.Value && t.Depth == 0 && t.Status == "Active");

            if (focused == null)
            {
                var first = db.Tasks.Where(t => t.Depth == 0 && t.Status == "Active").OrderBy(t => t.Sequence).FirstOrDefault();
                if (first != null)
                    SetFocusedL1Id(first.Id);
            }
        }, "포커스를 초기화하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Matches on parent and title only, not depth, and revives a matching node of any status. A
    /// new node takes the slot after its siblings of the same depth, counting every status, and is
    /// saved at once so later queries in the same operation see it.
    /// </summary>
    private TaskNode GetOrCreateNode(AppDbContext db, Guid? parentId, string title, int depth)
    {
        var existing = db.Tasks.FirstOrDefault(t => t.ParentId == parentId && t.Title == title);
        if (existing != null)
        {
            if (existing.Status != "Active")
            {
                existing.Status = "Active";
                existing.UpdatedAt = DateTime.Now;
                db.SaveChanges();
            }
            return existing;
        }
        // Example: siblings at 50000 and 150000 give the new node 200000; with no siblings it gets
        // 50000.
        var maxSeq = db.Tasks.Where(t => t.ParentId == parentId && t.Depth == depth).Max(t => (long?)t.Sequence) ?? 0L;
        var node = new TaskNode { ParentId = parentId, Title = title, Depth = depth, Sequence = maxSeq + 50000L };
        db.Tasks.Add(node);
        db.SaveChanges();
        return node;
    }

    // ---------------------------------------------------------------
    // L2 포커스 관리
    // ---------------------------------------------------------------

    public Guid? GetFocusedL2Id()
    {
        // Applies the same parsing rules as GetFocusedL1Id, for CURRENT_L2.
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var code = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == KeyCurrentL2);
            return code?.CodeVal1 != null && Guid.TryParse(code.CodeVal1, out var id) ? id : (Guid?)null;
        }, "포커스 정보를 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Writes CURRENT_L2 and, when a project is focused, that project's memory row, both in one
    /// SaveChanges. It does not check which project the category belongs to.
    /// </summary>
    public void SetFocusedL2Id(Guid l2Id)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var code = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == KeyCurrentL2);
            if (code == null)
                db.AppCodes.Add(new AppCode { CodeDiv = DivFocus, CodeKey1 = KeyCurrentL2, CodeVal1 = l2Id.ToString() });
            else
                code.CodeVal1 = l2Id.ToString();

            // L1별로도 마지막 선택 L2를 저장 (L1 전환 시 복원용)
            var l1Id = GetFocusedL1Id();
            // GetFocusedL1Id uses its own context and sees only saved focus, so any caller that
            // changes the project must save CURRENT_L1 first.
            if (l1Id.HasValue)
            {
                var perL1Key = $"L2_FOR_{l1Id.Value}";
                var perL1 = db.AppCodes.FirstOrDefault(c => c.CodeDiv == DivFocus && c.CodeKey1 == perL1Key);
                if (perL1 == null)
                    db.AppCodes.Add(new AppCode { CodeDiv = DivFocus, CodeKey1 = perL1Key, CodeVal1 = l2Id.ToString() });
                else
                    perL1.CodeVal1 = l2Id.ToString();
            }

            db.SaveChanges();
            NotifyStateChanged();
        }, "포커스를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Makes CURRENT_L2 one of the focused project's active categories whenever that project has
    /// any. If it has none, the CURRENT_L2 row is removed, so GetFocusedL2Id returns null and
    /// queries drop the category filter. If no project can be focused, nothing changes.
    /// </summary>
    public void EnsureFocusL2()
    {
        ExecuteDbOperation(() =>
        {
            EnsureFocus(); // L1 먼저 확보

            var l1Id = GetFocusedL1Id();
            if (!l1Id.HasValue) return;

            using var db = _dbFactory();

            var currentL2Id = GetFocusedL2Id();
            var valid = currentL2Id == null ? null : db.Tasks.FirstOrDefault(
                t => t.Id == currentL2Id.Value && t.Depth == 1 && t.ParentId == l1Id.Value && t.Status == "Active");

            if (valid == null)
            {
                var first = db.Tasks
                    .Where(t => t.Depth == 1 && t.ParentId == l1Id.Value && t.Status == "Active")
                    .OrderBy(t => t.Sequence).FirstOrDefault();
                if (first != null) SetFocusedL2Id(first.Id);
                else
                {
                    // The per-project memory row is left in place; SetFocusedL1Id validates it
                    // before using it.
                    db.AppCodes.RemoveRange(db.AppCodes.Where(c => c.CodeDiv == DivFocus && c.CodeKey1 == KeyCurrentL2));
                    db.SaveChanges();
                }
            }
        }, "포커스를 초기화하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Applies the same wrap-around rule as AdvanceFocus to the focused project's active
    /// categories. Returns an empty string when there is no project or no category.
    /// </summary>
    public string AdvanceFocusL2()
    {
        return ExecuteDbOperation(() =>
        {
            EnsureFocus();
            var l1Id = GetFocusedL1Id();
            if (!l1Id.HasValue) return string.Empty;

            using var db = _dbFactory();

            var l2s = db.Tasks
                .Where(t => t.Depth == 1 && t.ParentId == l1Id.Value && t.Status == "Active")
                .OrderBy(t => t.Sequence)
                .ToList();

            if (l2s.Count == 0) return string.Empty;

            var currentId = GetFocusedL2Id();
            var idx     = l2s.FindIndex(t => currentId.HasValue && t.Id == currentId.Value);
            var nextIdx = (idx + 1) % l2s.Count;
            var next    = l2s[nextIdx];

            SetFocusedL2Id(next.Id);

            return next.Title;
        }, "다음 카테고리로 이동하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns active projects in Sequence order, independent of focus.
    /// </summary>
    public List<TaskNode> GetL1List()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.Tasks.Where(t => t.Depth == 0 && t.Status == "Active")
                           .OrderBy(t => t.Sequence).ToList();
        }, "프로젝트 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns the focused project's active categories. EnsureFocus runs first so a stale project
    /// id is replaced when possible.
    /// </summary>
    public List<TaskNode> GetL2List()
    {
        return ExecuteDbOperation(() =>
        {
            EnsureFocus();
            var l1Id = GetFocusedL1Id();
            if (!l1Id.HasValue) return new List<TaskNode>();

            using var db = _dbFactory();
            return db.Tasks.Where(t => t.Depth == 1 && t.ParentId == l1Id.Value && t.Status == "Active")
                           .OrderBy(t => t.Sequence).ToList();
        }, "카테고리 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns the focused category's active items; the list is empty when EnsureFocusL2 left no
    /// category focused.
    /// </summary>
    public List<TaskNode> GetL3Queue()
    {
        return ExecuteDbOperation(() =>
        {
            EnsureFocusL2();
            var l2Id = GetFocusedL2Id();
            if (!l2Id.HasValue) return new List<TaskNode>();

            using var db = _dbFactory();
            return db.Tasks
                .Where(t => t.Depth == 2 && t.ParentId == l2Id.Value && t.Status == "Active")
                .OrderBy(t => t.Sequence)
                .ToList();
        }, "작업 큐를 불러오는 중 오류가 발생했습니다.");
    }

    // 시퀀스 정규화 — Active L3 노드를 L2별로 50000 간격 재배정
    public void NormalizeSequences()
    {
        // Only active items under active categories are renumbered. Done or Killed items, items
        // under inactive categories, and depth 0 and 1 rows keep their values. Example: 25000,
        // 37500 and 100000 become 50000, 100000 and 150000, restoring room for further halving
        // inserts.
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            // Active L2마다 그 아래 Active L3 재정규화
            foreach (var l2Id in db.Tasks.Where(t => t.Depth == 1 && t.Status == "Active")
                                               .Select(t => t.Id).ToList())
            {
                var children = db.Tasks
                    .Where(t => t.Depth == 2 && t.ParentId == l2Id && t.Status == "Active")
                    .OrderBy(t => t.Sequence)
                    .ToList();
                for (int i = 0; i < children.Count; i++)
                    children[i].Sequence = (i + 1) * 50000L;
            }

            // A single SaveChanges covers every category, so a failure leaves all sequences as
            // they were.
            db.SaveChanges();
        }, "시퀀스를 정규화하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Lowers Tier by one for active items not updated within agingDays. Because UpdatedAt is
    /// reset, an item drops at most one tier per window. Example: with agingDays 7, a Tier 2 item
    /// last updated 10 days ago becomes Tier 1 and needs another 7 untouched days to reach 0.
    /// </summary>
    public void ApplyTierAging(int agingDays)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var cutoff = DateTime.Now.AddDays(-agingDays);

            var toAge = db.Tasks
                .Where(t => t.Depth == 2
                         && t.Status == "Active"
                         && t.Tier > 0
                         && t.UpdatedAt < cutoff)
                .ToList();

            // When nothing qualifies, the method returns without saving or raising
            // QueueStateChanged.
            if (toAge.Count == 0) return;

            foreach (var t in toAge)
            {
                t.Tier--;
                t.UpdatedAt = DateTime.Now;
            }

            db.SaveChanges();
            NotifyStateChanged();
        }, "Tier aging을 적용하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// The end slot is the largest active Sequence in the category plus 50000; an empty category
    /// gives 50000.
    /// </summary>
    private static long CalcEndSequence(AppDbContext db, Guid l2Id)
    {
        var maxSeq = db.Tasks
            .Where(t => t.Depth == 2 && t.Status == "Active" && t.ParentId == l2Id)
            .Max(t => (long?)t.Sequence) ?? 0L;
        return maxSeq + 50000L;
    }

    /// <summary>
    /// Example: first two items at 50000 and 100000 give 75000; a single item at 50000 gives
    /// 100000; no items give 50000. Math.Max keeps the step at least 1 once the halved gap rounds
    /// down to zero.
    /// </summary>
    private static long CalcNextSequence(AppDbContext db, Guid l2Id)
    {
        // 해당 L2의 맨 앞 작업 바로 뒤에 삽입
        var top2Seqs = db.Tasks
            .Where(t => t.Depth == 2 && t.Status == "Active" && t.ParentId == l2Id)
            .OrderBy(t => t.Sequence)
            .Select(t => t.Sequence)
            .Take(2)
            .ToList();

        return top2Seqs.Count switch
        {
            0 => 50000L,
            1 => top2Seqs[0] + 50000L,
            _ => top2Seqs[0] + Math.Max(1L, (top2Seqs[1] - top2Seqs[0]) / 2)
        };
    }

    /// <summary>
    /// Halves the smallest active Sequence so the new item sorts first. Example: a minimum of 50000
    /// gives 25000, and an empty category uses 100000 to give 50000. Values never go below the
    /// floor of 1.
    /// </summary>
    private static long CalcFrontSequence(AppDbContext db, Guid l2Id)
    {
        var minSeq = db.Tasks
            .Where(t => t.Depth == 2 && t.Status == "Active" && t.ParentId == l2Id)
            .Min(t => (long?)t.Sequence);
        return Math.Max(1L, (minSeq ?? 100000L) / 2L);
    }

    // -------------------------------------------------------------------------
    // 세부사항 CRUD
    // -------------------------------------------------------------------------

    public List<TaskDetail> GetAttachments(Guid taskId)
    {
        // Orders by the Type string first, then by SortOrder within each type.
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.TaskDetails
                .Where(d => d.TaskId == taskId)
                .OrderBy(d => d.Type).ThenBy(d => d.SortOrder)
                .ToList();
        }, "세부사항을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// The ids are materialized first so Contains runs against a plain list. Memos count only when
    /// they hold something besides spaces, tabs and line breaks; every other detail type counts
    /// just by existing. Example: a task whose only detail is a memo of two spaces is not returned.
    /// </summary>
    public HashSet<Guid> GetTaskIdsWithDetails(IEnumerable<Guid> taskIds) =>
        ExecuteDbOperation(() =>
        {
            var ids = taskIds.ToList();
            using var db = _dbFactory();
            // 메모는 내용이 있을 때만 포함 (빈 메모 = 없음과 동일하게 취급)
            return db.TaskDetails
                .Where(d => ids.Contains(d.TaskId) &&
                    (d.Type != "Memo" || (d.Content != null && d.Content.Trim(' ', '\t', '\r', '\n') != "")))
                .Select(d => d.TaskId)
                .Distinct()
                .ToHashSet();
        }, "세부사항 여부를 확인하는 중 오류가 발생했습니다.");

    /// <summary>
    /// Keeps one memo per task: it updates the first Memo row found or adds one with SortOrder 0.
    /// Empty content is stored as given, not deleted.
    /// </summary>
    public void UpsertMemo(Guid taskId, string content)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var existing = db.TaskDetails.FirstOrDefault(d => d.TaskId == taskId && d.Type == "Memo");
            if (existing != null)
            {
                existing.Content = content;
                existing.UpdatedAt = DateTime.Now;
            }
            else
            {
                db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "Memo", Content = content, SortOrder = 0 });
            }
            db.SaveChanges();
        }, "메모를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// SortOrder continues from the largest among this task's links; the first link gets 0, since
    /// -1 + 1 = 0. The URL and optional label are stored as given.
    /// </summary>
    public void AddLink(Guid taskId, string url, string? label = null)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var maxOrder = db.TaskDetails.Where(d => d.TaskId == taskId && d.Type == "Link")
                .Max(d => (int?)d.SortOrder) ?? -1;
            db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "Link", Content = url, Label = label, SortOrder = maxOrder + 1 });
            db.SaveChanges();
        }, "링크를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Numbers Image rows the same way as AddLink; only the relative path is stored, and no file is
    /// touched here.
    /// </summary>
    public void AddImage(Guid taskId, string relativeFilePath, string? label = null)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var maxOrder = db.TaskDetails.Where(d => d.TaskId == taskId && d.Type == "Image")
                .Max(d => (int?)d.SortOrder) ?? -1;
            db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "Image", Content = relativeFilePath, Label = label, SortOrder = maxOrder + 1 });
            db.SaveChanges();
        }, "이미지를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Stores File rows, numbered the same way as AddLink.
    /// </summary>
    public void AddFile(Guid taskId, string relativeFilePath, string? label = null)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var maxOrder = db.TaskDetails.Where(d => d.TaskId == taskId && d.Type == "File")
                .Max(d => (int?)d.SortOrder) ?? -1;
            db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "File", Content = relativeFilePath, Label = label, SortOrder = maxOrder + 1 });
            db.SaveChanges();
        }, "파일을 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Stores Script rows, numbered the same way as AddLink.
    /// </summary>
    public void AddScript(Guid taskId, string relativeFilePath, string? label = null)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var maxOrder = db.TaskDetails.Where(d => d.TaskId == taskId && d.Type == "Script")
                .Max(d => (int?)d.SortOrder) ?? -1;
            db.TaskDetails.Add(new TaskDetail { TaskId = taskId, Type = "Script", Content = relativeFilePath, Label = label, SortOrder = maxOrder + 1 });
            db.SaveChanges();
        }, "스크립트를 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Removes only the database row; an unknown id does nothing, and the SortOrder of remaining
    /// rows is not compacted.
    /// </summary>
    public void DeleteAttachment(Guid detailId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var detail = db.TaskDetails.Find(detailId);
            if (detail != null) { db.TaskDetails.Remove(detail); db.SaveChanges(); }
        }, "항목을 삭제하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Unknown ids are ignored; Content keeps its current value.
    /// </summary>
    public void UpdateAttachmentLabel(Guid detailId, string label)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var d = db.TaskDetails.Find(detailId);
            if (d != null) { d.Label = label; d.UpdatedAt = DateTime.Now; db.SaveChanges(); }
        }, "레이블을 수정하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Replaces Content and Label together; unknown ids are ignored.
    /// </summary>
    public void UpdateAttachment(Guid detailId, string content, string label)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var d = db.TaskDetails.Find(detailId);
            if (d != null) { d.Content = content; d.Label = label; d.UpdatedAt = DateTime.Now; db.SaveChanges(); }
        }, "항목을 수정하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Returns active categories across all projects in Sequence order; Sequence values are
    /// assigned per project, so entries from different projects interleave.
    /// </summary>
    public List<TaskNode> GetAllL2List()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.Tasks.Where(t => t.Depth == 1 && t.Status == "Active")
                           .OrderBy(t => t.Sequence).ToList();
        }, "카테고리 전체 목록을 불러오는 중 오류가 발생했습니다.");
    }

    // 같은 L2에 속하는 다른 L3 목록 (자신 제외)
    public List<TaskNode> GetSiblingL3Tasks(Guid taskId)
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var task = db.Tasks.Find(taskId);
            // An unknown id or an item without a parent gives an empty list; siblings of every
            // status are returned.
            if (task?.ParentId == null) return new List<TaskNode>();
            return db.Tasks
                .Where(t => t.ParentId == task.ParentId && t.Id != taskId && t.Depth == 2)
                .OrderBy(t => t.Sequence)
                .ToList();
        }, "형제 작업 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Reassigns the detail to another task, appends it after that task's rows of the same type,
    /// and stores the new path. SortOrder gaps left on the source task are not closed.
    /// </summary>
    public void MoveAttachment(Guid detailId, Guid targetTaskId, string newRelativePath)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var detail = db.TaskDetails.Find(detailId);
            if (detail == null) return;

            // 대상 작업의 같은 타입 SortOrder 끝에 추가
            var maxOrder = db.TaskDetails
                .Where(d => d.TaskId == targetTaskId && d.Type == detail.Type)
                .Max(d => (int?)d.SortOrder) ?? -1;

            detail.TaskId      = targetTaskId;
            detail.Content     = newRelativePath;
            detail.SortOrder   = maxOrder + 1;
            detail.UpdatedAt   = DateTime.Now;
            db.SaveChanges();
        }, "첨부파일을 이동하는 중 오류가 발생했습니다.");
    }

    // ---------------------------------------------------------------
    // 알람 CRUD
    // ---------------------------------------------------------------

    public TaskAlarm? GetAlarm(Guid taskId)
    {
        // Assumes one alarm per task and returns the first match.
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            return db.TaskAlarms.FirstOrDefault(a => a.TaskId == taskId);
        }, "알람을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Updates the task's alarm in place or adds a new one. Clearing IsTriggered lets a rescheduled
    /// alarm appear in GetPendingAlarms again.
    /// </summary>
    public void SetAlarm(Guid taskId, DateTime alarmTime)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var existing = db.TaskAlarms.FirstOrDefault(a => a.TaskId == taskId);
            if (existing != null)
            {
                existing.AlarmTime   = alarmTime;
                existing.IsTriggered = false;
                existing.UpdatedAt   = DateTime.Now;
            }
            else
            {
                db.TaskAlarms.Add(new TaskAlarm { TaskId = taskId, AlarmTime = alarmTime });
            }
            db.SaveChanges();
        }, "알람을 저장하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// An unknown task id does nothing.
    /// </summary>
    public void DeleteAlarm(Guid taskId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var existing = db.TaskAlarms.FirstOrDefault(a => a.TaskId == taskId);
            if (existing != null) { db.TaskAlarms.Remove(existing); db.SaveChanges(); }
        }, "알람을 삭제하는 중 오류가 발생했습니다.");
    }

    /// <summary>아직 발화되지 않았으며 알람 시각이 지난 항목.</summary>
    public List<(TaskAlarm Alarm, string Title)> GetPendingAlarms()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var now = DateTime.Now;
            // The inner join drops alarms whose task row is gone. AsEnumerable moves tuple
            // creation into memory after the database has filtered, joined and sorted.
            return db.TaskAlarms
                .Where(a => !a.IsTriggered && a.AlarmTime <= now)
                .Join(db.Tasks, a => a.TaskId, t => t.Id, (a, t) => new { Alarm = a, TaskTitle = t.Title })
                .OrderBy(x => x.Alarm.AlarmTime)
                .AsEnumerable()
                .Select(x => (x.Alarm, x.TaskTitle))
                .ToList();
        }, "미발화 알람을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>알람관리 화면용 — 예정된 것 → 완료된 것, 각각 알람 시각순 정렬.</summary>
    public List<(TaskAlarm Alarm, string Title)> GetAllAlarms()
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            // Uses the same join as GetPendingAlarms, so alarms of missing tasks are not listed.
            return db.TaskAlarms
                .Join(db.Tasks, a => a.TaskId, t => t.Id, (a, t) => new { Alarm = a, TaskTitle = t.Title })
                .OrderBy(x => x.Alarm.IsTriggered)    // 미발화(false) 먼저
                .ThenBy(x => x.Alarm.AlarmTime)       // 예정됨: 가까운 시각부터 / 완료됨: 오래된 시각부터
                .AsEnumerable()
                .Select(x => (x.Alarm, x.TaskTitle))
                .ToList();
        }, "알람 목록을 불러오는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// Takes the alarm's own id, not the task id; unknown ids do nothing.
    /// </summary>
    public void MarkAlarmTriggered(Guid alarmId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            var alarm = db.TaskAlarms.Find(alarmId);
            if (alarm != null) { alarm.IsTriggered = true; alarm.UpdatedAt = DateTime.Now; db.SaveChanges(); }
        }, "알람 발화 처리 중 오류가 발생했습니다.");
    }

    // ---------------------------------------------------------------
    // 작업 포커스 로그
    // ---------------------------------------------------------------

    public void StartFocusSession(Guid taskId)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            // 앱 강제 종료 등으로 세션이 끝나지 않고 남은 열린 세션 처리 — 2분 미만이면 잡음으로 간주하고 폐기
            var stale = db.FocusLogs.FirstOrDefault(f => f.FocusEnd == null);
            // Example: an open session started 90 seconds ago is deleted; one started 300 seconds
            // ago is closed with DurationSec 300 and reason AppClosed.
            if (stale != null)
            {
                var now = DateTime.Now;
                var sec = (int)(now - stale.FocusStart).TotalSeconds;
                if (sec >= NoisySessionThresholdSec)
                {
                    stale.FocusEnd    = now;
                    stale.DurationSec = sec;
                    stale.EndReason   = "AppClosed";
                }
                else
                {
                    db.FocusLogs.Remove(stale);
                }
            }

            // The new row sets only TaskId; the stale session and the new row are saved together
            // in one SaveChanges.
            db.FocusLogs.Add(new TaskFocusLog { TaskId = taskId });
            db.SaveChanges();
        }, "포커스 세션을 시작하는 중 오류가 발생했습니다.");
    }

    /// <summary>
    /// 열린 포커스 세션 종료. idleSeconds: 세션 시간에서 차감할 유휴 초.
    /// DurationSec는 차감 후 체류 시간으로 기록된다.
    /// 오탐 방지: 체류 시간이 2분(NoisySessionThresholdSec) 미만이고, 사용자 종료(Done/Deferred)가
    /// 아니면 잡음 로그로 간주해 DB에서 삭제한다. 단, 얼마나 머물렀든 사용자가 직접 Done/Deferred를
    /// 누른 기록은 실제 작업 결과이므로 임계와 무관하게 보존한다.
    /// </summary>
    public void EndCurrentFocusSession(string reason, int idleSeconds = 0)
    {
        ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();
            // Closes the first open row found; if none is open, nothing happens.
            var open = db.FocusLogs.FirstOrDefault(f => f.FocusEnd == null);
            if (open == null) return;

            var now             = DateTime.Now;
            // Idle time is subtracted and the result is clamped at zero. Example: 600 seconds
            // elapsed with 500 idle gives 100. With reason Done the row is kept with 100; with any
            // other reason, 100 is below 120 and the row is deleted.
            var duration        = Math.Max(0, (int)(now - open.FocusStart).TotalSeconds - idleSeconds);
            var isUserCompleted = reason is "Done" or "Deferred";

            if (!isUserCompleted && duration < NoisySessionThresholdSec)
            {
                db.FocusLogs.Remove(open);
                db.SaveChanges();
                return;
            }

            open.FocusEnd    = now;
            open.DurationSec = duration;
            open.EndReason   = reason;
            db.SaveChanges();
        }, "포커스 세션을 종료하는 중 오류가 발생했습니다.");
    }

    public List<FocusLogItem> GetFocusLogsWithContext(DateTime from, DateTime to, bool includeOpenSession = false)
    {
        return ExecuteDbOperation(() =>
        {
            using var db = _dbFactory();

            var now  = DateTime.Now;
            // Closed sessions qualify by a start time inside [from, to). When requested, open
            // sessions qualify if they started before to and the current time has reached from.
            var logs = db.FocusLogs
                .Where(f => (f.FocusEnd != null && f.FocusStart >= from && f.FocusStart < to)
                         || (includeOpenSession && f.FocusEnd == null && f.FocusStart < to && now >= from))
                .OrderByDescending(f => f.FocusStart)
                .ToList();

            if (logs.Count == 0) return new List<FocusLogItem>();

            // N+1 → 일괄 로드
            var taskIds = logs.Select(f => f.TaskId).Distinct().ToList();
            // Three batched lookups resolve the item, category and project. A missing item shows
            // the deleted-task placeholder, and missing parents show the default titles.
            var l3Map   = db.Tasks.Where(t => taskIds.Contains(t.Id)).ToDictionary(t => t.Id);

            var l2Ids = l3Map.Values.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l2Map = db.Tasks.Where(t => l2Ids.Contains(t.Id)).ToDictionary(t => t.Id);

            var l1Ids = l2Map.Values.Select(t => t.ParentId).Distinct().Where(id => id.HasValue).ToList();
            var l1Map = db.Tasks.Where(t => l1Ids.Contains(t.Id)).ToDictionary(t => t.Id);

            return logs.Select(f =>
            {
                var l3 = l3Map.TryGetValue(f.TaskId, out var l3Node) ? l3Node : null;
                var l2 = l3?.ParentId != null && l2Map.TryGetValue(l3.ParentId.Value, out var l2Node) ? l2Node : null;
                var l1 = l2?.ParentId != null && l1Map.TryGetValue(l2.ParentId.Value, out var l1Node) ? l1Node : null;
                // For a running session, DisplayDurationSec is whatever DurationSec the open row
                // holds, and DisplayEndReason is Running.
                return new FocusLogItem
                {
                    Log        = f,
                    TaskTitle  = l3?.Title ?? "(삭제된 작업)",
                    L1Title    = l1?.Title ?? TaskDefaults.DefaultL1Tag,
                    L2Title    = l2?.Title ?? TaskDefaults.DefaultL2Tag,
                    L1Id       = l1?.Id,
                    L2Id       = l2?.Id,
                    IsRunning  = f.FocusEnd == null,
                    DisplayDurationSec = f.DurationSec,
                    DisplayEndReason   = f.FocusEnd == null ? "Running" : f.EndReason
                };
            }).ToList();
        }, "포커스 기록을 불러오는 중 오류가 발생했습니다.");
    }

    // ---------------------------------------------------------------
    // 체크리스트 CRUD
    // ---------------------------------------------------------------

    public List<ChecklistItem> GetChecklist(Guid taskId) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        // Returns items in SortOrder.
        return db.ChecklistItems
            .Where(c => c.TaskId == taskId)
            .OrderBy(c => c.SortOrder)
            .ToList();
    }, "체크리스트를 불러오는 중 오류가 발생했습니다.");

    /// <summary>
    /// Appends after the largest SortOrder, so the first item gets 0. It stores the trimmed text
    /// and returns the saved item.
    /// </summary>
    public ChecklistItem AddChecklistItem(Guid taskId, string text) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var maxSort = db.ChecklistItems
            .Where(c => c.TaskId == taskId)
            .Select(c => (int?)c.SortOrder)
            .Max() ?? -1;
        var item = new ChecklistItem { TaskId = taskId, Text = text.Trim(), IsChecked = false, SortOrder = maxSort + 1 };
        db.ChecklistItems.Add(item);
        db.SaveChanges();
        NotifyChecklistChanged(taskId);
        return item;
    }, "체크리스트 항목을 추가하는 중 오류가 발생했습니다.");

    public void ToggleChecklistItem(Guid itemId) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var item = db.ChecklistItems.Find(itemId);
        if (item == null) return;
        var oldChecked = item.IsChecked;
        item.IsChecked = !item.IsChecked;
        item.UpdatedAt = DateTime.Now;
        db.SaveChanges();
        // The undo push follows the save and is not guarded here, so an exception from it is
        // reported as DataPersistenceException after the toggle is already stored.
        ServiceLocator.Undo?.Push(UndoRecordExtensions.ForToggleChecklistItem(itemId, oldChecked, item.Text));
        NotifyChecklistChanged(item.TaskId);
    }, "체크리스트 항목을 변경하는 중 오류가 발생했습니다.");

    public void DeleteChecklistItem(Guid itemId) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var item = db.ChecklistItems.Find(itemId);
        if (item == null) return;
        // The task id is read before removal so the event can still name the task.
        var taskId = item.TaskId;
        db.ChecklistItems.Remove(item);
        db.SaveChanges();
        NotifyChecklistChanged(taskId);
    }, "체크리스트 항목을 삭제하는 중 오류가 발생했습니다.");

    public void UpdateChecklistItemText(Guid itemId, string text) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var item = db.ChecklistItems.Find(itemId);
        if (item == null) return;
        item.Text = text.Trim();
        item.UpdatedAt = DateTime.Now;
        db.SaveChanges();
        NotifyChecklistChanged(item.TaskId);
    }, "체크리스트 항목을 수정하는 중 오류가 발생했습니다.");

    /// <summary>
    /// Each listed id takes its position as SortOrder. Ids of other tasks or unknown ids are
    /// skipped, and items left out of the list keep their old SortOrder. No ChecklistChanged event
    /// is raised.
    /// </summary>
    public void ReorderChecklist(Guid taskId, IReadOnlyList<Guid> orderedIds) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var items = db.ChecklistItems.Where(c => c.TaskId == taskId).ToDictionary(c => c.Id);
        for (int i = 0; i < orderedIds.Count; i++)
        {
            if (items.TryGetValue(orderedIds[i], out var item))
            {
                item.SortOrder = i;
                item.UpdatedAt = DateTime.Now;
            }
        }
        db.SaveChanges();
    }, "체크리스트 순서를 변경하는 중 오류가 발생했습니다.");

    /// <summary>
    /// Appends the template's items unchecked after the existing ones, numbering on from the
    /// current maximum. Example: existing SortOrders 0 and 1 plus a three-item template give 2, 3
    /// and 4.
    /// </summary>
    public void ApplyChecklistTemplate(Guid taskId, Guid templateId) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var maxSort = db.ChecklistItems
            .Where(c => c.TaskId == taskId)
            .Max(c => (int?)c.SortOrder) ?? -1;
        var templateItems = ServiceLocator.Template.GetTemplateItems(templateId);
        foreach (var t in templateItems)
        {
            db.ChecklistItems.Add(new ChecklistItem
            {
                TaskId    = taskId,
                Text      = t.Content,
                IsChecked = false,
                SortOrder = ++maxSort
            });
        }
        db.SaveChanges();
        NotifyChecklistChanged(taskId);
    }, "템플릿을 적용하는 중 오류가 발생했습니다.");

    /// <summary>
    /// Snapshots every item for undo, then deletes them all in one save. An empty checklist returns
    /// without an undo record or event.
    /// </summary>
    public void ClearChecklist(Guid taskId) => ExecuteDbOperation(() =>
    {
        using var db = _dbFactory();
        var existing = db.ChecklistItems.Where(c => c.TaskId == taskId).ToList();
        if (existing.Count == 0) return;
        var snapshots = existing.Select(c => new ChecklistSnapshot { Id = c.Id, Text = c.Text, IsChecked = c.IsChecked, SortOrder = c.SortOrder }).ToList();
        ServiceLocator.Undo?.Push(UndoRecordExtensions.ForClearChecklist(taskId, snapshots));
        db.ChecklistItems.RemoveRange(existing);
        db.SaveChanges();
        NotifyChecklistChanged(taskId);
    }, "체크리스트를 초기화하는 중 오류가 발생했습니다.");

    // 공통 예외 래핑 — try/catch 중복 제거
    private static T ExecuteDbOperation<T>(Func<T> operation, string errorMessage)
    {
        // A DataPersistenceException from a nested call passes through unchanged, so the innermost
        // operation's message reaches the caller. Any other exception is wrapped with this
        // operation's message.
        try { return operation(); }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex) { throw new DataPersistenceException(errorMessage, ex); }
    }

    /// <summary>
    /// The Action form of the same wrapper, for operations that return no result.
    /// </summary>
    private static void ExecuteDbOperation(Action operation, string errorMessage)
    {
        try { operation(); }
        catch (DataPersistenceException) { throw; }
        catch (Exception ex) { throw new DataPersistenceException(errorMessage, ex); }
    }
}
