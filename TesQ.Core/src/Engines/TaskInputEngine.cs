using System.Text.RegularExpressions;

namespace TesQ.Core.Engines;

/// <summary>
/// 파싱된 명령어 결과.
/// </summary>
public class ParsedCommand
{
    /// <summary>
    /// Defaults to ADD, so plain text without a /command becomes an add.
    /// </summary>
    public string Command { get; set; } = "ADD"; // ADD, DONE, CLEAR, SEARCH, FOCUS
    public int? TargetTier { get; set; }        // 명시적 티어 (!N)
    public InsertMode InsertMode { get; set; }   // 삽입 방식 (@next, @now)
    public List<string> Tags { get; set; } = new(); // 추출된 태그 목록 (#tag)
    public string Content { get; set; } = string.Empty; // 순수 자연어 본문
}

/// <summary>
/// TesQ 전역 입력창 (Quick Input)에 입력된 원시 문자열을 파싱합니다.
/// </summary>
public static class TaskInputEngine
{
    // 명령어 '/xxx', 태그 '#xxx', 레벨 '!1', 트리거 '@next', '@now' — 단어의 시작에서만 ("3/4", "C#", "a@now.kr"은 본문)
    private static readonly Regex TokenRegex = new(@"(?<!\S)(?:@next\b|@now\b|/\w+|#\S+|!\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static ParsedCommand Parse(string input)
    {
        var result = new ParsedCommand();
        if (string.IsNullOrWhiteSpace(input))
            return result;

        input = input.Trim();
        var cursor = 0;
        var contentParts = new List<string>();

        // Tokens may appear anywhere; the text between them is joined as the content, with single
        // spaces.
        foreach (Match m in TokenRegex.Matches(input))
        {
            // 이전 커서 ~ 현재 토큰 시작 전까지의 텍스트는 자연어 본문
            if (m.Index > cursor)
            {
                var text = input[cursor..m.Index].Trim();
                if (text.Length > 0)
                    contentParts.Add(text);
            }

            var token = m.Value;
            if (token.StartsWith("/", StringComparison.Ordinal))
            {
                // If several /commands are given, the last one wins. The name is upper-cased, so
                // "/done" becomes DONE.
                result.Command = token[1..].ToUpper();
            }
            else if (token.StartsWith("#", StringComparison.Ordinal))
            {
                // Tags keep their leading '#' and duplicates are kept.
                result.Tags.Add(token);
            }
            else if (token.StartsWith("!", StringComparison.Ordinal))
            {
                // A non-numeric '!' token such as "!x" is consumed but sets no tier, so it is
                // dropped from the content.
                if (int.TryParse(token[1..], out int tier))
                    result.TargetTier = tier;
            }
            else if (token.Equals("@next", StringComparison.OrdinalIgnoreCase))
            {
                result.InsertMode = InsertMode.Next;
            }
            else if (token.Equals("@now", StringComparison.OrdinalIgnoreCase))
            {
                // @now maps to InsertMode.Front.
                result.InsertMode = InsertMode.Front;
            }

            cursor = m.Index + m.Length;
        }

        // 마지막 토큰 이후의 남은 텍스트
        if (cursor < input.Length)
        {
            var remaining = input[cursor..].Trim();
            if (remaining.Length > 0)
                contentParts.Add(remaining);
        }

        result.Content = string.Join(" ", contentParts);
        return result;
    }
}
