namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>
/// Markdown block arranging for snippets dropped onto a document.
/// </summary>
public static class SnippetInsert
{
	/// <summary>
	/// Prepare <paramref name="snippet"/> for insertion between the given neighbouring
	/// text, normalising all line endings to <paramref name="newLine"/>. A lead break is
	/// added when text precedes the caret on its line, so the insert starts on a fresh
	/// line; a trail break is added when text follows the caret on its line.<br />
	/// A snippet opening with the divider <c>---</c> gets one more lead break when text
	/// precedes it on its line, or when its line is empty and <paramref name="previousLine"/>
	/// carries text, so it does not become a Markdown setext heading underline.<br />
	/// When <paramref name="blankLinesAround"/> is on, one more break is added on each side
	/// where the caret's line or the neighbouring line (<paramref name="previousLine"/>,
	/// <paramref name="nextLine"/>) carries text.
	/// </summary>
	public static string Arrange(string snippet, string lineBefore, string lineAfter, string newLine,
		string? previousLine = null, bool blankLinesAround = false, string? nextLine = null)
	{
		// CRLF is folded first so it does not turn into two breaks when lone '\r' is then mapped
		// to '\n'.
		var text = snippet.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
			.Replace("\n", newLine, StringComparison.Ordinal);
		if (lineBefore.Trim().Length > 0)
			text = newLine + text;
		// The check uses the raw snippet, so leading whitespace before the divider prevents the
		// extra break. With the caret at column zero under a text line, this adds one break,
		// giving a blank line above the divider.
		if ((lineBefore.Trim().Length > 0 || lineBefore.Length == 0 && previousLine?.Trim().Length > 0)
			&& snippet.StartsWith(Snippets.Divider, StringComparison.Ordinal))
			text = newLine + text;
		if (lineAfter.Trim().Length > 0)
			text += newLine;
		if (blankLinesAround)
		{
			// These breaks stack on the ones above, so text before the caret on its line yields
			// two lead breaks, one to end the line and one for the blank line.
			if (lineBefore.Trim().Length > 0 || previousLine?.Trim().Length > 0)
				text = newLine + text;
			if (lineAfter.Trim().Length > 0 || nextLine?.Trim().Length > 0)
				text += newLine;
		}
		return text;
	}

	/// <summary>The document's dominant line break: LF only for a pure-LF text, CRLF otherwise.</summary>
	public static string NewLineOf(string documentText) =>
		!documentText.Contains("\r\n", StringComparison.Ordinal) && documentText.Contains('\n', StringComparison.Ordinal)
			? "\n" : "\r\n";
}
