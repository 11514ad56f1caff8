using TesQ.Core.Backup;

namespace TesQ.Core.Services;

/// <summary>
/// IQueueService 전역 접근자.
///
/// 사용 규칙:
///   - App.OnStartup 에서 ServiceLocator.Initialize() 를 먼저 호출한다.
///   - ViewModel/Window 코드에서는 ServiceLocator.Queue 를 사용한다.
/// </summary>
public static class ServiceLocator
{
    private static IQueueService? _queue;
    private static IBackupService? _backup;
    private static ITemplateService? _template;
    private static UndoService? _undo;

    /// <summary>
    /// Each getter throws until its Initialize method has run, so a missing startup call fails at
    /// first use rather than with a null reference.
    /// </summary>
    public static IQueueService Queue
    {
        get => _queue ?? throw new InvalidOperationException(
            "IQueueService가 초기화되지 않았습니다. App.OnStartup에서 ServiceLocator.Initialize()를 먼저 호출하세요.");
        private set => _queue = value;
    }

    public static IBackupService Backup
    {
        get => _backup ?? throw new InvalidOperationException(
            "IBackupService가 초기화되지 않았습니다. App.OnStartup에서 ServiceLocator.InitializeBackup()을 먼저 호출하세요.");
        private set => _backup = value;
    }

    public static ITemplateService Template
    {
        get => _template ?? throw new InvalidOperationException(
            "ITemplateService가 초기화되지 않았습니다. App.OnStartup에서 ServiceLocator.InitializeTemplate()을 먼저 호출하세요.");
        private set => _template = value;
    }

    /// <summary>
    /// 앱 시작 시 한 번 호출.
    /// </summary>
    public static void Initialize(IQueueService queueService)
    {
        _queue = queueService;
    }

    /// <summary>
    /// The backup and template services are optional at startup. ValidateRequired checks only the
    /// queue.
    /// </summary>
    public static void InitializeBackup(IBackupService backupService)
    {
        _backup = backupService;
    }

    public static void InitializeTemplate(ITemplateService templateService)
    {
        _template = templateService;
    }

    /// <summary>
    /// UndoService 싱글톤 접근자.
    /// </summary>
    public static UndoService? Undo => _undo;

    public static void InitializeUndo(UndoService undoService)
    {
        _undo = undoService;
    }

    /// <summary>
    /// 초기화 여부 확인
    /// </summary>
    public static void ValidateRequired()
    {
        _ = Queue; // 미초기화 시 InvalidOperationException 발생
    }

}
