/*
 * A WPF quick-entry box built on a RichTextBox. Every text change recolors command, tag and tier
 * tokens, then rebuilds a suggestion popup from one of three sources: the token before the caret,
 * the whole-line /alarm form, or project and category titles read from ServiceLocator.Queue. A
 * shared _isHighlighting flag lets the control rewrite its own document without running those
 * steps again. Arrow keys, Tab, Enter and Escape are intercepted in PreviewKeyDown only while the
 * popup is open. Otherwise Enter passes the trimmed text to TaskInputEngine.Parse and acts on the
 * returned command, calling queue operations or opening WindowManager windows. After submission
 * the input is cleared, and the control asks to close unless Shift is held.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TesQ.Core.Engines;
using TesQ.Core.Services;
using TesQ.UI.Infrastructure;
using TesQ.UI.ViewModels;

namespace TesQ.UI;

public partial class QuickInputControl : UserControl
{
    /// <summary>
    /// Popup row model. A separator row carries its label in Hint and keeps an empty Value;
    /// keyboard navigation and the initial selection skip it.
    /// </summary>
    private class DropdownItem { public string Value { get; set; } = ""; public string Hint { get; set; } = ""; public bool IsSeparator { get; set; } }

    /// <summary>
    /// Slash-command suggestions. UpdateDropdown compares the lowercased text after '/' with each
    /// Value minus its slash, so "/st" yields only /stats.
    /// </summary>
    private static readonly List<DropdownItem> _commands = new()
    {
        new() { Value = "/alarm",    Hint = "알람 설정  예) /alarm 2시간 후  /alarm 내일 오후 3시  /alarm 15:30" },
        new() { Value = "/alarms",   Hint = "알람 목록 보기" },
        new() { Value = "/dash",     Hint = "대시보드 열기/닫기" },
        new() { Value = "/detail",   Hint = "현재 작업 세부사항 열기" },
        new() { Value = "/done",     Hint = "현재 작업 완료" },
        new() { Value = "/focuslog", Hint = "포커스 시간 기록 보기" },
        new() { Value = "/help",     Hint = "명령어 · 입력 문법 도움말" },
        new() { Value = "/history",  Hint = "완료/삭제 이력 보기" },
        new() { Value = "/kill",     Hint = "현재 작업 삭제" },
        new() { Value = "/next",     Hint = "현재 작업 미루고 다음으로" },
        new() { Value = "/settings", Hint = "설정 열기" },
        new() { Value = "/stats",    Hint = "통계/리포트 보기" },
        new() { Value = "/tasks",    Hint = "전체 작업 목록 보기" },
        new() { Value = "/tier",     Hint = "Tier 변경  예) /tier 0" },
        new() { Value = "/workspace", Hint = "워크스페이스 관리" },
    };

    /// <summary>
    /// Offered when the current token starts with '@', and filtered the same way as the commands.
    /// </summary>
    private static readonly List<DropdownItem> _insertModes = new()
    {
        new() { Value = "@next", Hint = "현재 작업 바로 다음에 끼워넣기" },
        new() { Value = "@now",  Hint = "현재 작업 앞으로 (즉시 포커싱)" },
    };

    // 구분자 라벨 (Hint 에 저장)
    private const string _l1DoneSeparator = "— 완료된 프로젝트 —";
    private const string _l2DoneSeparator = "— 완료된 카테고리 —";

    /// <summary>
    /// Builds a divider row that sits between active and completed titles.
    /// </summary>
    private static DropdownItem MakeSeparator(string label) =>
        new() { Hint = label, IsSeparator = true };

    // --- 외부 이벤트 ---
    public event Action<string>? CommandExecuted;   // 명령 실행 시 (명령어 이름)
    /// <summary>
    /// Raised on Escape while the popup is closed, and after Enter unless Shift is held.
    /// </summary>
    public event Action? CloseRequested;            // 닫기 요청
    /// <summary>
    /// Raised only after an alarm has been stored on a task, with a formatted confirmation string.
    /// </summary>
    public event Action<string>? AlarmStatusRaised; // 알람 설정 성공 시

    /// <summary>
    /// Set while the control edits its own document, so that TextChanged, which also fires for
    /// formatting changes, does not rerun highlighting and suggestions on its own edits.
    /// </summary>
    private bool _isHighlighting = false;
    
    public QuickInputControl()
    {
        InitializeComponent();

        // Ctrl+V: 줄바꿈 제거 후 붙여넣기 — DataObject.Pasting 방식은 Drag&Drop에서도 발동하므로 철회.
        // ApplicationCommands.Paste CommandBinding이 Ctrl+V(KeyBinding 없음) + MenuItem 클릭 모두 커버.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, OnPaste));

        // 컨트롤이 숨겨지면 드롭다운 닫기
        IsVisibleChanged += (_, e) => { if (!(bool)e.NewValue) HideDropdown(); };

        // 창 비활성화 시 드롭다운 닫기
        Loaded += (_, _) =>
        {
            // The host window is looked up on Loaded, when the control is in the visual tree; with
            // no window, deactivation does not close the popup.
            var win = Window.GetWindow(this);
            if (win != null)
                win.Deactivated += (_, _) => HideDropdown();
        };
    }

    // --- 외부에서 포커스 제어 ---
    public void FocusInput()
    {
        // The context labels are refreshed on every focus so they show the queue's current focused
        // item.
        RefreshContext();
        InputRichTextBox.Focus();
    }

    public bool ContainFocus() => InputRichTextBox.IsFocused;

    // --- 컨텍스트 새로고침 ---
    public void RefreshContext()
    {
        // Shows the L1 and L2 titles returned for the focused item above the input.
        var (l1, l2) = ServiceLocator.Queue.GetFocusedTitles();
        ContextL1Label.Text = l1;
        ContextL2Label.Text = l2;
    }

    // --- RTF 텍스트 추출 헬퍼 ---
    private string GetInputText() =>
        new TextRange(InputRichTextBox.Document.ContentStart, InputRichTextBox.Document.ContentEnd).Text.TrimEnd('\r', '\n');

    /// <summary>
    /// Replaces the document with one empty zero-margin paragraph under the guard, so the
    /// TextChanged this raises neither recolors nor opens the popup; that is why the placeholder is
    /// shown here directly.
    /// </summary>
    private void ClearInput()
    {
        _isHighlighting = true;
        try
        {
            InputRichTextBox.Document.Blocks.Clear();
            InputRichTextBox.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
        }
        finally { _isHighlighting = false; }
        InputPlaceholder.Visibility = Visibility.Visible;
    }

    // --- TextChanged 핸들러 ---
    private void InputRichTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isHighlighting) return;   // 재진입 가드

        // A FlowDocument's text ends with a paragraph break, which GetInputText trims, so an empty
        // box yields an empty string.
        var text = GetInputText();
        InputPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;

        if (_isHighlighting) return;  // 재진입 가드
        // Highlighting changes only colors, not text, so UpdateDropdown afterwards still sees the
        // same characters and caret.
        ApplyHighlighting(text);
        UpdateDropdown();
    }

    // --- 구문 강조 ---
    private void ApplyHighlighting(string text)
    {
        if (_isHighlighting) return;
        _isHighlighting = true;
        try
        {
            // Brushes are looked up in application resources on every call, so a replaced resource
            // is picked up on the next edit.
            var rtb = InputRichTextBox;
            var cmdBrush = (Brush)Application.Current.Resources["Brush.Highlight.Command"]!;
            var tagBrush = (Brush)Application.Current.Resources["Brush.Highlight.Tag"]!;
            var tierBrush = (Brush)Application.Current.Resources["Brush.Highlight.Tier"]!;
            var defaultFg = (Brush)Application.Current.Resources["Brush.Text.Primary"]!;

            // 전체 텍스트를 기본 색으로 리셋 (이전 강조 제거)
            new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd)
                .ApplyPropertyValue(TextElement.ForegroundProperty, defaultFg);

            // 패턴별 강조 색 적용
            foreach (Match m in _tokenRegex.Matches(text))
            {
                // Only groups 1 to 3 get a color; plain words (group 4) and whitespace (group 5)
                // keep the default. Each match starts at a token boundary and \S+ takes the whole
                // word, so a '/' or '#' inside a word such as a/b stays uncolored.
                Brush? color = null;
                if (m.Groups[1].Success) color = cmdBrush;
                else if (m.Groups[2].Success) color = tagBrush;
                else if (m.Groups[3].Success) color = tierBrush;

                if (color is not null)
                {
                    // Regex offsets index the plain string and are mapped back to document
                    // positions; in "/done #x" the command spans 0–5 and the tag spans 6–8.
                    var start = GetPointerAtOffset(rtb, m.Index);
                    var end = GetPointerAtOffset(rtb, m.Index + m.Length);
                    if (start is not null && end is not null)
                        new TextRange(start, end).ApplyPropertyValue(TextElement.ForegroundProperty, color);
                }
            }
        }
        finally { _isHighlighting = false; }
    }

    /// <summary>
    /// Walks the document's context positions, counting only characters inside text runs. Example:
    /// runs "abc" and "de" with offset 4; 4 &gt; 3 leaves 1, and 1 ≤ 2 returns the point after "d".
    /// Element boundaries add nothing to the count, so it matches the plain text of a single
    /// paragraph.
    /// </summary>
    private static TextPointer? GetPointerAtOffset(RichTextBox rtb, int offset)
    {
        var ptr = rtb.Document.ContentStart;
        int remaining = offset;
        while (ptr is not null)
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int runLen = ptr.GetTextRunLength(LogicalDirection.Forward);
                // Using <= lets an offset equal to a run's length resolve to the end of that run.
                if (remaining <= runLen)
                    return ptr.GetPositionAtOffset(remaining, LogicalDirection.Forward);
                remaining -= runLen;
            }
            var next = ptr.GetNextContextPosition(LogicalDirection.Forward);
            if (next is null) break;
            ptr = next;
        }
        return rtb.Document.ContentEnd;   // 인덱스 초과 폴백
    }

    // offset을 Run 경계까지 순회해 캐럿을 복원
    private static void RestoreCaretTextOffset(RichTextBox rtb, int offset)
    {
        // Same run walk as GetPointerAtOffset, but it moves the caret. An offset beyond the text,
        // such as one past a trimmed trailing space, puts the caret at ContentEnd.
        var ptr = rtb.Document.ContentStart;
        while (ptr is not null)
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int runLen = ptr.GetTextRunLength(LogicalDirection.Forward);
                if (offset <= runLen)
                {
                    rtb.CaretPosition = ptr.GetPositionAtOffset(offset, LogicalDirection.Forward);
                    return;
                }
                offset -= runLen;
            }
            var next = ptr.GetNextContextPosition(LogicalDirection.Forward);
            if (next is null) break;
            ptr = next;
        }
        rtb.CaretPosition = rtb.Document.ContentEnd;
    }

    /// <summary>
    /// Text from the start up to the caret, with a trailing paragraph break removed; all token and
    /// tag-level logic works only on this prefix.
    /// </summary>
    private string GetTextToCaret() =>
        new TextRange(InputRichTextBox.Document.ContentStart, InputRichTextBox.CaretPosition).Text.TrimEnd('\r', '\n');

    // --- 캐럿 직전 현재 토큰 추출 ---
    private static string GetCurrentToken(string textToCaret)
    {
        // Only the space character splits tokens: "fix #ap" gives "#ap", "fix " gives an empty
        // token, and text with no space is returned whole.
        var lastSpace = textToCaret.LastIndexOf(' ');
        return lastSpace < 0 ? textToCaret : textToCaret[(lastSpace + 1)..];
    }

    // --- 단일 유니온 정규식: /명령어, #태그, !숫자, 일반텍스트, 공백 ---
    private static readonly Regex _tokenRegex = new(@"(\/\S+)|(#\S+)|(![\d]+)|(\S+)|(\s+)", RegexOptions.Compiled);

    /// <summary>
    /// Chooses suggestions in priority order: a complete /alarm line first, then the first
    /// character of the current token ('/', '@' or '#'). Anything else closes the popup.
    /// </summary>
    private void UpdateDropdown()
    {
        var token = GetCurrentToken(GetTextToCaret());

        // /alarm 시간 미리보기
        var alarmMatch = Regex.Match(GetInputText(), @"^/alarm\s+(.+)$", RegexOptions.IgnoreCase);
        // This check reads the whole input, not the caret token, so it takes priority over the
        // command list once "/alarm" is followed by whitespace and text. A failed parse hides the
        // popup instead of falling back to the command list.
        if (alarmMatch.Success)
        {
            var dateStr = alarmMatch.Groups[1].Value.Trim();
            var parsed = NaturalTimeParser.Parse(dateStr);
            if (parsed.HasValue)
            {
                // The preview row's Value is the full command. SelectSuggestion recognizes it by
                // its "/alarm " prefix and writes it over the whole input.
                var hint = new DropdownItem
                {
                    Value = $"/alarm {dateStr}",
                    Hint = $"→ {parsed.Value:yyyy-MM-dd (ddd) HH:mm}"
                };
                ShowDropdown(new List<DropdownItem> { hint });
                return;
            }
            HideDropdown();
            return;
        }

        if (token.StartsWith("/"))
        {
            // An empty filter after a bare "/" lists every command.
            var filter = token[1..].ToLower();
            var matches = _commands.Where(c => filter.Length == 0 || c.Value[1..].StartsWith(filter)).ToList();
            ShowDropdown(matches);
        }
        else if (token.StartsWith("@"))
        {
            var filter = token[1..].ToLower();
            var matches = _insertModes.Where(m => filter.Length == 0 || m.Value[1..].StartsWith(filter)).ToList();
            ShowDropdown(matches);
        }
        else if (token.StartsWith("#"))
        {
            var filter = token[1..].ToLower();
            // Tags typed before the current token decide the level. For "fix #app #u", before is
            // "fix #app ", which holds one tag, so "#u" completes a category under "#app"; with
            // two or more earlier tags the popup closes.
            var before = GetTextToCaret();
            before = before[..^token.Length];
            var tagsInBefore = Regex.Matches(before, @"#\S+").Count;

            if (tagsInBefore == 0)
            {
                // 첫 번째 태그 → 프로젝트(L1) 자동완성
                var active = ServiceLocator.Queue.GetL1Titles()
                    .Where(t => filter.Length == 0 || t.TrimStart('#').ToLower().StartsWith(filter))
                    .Select(t => new DropdownItem { Value = t, Hint = "프로젝트" })
                    .ToList();
                // Completed projects follow the active ones under a separator. Titles are matched
                // with any leading '#' removed and in lower case.
                var done = ServiceLocator.Queue.GetDoneL1Titles()
                    .Where(t => filter.Length == 0 || t.TrimStart('#').ToLower().StartsWith(filter))
                    .Select(t => new DropdownItem { Value = t, Hint = "(완료)" })
                    .ToList();

                var allL1 = new List<DropdownItem>(active);
                if (done.Count > 0)
                {
                    allL1.Add(MakeSeparator(_l1DoneSeparator));
                    allL1.AddRange(done);
                }
                ShowDropdown(allL1);
                return;
            }

            if (tagsInBefore == 1)
            {
                // 두 번째 태그 → 카테고리(L2) 자동완성
                var l1Tag = Regex.Match(before, @"#\S+").Value;
                // The first tag in the prefix is the project whose categories are looked up.
                var active = ServiceLocator.Queue.GetL2Titles(l1Tag)
                    .Where(t => filter.Length == 0 || t.TrimStart('#').ToLower().StartsWith(filter))
                    .Select(t => new DropdownItem { Value = t, Hint = "카테고리" })
                    .ToList();
                var done = ServiceLocator.Queue.GetDoneL2Titles(l1Tag)
                    .Where(t => filter.Length == 0 || t.TrimStart('#').ToLower().StartsWith(filter))
                    .Select(t => new DropdownItem { Value = t, Hint = "(완료)" })
                    .ToList();

                var allL2 = new List<DropdownItem>(active);
                if (done.Count > 0)
                {
                    allL2.Add(MakeSeparator(_l2DoneSeparator));
                    allL2.AddRange(done);
                }
                // When no category matches, the typed token becomes the only row, so Tab or Enter
                // keeps it and adds a trailing space.
                if (allL2.Count == 0)
                    allL2.Add(new DropdownItem { Value = token, Hint = "새 카테고리 입력" });
                ShowDropdown(allL2);
                return;
            }

            HideDropdown();
        }
        else
        {
            HideDropdown();
        }
    }

    /// <summary>
    /// A list with no rows, or only separators, closes the popup. Otherwise the first non-separator
    /// row is preselected so Enter or Tab can accept it at once.
    /// </summary>
    private void ShowDropdown(List<DropdownItem> items)
    {
        // 구분자만 있고 실제 항목이 없으면 팝업 닫기
        if (items.Count == 0 || items.All(i => i.IsSeparator))
        {
            HideDropdown();
            return;
        }
        SuggestionList.ItemsSource = items;
        SuggestionList.SelectedIndex = items.FindIndex(i => !i.IsSeparator);
        SuggestionPopup.IsOpen = true;
    }

    /// <summary>
    /// Clearing ItemsSource also leaves SuggestionList with no selected item.
    /// </summary>
    private void HideDropdown()
    {
        SuggestionPopup.IsOpen = false;
        SuggestionList.ItemsSource = null;
    }

    /// <summary>
    /// Example: the input is "buy #wo later" with the caret after "#wo", and "#work" is chosen. The
    /// token "#wo" starts at 4 and rest is "later", so the new text is "buy #work later" and the
    /// caret goes to 4 + 5 + 1 = 10, just before "later".
    /// </summary>
    private void SelectSuggestion(DropdownItem item)
    {
        // The /alarm preview holds the whole command, so it replaces the whole input.
        bool wholeInput = item.Value.StartsWith("/alarm ");
        var inputText = GetInputText();
        var text = wholeInput ? inputText : GetTextToCaret();
        var token = wholeInput ? text : GetCurrentToken(text);
        // Otherwise only the token before the caret is replaced. Text after the caret loses its
        // leading whitespace and is joined after exactly one space.
        var tokenStart = text.Length - token.Length;

        var rest = inputText.Length > text.Length  // 후보 이후 텍스트 (있으면 공백 시작으로 정리)
            ? inputText[text.Length..].TrimStart()
            : string.Empty;

        var newText = text[..tokenStart] + item.Value + " " + rest;
        // With no rest, as in "buy #work ", the trailing space is trimmed from the run. Offset 10
        // then exceeds the 9 characters, and RestoreCaretTextOffset falls back to ContentEnd.
        var newCaret = tokenStart + item.Value.Length + 1; // 토큰 끝 + 트레일링 공백 뒤

        // Text 대신 Document를 재구성
        _isHighlighting = true;
        try
        {
            var rtb = InputRichTextBox;
            var p = new Paragraph { Margin = new Thickness(0) };
            p.Inlines.Add(new Run(newText.TrimEnd()));   // 트레일링 공백 제거
            rtb.Document.Blocks.Clear();
            rtb.Document.Blocks.Add(p);
            // The document is rebuilt as one plain run under the guard, which removes all coloring
            // until ApplyHighlighting runs below.
            RestoreCaretTextOffset(rtb, newCaret);
        }
        finally { _isHighlighting = false; }

        // The popup is closed here because the guarded rebuild skipped UpdateDropdown.
        HideDropdown();

        // 강조 재적용
        ApplyHighlighting(GetInputText());
        InputPlaceholder.Visibility = Visibility.Collapsed;
    }

    // --- 드롭다운 항목 클릭 ---
    private void SuggestionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Acts on whichever row is selected when the button is released.
        if (SuggestionList.SelectedItem is DropdownItem item)
            SelectSuggestion(item);
    }

    // --- 명령 파싱 ---
    private static DateTime? ParseAlarmTime(string raw)
    {
        // Returns null for text that cannot be parsed; the ALARM branch then does nothing.
        return NaturalTimeParser.Parse(raw);
    }

    // --- 붙여넣기: 줄바꿈을 공백으로 ---
    private void OnPaste(object sender, ExecutedRoutedEventArgs e)
    {
        // Clipboard content without text is ignored. The paste is marked handled either way, so
        // the RichTextBox's own paste, which could bring in formatting or line breaks, never runs.
        if (Clipboard.ContainsText())
        {
            var text = Clipboard.GetText(TextDataFormat.UnicodeText)
                .Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // Selected text is removed first, so the paste replaces it.
            if (!InputRichTextBox.Selection.IsEmpty) InputRichTextBox.Selection.Text = "";
            // The cleaned text goes in at the caret; TextChanged then recolors it and refreshes
            // the suggestions.
            InputRichTextBox.CaretPosition.InsertTextInRun(text);
        }
        e.Handled = true;
    }

    private void InputRichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are intercepted only while suggestions are showing; otherwise they reach KeyDown
        // unchanged.
        if (!SuggestionPopup.IsOpen) return;

        switch (e.Key)
        {
            case Key.Down:
                // Moves to the next non-separator row and stays on the last one at the end of the
                // list; Up does the same toward the first row.
                var next = SuggestionList.SelectedIndex + 1;
                while (next < SuggestionList.Items.Count && ((DropdownItem)SuggestionList.Items[next]).IsSeparator)
                    next++;
                if (next < SuggestionList.Items.Count)
                {
                    SuggestionList.SelectedIndex = next;
                    SuggestionList.ScrollIntoView(SuggestionList.SelectedItem);
                }
                e.Handled = true;
                break;

            case Key.Up:
                var prev = SuggestionList.SelectedIndex - 1;
                while (prev >= 0 && ((DropdownItem)SuggestionList.Items[prev]).IsSeparator)
                    prev--;
                if (prev >= 0)
                {
                    SuggestionList.SelectedIndex = prev;
                    SuggestionList.ScrollIntoView(SuggestionList.SelectedItem);
                }
                e.Handled = true;
                break;

            case Key.Tab:
                // Tab is always consumed while the popup is open, so it never moves keyboard
                // focus.
                if (SuggestionList.SelectedItem is DropdownItem selected)
                    SelectSuggestion(selected);
                e.Handled = true;
                break;

            case Key.Enter:
                // Enter is consumed only when a row is selected; otherwise it falls through to
                // KeyDown and submits the line.
                if (SuggestionList.SelectedItem is DropdownItem chosen)
                {
                    SelectSuggestion(chosen);
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                // Marking Escape handled here keeps KeyDown from acting on it, so the first Escape
                // closes only the popup and a second one closes the control.
                HideDropdown();
                e.Handled = true;
                break;
        }
    }

    // --- 키 입력 핸들러 (Enter=제출, Shift+Enter=제출 후 유지, Escape=닫기) ---
    private void InputRichTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // An empty box skips parsing but is still cleared and can still request close.
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            var text = GetInputText().Trim();
            if (!string.IsNullOrEmpty(text))
            {
                // TaskInputEngine decides the command. A value not listed below runs nothing here
                // but is still reported through CommandExecuted.
                var parsed = TaskInputEngine.Parse(text);
                try
                {
                    switch (parsed.Command)
                    {
                        case "ADD":
                            // AddTask receives the full original text, not parsed.Content.
                            ServiceLocator.Queue.AddTask(text);
                            break;

                        case "ALARM":
                        {
                            // An alarm needs a top task and a parsable time; if either is missing
                            // the command ends without feedback.
                            var top = ServiceLocator.Queue.GetTopTask();
                            if (top is null) break;
                            var time = ParseAlarmTime(parsed.Content.Trim());
                            if (!time.HasValue) break;
                            ServiceLocator.Queue.SetAlarm(top.Id, time.Value);
                            AlarmStatusRaised?.Invoke($"알람 설정: {time.Value:yyyy-MM-dd HH:mm}");
                            break;
                        }

                        case "ALARMS":
                            WindowManager.OpenAlarmList();
                            break;

                        case "TASKS":
                            WindowManager.OpenAllTasks();
                            break;

                        case "DONE":
                        {
                            // DONE, KILL and NEXT act on the head of the L3 queue. Each first ends
                            // the focus session with a reason label and the idle detector's
                            // session result, then changes the task's state.
                            var current = ServiceLocator.Queue.GetL3Queue().FirstOrDefault();
                            if (current is null) break;
                            ServiceLocator.Queue.EndCurrentFocusSession("Done", App.IdleDetector.EndSession());
                            ServiceLocator.Queue.CompleteTask(current.Id);
                            break;
                        }

                        case "KILL":
                        {
                            var current = ServiceLocator.Queue.GetL3Queue().FirstOrDefault();
                            if (current is null) break;
                            ServiceLocator.Queue.EndCurrentFocusSession("Killed", App.IdleDetector.EndSession());
                            ServiceLocator.Queue.KillTask(current.Id);
                            break;
                        }

                        case "DASH":
                            WindowManager.ToggleDashboard();
                            break;

                        case "NEXT":
                        {
                            var current = ServiceLocator.Queue.GetL3Queue().FirstOrDefault();
                            if (current is null) break;
                            ServiceLocator.Queue.EndCurrentFocusSession("Deferred", App.IdleDetector.EndSession());
                            ServiceLocator.Queue.DeferTask(current.Id);
                            break;
                        }

                        case "HISTORY":
                            WindowManager.OpenHistory();
                            break;

                        case "STATS":
                            WindowManager.OpenAnalytics(AnalyticsSection.Stats);
                            break;

                        case "SETTINGS":
                            WindowManager.OpenSettings();
                            break;

                        case "FOCUSLOG":
                            WindowManager.OpenAnalytics(AnalyticsSection.FocusLog);
                            break;

                        case "TIER":
                        {
                            // Only 0, 1 or 2 are accepted; any other or non-numeric value ends the
                            // command.
                            if (!int.TryParse(parsed.Content.Trim(), out var tier) || tier < 0 || tier > 2) break;
                            var current = ServiceLocator.Queue.GetL3Queue().FirstOrDefault();
                            if (current is null) break;
                            ServiceLocator.Queue.SetTaskTier(current.Id, tier);
                            break;
                        }

                        case "DETAIL":
                        {
                            var top = ServiceLocator.Queue.GetTopTask();
                            if (top is null) break;
                            // The detail window receives both the title and the id of the top
                            // task.
                            WindowManager.OpenTaskDetail(top.Title, top.Id);
                            break;
                        }

                        case "WORKSPACE":
                            WindowManager.OpenWorkspace();
                            break;

                        case "HELP":
                            WindowManager.OpenHelp();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ex.Handling();
                }
                // Fires after the switch even when a branch ended early without acting.
                CommandExecuted?.Invoke(parsed.Command);
            }

            HideDropdown();
            ClearInput();
            // Holding Shift keeps the control open with an empty box for the next entry.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                CloseRequested?.Invoke();
        }
        else if (e.Key == Key.Escape)
        {
            // Reached only while the popup is closed, since PreviewKeyDown consumes Escape
            // otherwise.
            CloseRequested?.Invoke();
        }
    }
}
