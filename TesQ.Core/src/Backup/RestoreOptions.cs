namespace TesQ.Core.Backup;

public class RestoreOptions
{
    public required string BackupFilePath { get; init; }
    public BackupScope Scope { get; init; } = BackupScope.Database;
    public string ProviderKey { get; init; } = "local-zip";

    // ── 인터페이스 계약 원칙 ────────────────────────────────────────────
    // LocalZip 프로바이더의 복원 로직을 TesQ 로컬 폴더 구조에만 종속되지 않도록,
    // 아래 경로들은 호출부(Settings/DataSettingsSection)가 명시적으로 넘겨줍니다.
    // Provider 내부에서 하드코딩된 LocalData 경로를 사용해서는 안 됩니다.
    // ────────────────────────────────────────────────────────────────────

    public required string SettingsDir { get; init; }

    // BackupService.RestoreAsync()가 복원 대상 워크스페이스를 확인한 뒤 채워 넣는 필드.
    // 호출자는 설정하지 않는다.
    internal string DbTargetPath     { get; set; } = "";
    /// <summary>
    /// Filled by BackupService.RestoreAsync before the provider runs; left empty, extraction paths
    /// would resolve against the working directory.
    /// </summary>
    internal string AttachmentsDir   { get; set; } = "";
}
