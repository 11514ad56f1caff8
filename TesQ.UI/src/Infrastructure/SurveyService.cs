/*
 * Posts survey answers as JSON, with an 8-second timeout, to the address in TESQ_SURVEY_URL or a
 * built-in default. A device id is created and saved on first use. The payload combines that id
 * with the app and OS versions and the trimmed answers. The sent JSON is stored in settings only
 * after a success status; an error status or a network failure propagates to the caller.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TesQ.Core.Settings;

namespace TesQ.UI.Infrastructure;

internal static class SurveyService
{
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("TESQ_SURVEY_URL") ?? "https://app-service.example/survey";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    public static async Task SubmitAsync(
        IReadOnlyDictionary<string, bool> needs,
        string contextText,
        string shortFeedback)
    {
        var settings = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            settings.DeviceId = Guid.NewGuid().ToString();
            SettingsService.Save(settings);
        }

        // ToString(3) gives the major.minor.build form, with "0.0.0" used when the assembly has no
        // version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var payload = new
        {
            device_id = settings.DeviceId,
            app_version = appVersion,
            os_version = Environment.OSVersion.VersionString,
            answers = new
            {
                needs,
                context_text = contextText.Trim(),
                short_feedback = shortFeedback.Trim()
            }
        };

        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync(Endpoint, content);
        resp.EnsureSuccessStatusCode();

        settings.LastSurveyPayloadJson = json;
        SettingsService.Save(settings);
    }
}
