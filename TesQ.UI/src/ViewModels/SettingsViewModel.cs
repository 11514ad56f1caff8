/*
 * Binds the settings screen to the stored AppSettings and to the backup and restore services. Load
 * copies stored values into properties. Save reloads the stored settings, overwrites the fields
 * this screen owns, writes them back, then updates telemetry, the Windows Run registry entry and
 * the hotkeys. Hotkey capture is a two-step exchange: a command sets IsCapturingDash, then the
 * view reports a key through ApplyCapturedKey or aborts through CancelCapture. Restore also takes
 * two steps: LoadRestoreFileAsync inspects an archive and opens the panel, and ExecuteRestoreAsync
 * applies the chosen parts and reloads or switches the workspace.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;
using TesQ.Core.Backup;
using TesQ.Core.Data;
using TesQ.Core.Services;
using TesQ.Core.Settings;
using TesQ.Core.Workspaces;
using TesQ.UI.Infrastructure;

namespace TesQ.UI.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Replaced whole by Load, capture and reset, but DisableDashCommand changes the current
    /// instance in place.
    /// </summary>
    private HotKeyBinding _dashboardHotKey = new();

    private bool _blockDoneIfChecklist = true;

    private string _selectedTheme = "Dark";
    /// <summary>
    /// Theme as it was at Load, kept so ThemeChanged can detect a new choice. Save does not update
    /// it.
    /// </summary>
    private string _originalTheme = "Dark";

    private bool _allowTelemetry;
    private bool _runOnStartup;
    private bool _showOverlayOnStartup;
    private bool _isCapturingDash;

    /// <summary>
    /// Per-user Run key. A value named AppName holding the quoted exe path makes Windows start the
    /// app at logon.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Also used as the folder name under ApplicationData that is passed as SettingsDir to backup
    /// and restore.
    /// </summary>
    private const string AppName = "TesQ";

    public bool AllowTelemetry
    {
        get => _allowTelemetry;
        set => Set(ref _allowTelemetry, value);
    }

    private int _tierAgingDays = 7;
    public int TierAgingDays
    {
        get => _tierAgingDays;
        set => Set(ref _tierAgingDays, value);
    }

    public HotKeyBinding DashboardHotKey
    {
        get => _dashboardHotKey;
        private set => Set(ref _dashboardHotKey, value);
    }

    public bool RunOnStartup
    {
        get => _runOnStartup;
        set => Set(ref _runOnStartup, value);
    }

    public bool ShowOverlayOnStartup
    {
        get => _showOverlayOnStartup;
        set => Set(ref _showOverlayOnStartup, value);
    }

    public bool BlockDoneIfChecklist
    {
        get => _blockDoneIfChecklist;
        set => Set(ref _blockDoneIfChecklist, value);
    }

    public bool IsCapturingDash
    {
        get => _isCapturingDash;
        set => Set(ref _isCapturingDash, value);
    }

    public bool IsCapturing => _isCapturingDash;

    /// <summary>
    /// Example: Load reads "Dark", then the user sets IsThemeWhite, so this returns true until Load
    /// runs again.
    /// </summary>
    public bool ThemeChanged => _selectedTheme != _originalTheme;

    public bool IsThemeDark
    {
        get => _selectedTheme == "Dark";
        // Assigning false is ignored, so a radio button that unchecks cannot clear the theme. Both
        // flags are raised so the paired buttons stay in sync.
        set { if (value) { _selectedTheme = "Dark"; OnPropertyChanged(nameof(IsThemeDark)); OnPropertyChanged(nameof(IsThemeWhite)); } }
    }

    public bool IsThemeWhite
    {
        get => _selectedTheme == "White";
        set { if (value) { _selectedTheme = "White"; OnPropertyChanged(nameof(IsThemeDark)); OnPropertyChanged(nameof(IsThemeWhite)); } }
    }


    public ICommand SaveCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand StartCaptureDashCommand { get; }
    public ICommand DisableDashCommand { get; }

    // Backup
    private bool _backupEnabled;
    private string _backupPath = "";
    private bool _backupDb = true;
    private bool _backupAttachments;
    private bool _backupSettings;
    private int _backupRetentionCount = 5;
    private string _backupStatusMessage = "";
    private bool _isBackupRunning;

    public bool BackupEnabled { get => _backupEnabled; set => Set(ref _backupEnabled, value); }
    public string BackupPath { get => _backupPath; set => Set(ref _backupPath, value); }
    public bool BackupDb { get => _backupDb; set => Set(ref _backupDb, value); }
    public bool BackupAttachments { get => _backupAttachments; set => Set(ref _backupAttachments, value); }
    public bool BackupSettings { get => _backupSettings; set => Set(ref _backupSettings, value); }
    public int BackupRetentionCount { get => _backupRetentionCount; set => Set(ref _backupRetentionCount, value); }
    public string BackupStatusMessage { get => _backupStatusMessage; set => Set(ref _backupStatusMessage, value); }
    public bool IsBackupRunning { get => _isBackupRunning; set => Set(ref _isBackupRunning, value); }
    public ICommand RunBackupNowCommand { get; }

    // Restore
    private bool _isRestorePanelVisible;
    private bool _isRestoreRunning;
    /// <summary>
    /// Null means no archive is loaded. ExecuteRestoreAsync then returns at once and
    /// RestoreFileName is "".
    /// </summary>
    private string? _restoreFilePath;
    /// <summary>
    /// The RestoreFileHas* values record what the archive contains. The Restore* choices below are
    /// what the user picked, preset to match.
    /// </summary>
    private bool _restoreFileHasDb;
    private bool _restoreFileHasAttachments;
    private bool _restoreFileHasSettings;
    private bool _restoreDb;
    private bool _restoreAttachments;
    private bool _restoreSettings;
    private string _restoreStatusMessage = "";
    private string _restoreWorkspaceName = "";

    public bool RestoreFileHasDb { get => _restoreFileHasDb; private set => Set(ref _restoreFileHasDb, value); }
    public bool RestoreFileHasAttachments { get => _restoreFileHasAttachments; private set => Set(ref _restoreFileHasAttachments, value); }
    public bool RestoreFileHasSettings { get => _restoreFileHasSettings; private set => Set(ref _restoreFileHasSettings, value); }
    public bool RestoreDb { get => _restoreDb; set => Set(ref _restoreDb, value); }
    public bool RestoreAttachments { get => _restoreAttachments; set => Set(ref _restoreAttachments, value); }
    public bool RestoreSettings { get => _restoreSettings; set => Set(ref _restoreSettings, value); }
    public bool IsRestorePanelVisible { get => _isRestorePanelVisible; set => Set(ref _isRestorePanelVisible, value); }
    public bool IsRestoreRunning { get => _isRestoreRunning; set => Set(ref _isRestoreRunning, value); }
    public string RestoreStatusMessage { get => _restoreStatusMessage; set => Set(ref _restoreStatusMessage, value); }
    public string RestoreWorkspaceName { get => _restoreWorkspaceName; private set => Set(ref _restoreWorkspaceName, value); }
    /// <summary>
    /// Computed from the private field, so LoadRestoreFileAsync raises its change notice by hand.
    /// </summary>
    public string RestoreFileName => _restoreFilePath != null
        ? Path.GetFileName(_restoreFilePath)
        : "";
    public ICommand CancelRestoreCommand { get; }

    public SettingsViewModel()
    {
        SaveCommand = new RelayCommand(Save);
        ResetCommand = new RelayCommand(ResetToDefaults);
        StartCaptureDashCommand = new RelayCommand(() => IsCapturingDash = true);
        // Stops any capture in progress and keeps the binding object but disables it, so a later
        // Save stores a disabled hotkey.
        DisableDashCommand = new RelayCommand(() =>
        {
            IsCapturingDash = false;
            DashboardHotKey.IsEnabled = false;
            DashboardHotKey.DisplayText = "사용 안 함";
        });
        // Errors inside RunBackupNow are caught there and shown in BackupStatusMessage.
        RunBackupNowCommand = new RelayCommand(async () => await RunBackupNow());
        CancelRestoreCommand = new RelayCommand(CloseRestorePanel);
    }

    /// <summary>
    /// Any exception goes to Handling(), and properties not yet assigned keep their previous
    /// values. The theme fields are written directly without notices, so both theme flags are
    /// raised at the end.
    /// </summary>
    public void Load()
    {
        try
        {
            var settings = SettingsService.Load();

            DashboardHotKey = HotKeyBinding.FromData(settings.DashboardHotKey);
            // Reads the startup state from the registry, not from the stored RunOnStartup value.
            RunOnStartup = IsStartupRegistered();
            ShowOverlayOnStartup = settings.ShowOverlayOnStartup;
            _selectedTheme = settings.Theme ?? "Dark";
            _originalTheme = _selectedTheme;

            BackupEnabled = settings.BackupEnabled;
            BackupPath = settings.BackupPath;
            // Splits the stored flag set into three checkboxes. BuildScope joins them back
            // together.
            BackupDb = settings.BackupScope.HasFlag(Core.Backup.BackupScope.Database);
            BackupAttachments = settings.BackupScope.HasFlag(Core.Backup.BackupScope.Attachments);
            BackupSettings = settings.BackupScope.HasFlag(Core.Backup.BackupScope.Settings);
            BackupRetentionCount = settings.BackupRetentionCount;

            BlockDoneIfChecklist = settings.BlockDoneIfChecklist;
            TierAgingDays = settings.TierAgingDays;

            AllowTelemetry = settings.AllowTelemetry;

            OnPropertyChanged(nameof(IsThemeDark));
            OnPropertyChanged(nameof(IsThemeWhite));
        }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// Always builds the binding, but applies it only while a capture is active. A key reported at
    /// any other time is discarded.
    /// </summary>
    public void ApplyCapturedKey(int modifiers, int virtualKey)
    {
        var captured = new HotKeyBinding
        {
            Modifiers = modifiers,
            VirtualKey = virtualKey,
            IsEnabled = true,
            DisplayText = HotKeyBinding.BuildDisplayText(modifiers, virtualKey)
        };

        if (IsCapturingDash)
        {
            DashboardHotKey = captured;
            IsCapturingDash = false;
        }
    }

    public void CancelCapture()
    {
        IsCapturingDash = false;
    }

    /// <summary>
    /// Loading first keeps stored fields this screen does not edit. The side effects run only after
    /// SettingsService.Save succeeds. If the registry write throws, the hotkey reload is skipped,
    /// but the settings have already been saved.
    /// </summary>
    private void Save()
    {
        try
        {
            var settings = SettingsService.Load();

            settings.DashboardHotKey = DashboardHotKey.ToData();
            settings.RunOnStartup = RunOnStartup;
            settings.ShowOverlayOnStartup = ShowOverlayOnStartup;
            settings.Theme = _selectedTheme;

            settings.BackupEnabled = BackupEnabled;
            settings.BackupPath = BackupPath;
            settings.BackupScope = BuildScope();
            settings.BackupRetentionCount = BackupRetentionCount;

            settings.BlockDoneIfChecklist = BlockDoneIfChecklist;
            settings.TierAgingDays = TierAgingDays;
            settings.AllowTelemetry = AllowTelemetry;


            SettingsService.Save(settings);

            TesQ.Core.Services.TelemetryService.UpdateEnabled(AllowTelemetry);

            // Throws UnauthorizedAccessException when the Run key cannot be opened for writing.
            // The catch below handles it.
            SetStartupRegistry(RunOnStartup);
            WindowManager.RequestHotKeyReload();
        }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// Example: with BackupDb and BackupSettings checked, the result is Database | Settings.
    /// </summary>
    private BackupScope BuildScope()
    {
        var scope = BackupScope.None;
        if (BackupDb) scope |= BackupScope.Database;
        if (BackupAttachments) scope |= BackupScope.Attachments;
        if (BackupSettings) scope |= BackupScope.Settings;
        return scope;
    }

    /// <summary>
    /// The running flag makes a second click a no-op. The checks for a blank path and an empty
    /// scope set a failure message and return before any work starts. The finally block clears the
    /// flag even when the service throws.
    /// </summary>
    private async Task RunBackupNow()
    {
        if (IsBackupRunning) return;
        if (string.IsNullOrWhiteSpace(BackupPath))
        {
            BackupStatusMessage = "✗ 백업 경로를 설정해주세요";
            return;
        }
        if (!BackupDb && !BackupAttachments && !BackupSettings)
        {
            BackupStatusMessage = "✗ 백업 범위를 하나 이상 선택해주세요";
            return;
        }
        IsBackupRunning = true;
        BackupStatusMessage = "백업 중...";
        try
        {
            // Backs up the workspace that WorkspaceService.Load reports as current, the second
            // item of its result.
            var (_, ws) = WorkspaceService.Load();
            var settingsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
            var backupOptions = new BackupOptions
            {
                DestinationPath = BackupPath,
                WorkspaceId = ws.Id,
                WorkspaceName = ws.Name,
                DbFilePath = AppDbContext.CurrentDbPath,
                AttachmentsDir = AppDbContext.CurrentDbDirectory,
                SettingsDir = settingsDir,
                Scope = BuildScope(),
                RetentionCount = BackupRetentionCount
            };
            var result = await ServiceLocator.Backup.RunBackupAsync(backupOptions);
            // Converts bytes to mebibytes. 5,242,880 bytes shows as "5.0 MB".
            var sizeMb = result.FileSizeBytes / 1024.0 / 1024.0;
            BackupStatusMessage = $"✓ 완료 ({sizeMb:F1} MB)";
        }
        catch (Exception ex)
        {
            BackupStatusMessage = $"✗ 실패: {ex.Message}";
        }
        finally
        {
            IsBackupRunning = false;
        }
    }

    /// <summary>
    /// Resets only the dashboard hotkey and BlockDoneIfChecklist, taking them from a new
    /// AppSettings. Nothing is stored until Save.
    /// </summary>
    private void ResetToDefaults()
    {
        var defaults = new AppSettings();
        DashboardHotKey = HotKeyBinding.FromData(defaults.DashboardHotKey);
        BlockDoneIfChecklist = defaults.BlockDoneIfChecklist;
    }

    /// <summary>
    /// Inspects the archive before touching any state, so a failed inspection leaves the previous
    /// restore selection and panel as they were.
    /// </summary>
    public async Task LoadRestoreFileAsync(string filePath)
    {
        try
        {
            var contents = await ServiceLocator.Backup.InspectBackupAsync(filePath, "local-zip");
            _restoreFilePath = filePath;
            RestoreFileHasDb = contents.HasDatabase;
            RestoreFileHasAttachments = contents.HasAttachments;
            RestoreFileHasSettings = contents.HasSettings;
            RestoreDb = contents.HasDatabase;
            RestoreAttachments = contents.HasAttachments;
            RestoreSettings = contents.HasSettings;
            RestoreWorkspaceName = contents.WorkspaceName;

            RestoreStatusMessage = "";
            IsRestorePanelVisible = true;
            OnPropertyChanged(nameof(RestoreFileName));
        }
        catch (Exception ex) { ex.Handling(); }
    }

    /// <summary>
    /// Keeps the panel open and the path set when the restore fails, so the user can adjust the
    /// choices and retry.
    /// </summary>
    public async Task ExecuteRestoreAsync()
    {
        if (_restoreFilePath == null || IsRestoreRunning) return;
        IsRestoreRunning = true;
        RestoreStatusMessage = "복원 중...";
        try
        {
            var scope = BackupScope.None;
            if (RestoreDb) scope |= BackupScope.Database;
            if (RestoreAttachments) scope |= BackupScope.Attachments;
            if (RestoreSettings) scope |= BackupScope.Settings;

            var settingsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
            var restoreOptions = new RestoreOptions
            {
                BackupFilePath = _restoreFilePath,
                SettingsDir = settingsDir,
                Scope = scope,
            };
            var restoredWorkspace = await ServiceLocator.Backup.RestoreAsync(restoreOptions);

            // A database restore can return a different workspace. If it matches the current
            // workspace it is reinitialized, otherwise the window manager switches to it.
            if (scope.HasFlag(Core.Backup.BackupScope.Database))
            {
                var (_, currentWs) = Core.Workspaces.WorkspaceService.Load();
                if (restoredWorkspace.Id == currentWs.Id)
                    WindowManager.ReinitializeCurrentWorkspace();
                else
                    WindowManager.SwitchWorkspace(restoredWorkspace);
            }

            RestoreStatusMessage = "✓ 복원 완료";
            IsRestorePanelVisible = false;
            // Clears the path so executing again does nothing until another file is loaded.
            _restoreFilePath = null;
        }
        catch (Exception ex)
        {
            RestoreStatusMessage = $"✗ 복원 실패: {ex.Message}";
        }
        finally
        {
            IsRestoreRunning = false;
        }
    }

    /// <summary>
    /// Clears the path and the message but keeps the previous checkbox values. LoadRestoreFileAsync
    /// overwrites them anyway.
    /// </summary>
    private void CloseRestorePanel()
    {
        IsRestorePanelVisible = false;
        _restoreFilePath = null;
        RestoreStatusMessage = "";
    }

    /// <summary>
    /// Reports false when the key or the value is missing and when reading the registry throws.
    /// </summary>
    private static bool IsStartupRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(AppName) != null;
        }
        catch { return false; }
    }

    private static void SetStartupRegistry(bool enable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
            ?? throw new UnauthorizedAccessException("레지스트리 키를 열 수 없습니다.");

        if (enable)
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            // The quotes keep a path that contains spaces intact when Windows runs it.
            key.SetValue(AppName, $"\"{exePath}\"");
        }
        else
        {
            // Passing false means disabling startup when no entry exists does not throw.
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }
}
