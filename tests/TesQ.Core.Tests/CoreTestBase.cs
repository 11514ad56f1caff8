using System.Runtime.CompilerServices;
using TesQ.Core.Backup;
using TesQ.Core.Backup.Providers;
using TesQ.Core.Data;
using TesQ.Core.Entities;
using TesQ.Core.Services;
using TesQ.Core.Settings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TesQ.Core.Tests;

/// <summary>
/// Joins the core the way App.Application_Startup and App.InitializeWorkspace do, on a fresh
/// temp workspace per test. The core keeps static state, so tests run one at a time.
/// </summary>
public abstract class CoreTestBase : IDisposable
{
    /// <summary>ApplicationData on Linux is $XDG_CONFIG_HOME; it must exist before first use.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "tesq-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    protected readonly string WorkDir = Path.Combine(Path.GetTempPath(), "tesq-ws-" + Guid.NewGuid().ToString("N"));
    protected string DbPath => Path.Combine(WorkDir, "data.db");
    protected QueueManager Queue { get; private set; } = null!;

    protected CoreTestBase()
    {
        // Each test starts from default settings and an empty workspace registry.
        if (Directory.Exists(Path.Combine(ConfigHome, "TesQ")))
            Directory.Delete(Path.Combine(ConfigHome, "TesQ"), recursive: true);

        var factory = new BackupProviderFactory().Register(new LocalZipBackupProvider());
        ServiceLocator.InitializeBackup(new BackupService(factory));
        TemplateDb.EnsureCreated();
        ServiceLocator.InitializeTemplate(new TemplateManager());
        ServiceLocator.InitializeUndo(new UndoService(() => new AppDbContext()));
        OpenWorkspace(DbPath);
    }

    /// <summary>Adds an action under #P #C through quick input and returns it.</summary>
    protected TaskNode Add(string title)
    {
        Queue.AddTask("#P #C " + title);
        return Queue.GetActiveQueue().Single(t => t.Title == title);
    }

    /// <summary>App.InitializeWorkspace for a database file.</summary>
    protected void OpenWorkspace(string dbPath)
    {
        AppDbContext.CurrentDbPath = dbPath;
        AppDbContext.CurrentDbDirectory = Path.GetDirectoryName(dbPath)!;
        Directory.CreateDirectory(AppDbContext.CurrentDbDirectory);
        AppDbContext.InitializeSchema(dbPath);
        Queue = new QueueManager();
        Queue.NormalizeSequences();
        Queue.ApplyTierAging(SettingsService.Load().TierAgingDays);
        ServiceLocator.Initialize(Queue);
        ServiceLocator.Undo?.Clear();
    }

    public void Dispose()
    {
        AppDbContext.ClearConnectionPool();
        try { Directory.Delete(WorkDir, recursive: true); } catch { }
    }
}
