/*
 * Collects feature-need checkboxes and two free-text answers and restores them from the last
 * payload stored in settings. On open, the stored JSON is read under answers, and only values of
 * the expected JSON type are copied back into the controls. The submit button is enabled only when
 * nothing is being submitted and at least one box is checked or one text box holds non-blank text.
 * Submitting sends all seven flags plus both texts to SurveyService, shows a confirmation, waits
 * half a second and closes; a failure restores the button so the user can retry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using TesQ.UI.Infrastructure;

namespace TesQ.UI;

public partial class SurveyWindow : BaseModalWindow
{
    public SurveyWindow()
    {
        InitializeComponent();
        LoadLastSubmittedSurvey();
        RefreshSubmitState();
    }

    private void LoadLastSubmittedSurvey()
    {
        try
        {
            var json = Core.Settings.SettingsService.Load().LastSurveyPayloadJson;
            // With no stored payload the form keeps its defaults and the status text is left
            // unchanged.
            if (string.IsNullOrWhiteSpace(json)) return;
            // Malformed JSON, or an answers or needs value that is not an object, throws here or
            // in the lookups below; the catch keeps whatever was filled so far and skips the
            // status message.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("answers", out var answers)) return;
            if (answers.TryGetProperty("needs", out var needs))
            {
                SetCheck(needs, "multi_device", MultiDeviceCheck);
                SetCheck(needs, "cloud_backup", CloudBackupCheck);
                SetCheck(needs, "task_share", TaskShareCheck);
                SetCheck(needs, "team_queue", TeamQueueCheck);
                SetCheck(needs, "mobile_quick_add", MobileQuickAddCheck);
                SetCheck(needs, "recurring_tasks", RecurringTasksCheck);
                SetCheck(needs, "daily_report", DailyReportCheck);
            }
            // A missing or non-string value leaves the text box as it is, and a null string
            // becomes empty.
            if (answers.TryGetProperty("context_text", out var context) && context.ValueKind == JsonValueKind.String)
                ContextTextBox.Text = context.GetString() ?? "";
            if (answers.TryGetProperty("short_feedback", out var feedback) && feedback.ValueKind == JsonValueKind.String)
                ShortFeedbackBox.Text = feedback.GetString() ?? "";
            StatusText.Text = "이전에 보낸 의견을 불러왔습니다.";
        }
        catch (Exception ex) { ex.Ignore(); }
    }

    /// <summary>
    /// Only JSON true or false is applied, so a missing key, null or a string such as "yes" leaves
    /// the checkbox untouched.
    /// </summary>
    private static void SetCheck(JsonElement needs, string key, CheckBox checkBox)
    {
        if (needs.TryGetProperty(key, out var item) && (item.ValueKind is JsonValueKind.True or JsonValueKind.False))
            checkBox.IsChecked = item.GetBoolean();
    }

    /// <summary>
    /// Text made only of spaces does not count as input.
    /// </summary>
    private bool HasAnyInput() =>
        MultiDeviceCheck.IsChecked == true ||
        CloudBackupCheck.IsChecked == true ||
        TaskShareCheck.IsChecked == true ||
        TeamQueueCheck.IsChecked == true ||
        MobileQuickAddCheck.IsChecked == true ||
        RecurringTasksCheck.IsChecked == true ||
        DailyReportCheck.IsChecked == true ||
        !string.IsNullOrWhiteSpace(ContextTextBox.Text) ||
        !string.IsNullOrWhiteSpace(ShortFeedbackBox.Text);

    private bool _isSubmitting;

    // The button stays locked while a submission is under way.
    private void RefreshSubmitState() => SubmitButton.IsEnabled = !_isSubmitting && HasAnyInput();

    /// <summary>
    /// Recomputes the button state on each input change.
    /// </summary>
    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        try { RefreshSubmitState(); }
        catch (Exception ex) { ex.Ignore(); }
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checked again here in case the click arrives while nothing is entered.
            if (!HasAnyInput())
            {
                StatusText.Text = "기능을 하나 고르거나 의견을 적어주세요.";
                return;
            }

            // 버튼 잠금으로 중복 제출 방지
            _isSubmitting = true;
            SubmitButton.IsEnabled = false;
            SubmitButton.Content = "보내는 중";
            StatusText.Text = "의견을 저장하고 있습니다...";

            // Every key is written, unchecked ones as false, using the same names
            // LoadLastSubmittedSurvey reads back.
            var needs = new Dictionary<string, bool>
            {
                ["multi_device"] = MultiDeviceCheck.IsChecked == true,
                ["cloud_backup"] = CloudBackupCheck.IsChecked == true,
                ["task_share"] = TaskShareCheck.IsChecked == true,
                ["team_queue"] = TeamQueueCheck.IsChecked == true,
                ["mobile_quick_add"] = MobileQuickAddCheck.IsChecked == true,
                ["recurring_tasks"] = RecurringTasksCheck.IsChecked == true,
                ["daily_report"] = DailyReportCheck.IsChecked == true,
            };

            await SurveyService.SubmitAsync(needs, ContextTextBox.Text, ShortFeedbackBox.Text);
            StatusText.Text = "고맙습니다. 의견이 저장되었습니다.";
            SubmitButton.Content = "저장됨";
            // The pause lets the saved message show before closing, and _isSubmitting stays true
            // so the button stays locked until then.
            await Task.Delay(500);
            Close();
        }
        catch (Exception ex)
        {
            // The flag must be cleared before RefreshSubmitState, otherwise the button would stay
            // disabled after a failure.
            ex.Ignore();
            StatusText.Text = "저장하지 못했습니다. 잠시 후 다시 시도해주세요.";
            SubmitButton.Content = "보내기";
            _isSubmitting = false;
            RefreshSubmitState();
        }
    }
}
