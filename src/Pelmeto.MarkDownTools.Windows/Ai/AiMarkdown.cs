using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>Markdown answers as the editor takes them.</summary>
public static partial class AiMarkdown
{
    /// <summary>The text with every line break as <paramref name="newline"/> and no trailing line breaks.</summary>
    public static string WithNewLines(string text, string newline) =>
        text.ReplaceLineEndings(newline).TrimEnd('\r', '\n');

    /// <summary>
    /// A Markdown answer: the body when the whole answer is one <c>```markdown</c> (or <c>md</c>,
    /// or plain) fence, which keeps the code blocks inside it; else the trimmed answer.
    /// </summary>
    public static string Extract(string answer)
    {
        var text = answer.ReplaceLineEndings("\n").Trim();
        var match = MarkdownFence().Match(text);
        return match.Success ? match.Groups["body"].Value : text;
    }

    [GeneratedRegex(@"\A(?<fence>`{3,}|~{3,})[ \t]*(?<lang>markdown|md)?[ \t]*\n(?<body>.*)\n\k<fence>[ \t]*\z",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex MarkdownFence();
}
