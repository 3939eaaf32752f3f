using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>Builds requests and reads code out of answers.</summary>
public static partial class AiPrompt
{
    /// <summary>
    /// The request for a prompt; a context is appended in a fence longer than any backtick run
    /// it holds, so its own code blocks stay inside.
    /// </summary>
    public static AiRequest Build(AiOptions options, string prompt, string? context)
    {
        if (context is null)
        {
            return new AiRequest(options.SystemPrompt, prompt);
        }
        var longest = Regex.Matches(context, "`+").Select(m => m.Length).DefaultIfEmpty(0).Max();
        var fence = new string('`', Math.Max(3, longest + 1));
        return new AiRequest(options.SystemPrompt,
            prompt + "\n\nContext:\n" + fence + "\n" + context.ReplaceLineEndings("\n") + "\n" + fence);
    }

    /// <summary>
    /// The code of the first fenced block whose language is one of <paramref name="languages"/>,
    /// else of the first block; an unterminated last block counts. Empty when there is none.
    /// </summary>
    public static string ExtractCode(string answer, IReadOnlyList<string> languages)
    {
        var blocks = CodeFence().Matches(answer.ReplaceLineEndings("\n"));
        if (blocks.Count == 0)
        {
            return string.Empty;
        }
        var preferred = blocks.FirstOrDefault(b =>
            languages.Contains(b.Groups["lang"].Value.Trim(), StringComparer.OrdinalIgnoreCase));
        return (preferred ?? blocks[0]).Groups["code"].Value;
    }

    [GeneratedRegex(@"```(?<lang>[^\n`]*)\n(?<code>.*?)(?:\n```|\z)", RegexOptions.Singleline)]
    private static partial Regex CodeFence();
}
