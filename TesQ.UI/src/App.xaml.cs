/*
 * Starts the WPF application. Outside capture-views mode it keeps a single running instance and
 * watches the foreground app, showing a badge for processes it doesn't recognize. In every mode it
 * applies the saved theme, sets up exception handling, registers the backup, template and undo
 * services, and opens the active workspace database. The workspace must be initialized before
 * views are captured or the dashboard opens; if that fails, the process exits with code 1.
 * Telemetry consent is asked only after the shutdown mode becomes explicit, so closing that dialog
 * doesn't end the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TesQ.Core.Backup;
using TesQ.Core.Backup.Providers;
using TesQ.Core.Data;
using TesQ.Core.Exceptions;
using TesQ.Core.Services;
using TesQ.Core.Settings;
using TesQ.Core.Workspaces;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field for the whole process lifetime, so the named mutex keeps marking this
    /// process as the running instance.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    /// <summary>
    /// Assigned in Application_Startup in both modes; read before that, it is null despite the
    /// non-nullable type.
    /// </summary>
    public static IdleDetector IdleDetector { get; private set; } = null!;
    /// <summary>
    /// Stays null in capture-views mode, because only the normal startup path creates it.
    /// </summary>
    public static ForegroundWatcher ForegroundWatcher { get; private set; } = null!;
    /// <summary>
    /// Registered message id that a duplicate launch broadcasts to ask the running instance to come
    /// forward; it stays zero in capture-views mode.
    /// </summary>
    public static uint ActivateMessage { get; private set; }

    /// <summary>
    /// Clears every merged dictionary, not only the previous theme, so any other merged resources
    /// are dropped too; any value other than "White", null included, selects the dark theme.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        var merged = Current.Resources.MergedDictionaries;
        merged.Clear();
        var uri = theme == "White" ? "Themes/WhiteTheme.xaml" : "Themes/DarkTheme.xaml";
        merged.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Capture mode skips the mutex, old-exe cleanup, the foreground watcher and telemetry,
        // then renders views to files and exits.
        bool captureViews = e.Args.Contains("--capture-views");

        // Runs before the mutex is taken, because a parent that is still a running instance would
        // own it and this launch would exit as a duplicate.
        WaitForRelaunchParent(e.Args);

        if (!captureViews)
        {
            ActivateMessage = Win32Static.RegisterWindowMessage("TesQ_Activate");

            // When another process already owns the name, isNew is false; the running instance is
            // nudged through the broadcast and this one shuts down.
            _singleInstanceMutex = new Mutex(true, "TesQ_SingleInstance", out bool isNew);
            if (!isNew)
            {
                Win32Static.PostMessage(Win32Static.HWND_BROADCAST, ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }
        }

        if (!captureViews)
        {
            UpdateService.CleanupOldExe();
        }

        IdleDetector = new IdleDetector();
        if (!captureViews)
        {
            ForegroundWatcher = new ForegroundWatcher();
            // Captured by the handler so at most one badge is open at a time; the Closed handler
            // resets it so the next unknown app can show a new badge.
            AppFocusBadgeWindow? activeBadge = null;
            ForegroundWatcher.UnknownAppDetected += processName =>
            {
                if (activeBadge != null) return;
                activeBadge = new AppFocusBadgeWindow();
                activeBadge.Closed += (_, _) => activeBadge = null;
                // The process is marked as known only when the badge times out on its own, not
                // when the user clicks it.
                activeBadge.Show(processName, onAutoClose: () => ForegroundWatcher.AddKnown(processName));
            };
            ForegroundWatcher.Start();
        }

        ApplyTheme(SettingsService.Load().Theme);

        ConfigureExceptionHandler();
        DispatcherUnhandledException += (_, args) =>
        {
            // Setting Handled keeps the dispatcher from ending the app; the handlers registered in
            // ConfigureExceptionHandler decide what the user sees.
            args.Exception.Handling();
            args.Handled = true;
        };

        var factory = new BackupProviderFactory()
            .Register(new LocalZipBackupProvider());
        ServiceLocator.InitializeBackup(new BackupService(factory));

        TemplateDb.EnsureCreated();
        ServiceLocator.InitializeTemplate(new TemplateManager());

        ServiceLocator.InitializeUndo(new UndoService(() => new AppDbContext()));

        // A workspace that can't be loaded or initialized is reported, and the process exits with
        // code 1 before any window opens.
        try
        {
            var (_, active) = WorkspaceService.Load();
            InitializeWorkspace(active);
        }
        catch (Exception ex)
        {
            TesQMessageBox.Show($"데이터베이스를 초기화할 수 없습니다.\n\n{ex.Message}", "TesQ 시작 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (captureViews)
        {
            ViewCaptureService.CaptureAll(Path.Combine(Environment.CurrentDirectory, "views_samples"));
            Shutdown();
            return;
        }

        // Set before the consent dialog, which is then the only window, so closing it doesn't end the
        // process. From here, closing windows never ends the process; only Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        InitializeTelemetry();

        var dashboard = new DashboardWindow();
        dashboard.Show();
    }

    /// <summary>
    /// Waits up to five seconds for the pid that follows --relaunch-after-pid to exit; a missing or
    /// non-numeric pid skips the wait, and after the timeout startup continues anyway.
    /// </summary>
    private static void WaitForRelaunchParent(string[] args)
    {
        int i = Array.IndexOf(args, "--relaunch-after-pid");
        if (i < 0 || i + 1 >= args.Length) return;
        if (!int.TryParse(args[i + 1], out int pid)) return;

        try
        {
            using var parent = System.Diagnostics.Process.GetProcessById(pid);
            parent.WaitForExit(5000);
        }
        catch
        {
            // parent already gone, already dead, or access denied — just carry on
        }
    }

    /// <summary>
    /// Sets the database path and directory, creates both the directory and the schema, then builds
    /// a fresh QueueManager that normalizes sequences and applies tier aging before it is
    /// registered; clearing undo drops history tied to any previously opened database.
    /// </summary>
    public static void InitializeWorkspace(WorkspaceInfo ws)
    {
        AppDbContext.CurrentDbPath = ws.ConnectionKey;
        AppDbContext.CurrentDbDirectory = Path.GetDirectoryName(ws.ConnectionKey)!;
        Directory.CreateDirectory(AppDbContext.CurrentDbDirectory);
        AppDbContext.InitializeSchema(ws.ConnectionKey);

        var queueManager = new QueueManager();
        queueManager.NormalizeSequences();
        // Read from settings on every call, so a changed aging period takes effect the next time a
        // workspace is initialized.
        int days = SettingsService.Load().TierAgingDays;
        queueManager.ApplyTierAging(days);
        ServiceLocator.Initialize(queueManager);
        ServiceLocator.Undo?.Clear();
    }

    private static void InitializeTelemetry()
    {
        try
        {
            var settings = SettingsService.Load();
            // A null DeviceId marks the first run: consent is asked once, and the new id and the
            // choice are saved so later launches skip the dialog.
            if (settings.DeviceId == null)
            {
                var consent = new TelemetryConsentWindow();
                consent.ShowDialog();
                settings.DeviceId = Guid.NewGuid().ToString();
                settings.AllowTelemetry = consent.Accepted;
                SettingsService.Save(settings);
            }
            // A DeviceId exists here even when consent was declined; AllowTelemetry carries the
            // user's choice. The send is started without awaiting it.
            TelemetryService.Initialize(settings.AllowTelemetry, settings.DeviceId!);
            TelemetryService.TrySendAsync();
        }
        catch
        {
            // Telemetry must never block startup.
        }
    }

    /// <summary>
    /// Specific exception types get their own dialogs; anything else reaches the fallback, where
    /// answering No exits with code 1 and Yes continues running.
    /// </summary>
    private static void ConfigureExceptionHandler()
    {
        ExceptionHandler.Instance
            .Register<UnauthorizedAccessException>(_ =>
                TesQMessageBox.Show("이 작업을 수행할 권한이 없습니다.\n관리자에게 문의하세요.", "권한 오류", MessageBoxButton.OK, MessageBoxImage.Warning))
            .Register<ChecklistIncompleteException>(ex =>
                TesQMessageBox.Show(ex.UserMessage, "완료 차단", MessageBoxButton.OK, MessageBoxImage.Information))
            .Register<DataPersistenceException>(ex =>
                TesQMessageBox.Show(ex.UserMessage, "TesQ 오류", MessageBoxButton.OK, MessageBoxImage.Warning))
            .WithFallback(ex =>
            {
                var result = TesQMessageBox.Show(
                    $"예기치 않은 오류가 발생했습니다.\n\n{ex.Message}\n\n계속 진행하시겠습니까?",
                    "TesQ 오류", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.No) Current.Shutdown(1);
            });
    }
}
