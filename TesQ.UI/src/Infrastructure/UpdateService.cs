/*
 * Checks a version endpoint for a newer release and installs it by replacing the running
 * executable. CheckForUpdateAsync reads the JSON "version" field and compares it with the
 * assembly's three-part version. Only when the remote version is higher does it return the
 * download address, or the fixed fallback; any error becomes null. DownloadAndInstallAsync streams
 * a ZIP into a temp folder, extracts it, renames the current exe to ".old" and copies the
 * extracted exe into its place. CleanupOldExe later deletes that backup.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TesQ.UI.Infrastructure;

internal record UpdateInfo(string Version, string DownloadUrl);

internal static class UpdateService
{
    private static readonly string VersionUrl = Environment.GetEnvironmentVariable("TESQ_UPDATE_URL") ?? "https://app-service.example/version/latest";
    private const string FallbackUrl = "https://github.com/example-user/TesQ/releases/latest";

    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Downloads use their own client with a 10-minute timeout, so the 5-second limit only governs
    /// the version check.
    /// </summary>
    private static readonly HttpClient _downloadHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>최신 버전을 확인하고 현재 버전보다 높으면 UpdateInfo 반환. 실패 시 null</summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(VersionUrl);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("version", out var verProp)) return null;
            var latestStr = verProp.GetString();
            if (latestStr == null) return null;

            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

            // Version compares numerically, part by part, so "1.10.0" beats "1.9.2"; if either
            // string fails to parse, no update is offered.
            if (Version.TryParse(latestStr, out var latest) &&
                Version.TryParse(current, out var cur) &&
                latest > cur)
            {
                // download_url 은 버전이 오를 때마다 달라지므로 매번 서버에서 읽는다
                var downloadUrl =
                    doc.RootElement.TryGetProperty("download_url", out var urlProp)
                        ? urlProp.GetString()
                        : null;
                if (string.IsNullOrWhiteSpace(downloadUrl))
                    downloadUrl = FallbackUrl;
                return new UpdateInfo(latestStr, downloadUrl);
            }
        }
        catch
        {
            // 네트워크 실패 / JSON 파싱 오류 → 조용히 무시
        }
        return null;
    }

    /// <summary>
    /// ZIP을 TesQ_update 폴더에 다운로드 → exe를 추출 → 현재 exe를 교체.
    /// progress: 0.0 ~ 1.0 (ZIP 다운로드 전체 진행률)
    /// </summary>
    public static async Task<bool> DownloadAndInstallAsync(string downloadUrl, IProgress<double> progress)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "TesQ_update");
        var tempZip = Path.Combine(tempDir, "TesQ.UI.zip");
        var extractDir = Path.Combine(tempDir, "extracted");

        try
        {
            Directory.CreateDirectory(tempDir);

            // ── 스트리밍 다운로드 (진행률 보고) ─────────────────────────
            using (var response = await _downloadHttp.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header the total is -1, so no progress is reported
                // during the download and the bar jumps straight to 0.95.
                var total = response.Content.Headers.ContentLength ?? -1;
                await using var src = await response.Content.ReadAsStreamAsync();
                await using var dest = File.Create(tempZip);

                var buf = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await src.ReadAsync(buf)) > 0)
                {
                    await dest.WriteAsync(buf.AsMemory(0, read));
                    downloaded += read;
                    // The download fills 0 to 0.9 of the bar: 45 MB of 100 MB reports 0.405.
                    // Extraction and replacement report 0.95, 0.98 and 1.0.
                    if (total > 0) progress.Report((double)downloaded / total * 0.9);
                }
            }

            progress.Report(0.95);

            // ── 압축 해제 ───────────────────────────────────────────────
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(tempZip, extractDir);

            progress.Report(0.98);

            // ── exe 탐색 ────────────────────────────────────────────────
            var extractedExe = Directory
                .GetFiles(extractDir, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault();

            if (extractedExe == null) return false; // ZIP 안에 exe 없음

            // ── 현재 exe 교체 (백업 → 복사) ─────────────────────────────
            var currentExe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(currentExe)) return false;

            var backupExe = currentExe + ".old";
            // File.Move throws if the destination exists, so an older backup must go first.
            if (File.Exists(backupExe)) File.Delete(backupExe);
            File.Move(currentExe, backupExe); // 실행 중 파일은 이름 변경 가능
            // The original path was just vacated by the rename, so overwrite is not needed. On a
            // copy failure the backup is moved back and the error rethrown to the outer handler,
            // which logs it and returns false.
            try { File.Copy(extractedExe, currentExe, overwrite: false); }
            catch { File.Move(backupExe, currentExe); throw; } // 복사 실패 시 기존 exe 되돌림

            progress.Report(1.0);
            return true;
        }
        catch (Exception ex)
        {
            WriteLog("DownloadAndInstallAsync 실패", ex);
            return false;
        }
        finally
        {
            // This runs on every exit path, including the early false returns and the rethrown
            // copy error, so the ZIP and the extracted files never outlive the call.
            try
            {
                // 압축 파일·추출 폴더 정리
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
            catch { /* 정리 실패는 무시 */ }
        }
    }

    // ── 로그 ────────────────────────────────────────────────────────────

    public static void WriteLog(string message, Exception? ex = null)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TesQ");
            var path = Path.Combine(dir, "update.log");
            Directory.CreateDirectory(dir);
            // Each entry is one timestamped line; an exception adds its type, message and stack
            // trace on indented lines after it.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            if (ex != null)
                line += $"\n  {ex.GetType().Name}: {ex.Message}\n  {ex.StackTrace}";
            File.AppendAllText(path, line + "\n");
        }
        catch { /* 로그 실패는 무시 */ }
    }

    // ── 이전 버전 exe 정리 ──────────────────────────────────────────────

    /// <summary>
    /// 이전 업데이트가 남긴 {exe}.old 파일 삭제.
    /// </summary>
    public static void CleanupOldExe()
    {
        // Any error here, such as the backup still being in use, is swallowed, so the next call
        // simply tries again.
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var backup = exe + ".old";
            if (File.Exists(backup)) File.Delete(backup);
        }
        catch { /* 정리 실패는 무시 */ }
    }
}
