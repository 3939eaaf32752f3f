using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Headers;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>Thrown for user-correctable mistakes in a snippet's input.</summary>
public sealed class SnippetInputException(string message) : Exception(message);

/// <summary>
/// The Markdown snippets inserted from the editor's snippet menus.
/// </summary>
public static partial class Snippets
{
	/// <summary>The editor's line break.</summary>
	public const string NewLine = "\r\n";

	/// <summary>The Markdown thematic break.</summary>
	public const string Divider = "---";

	/// <summary>GitHub Flavored Markdown alert kinds.</summary>
	public static readonly string[] AlertKinds = ["note", "tip", "important", "warning", "caution"];

	[GeneratedRegex("^[`*]+|[`*]+$")]
	private static partial Regex DenoteTrim();

	/// <summary>Empty figure with caption for hand-filling an image path.</summary>
	public static string Figure(string name) => string.Join(NewLine, [
		"<figure id=\"x\" style=\"margin-left: 0px\">",
		"\t<figcaption style=\"font-size: 80%\">Fig.x - " + name + "</figcaption> ",
		"</figure>"
	]);

	/// <summary>
	/// HTML figure for an image, named <c>id="x"</c>: a file inside the document's folder links
	/// to its path relative to that folder (with forward slashes), any other file to its parent
	/// folder's name plus its file name; spaces in the target are percent-encoded.
	/// </summary>
	/// <exception cref="SnippetInputException">An empty path, or a path without a folder part.</exception>
	public static string Image(string filePath, string? documentFolder = null)
	{
		// Quotes are stripped after trimming, matching a path pasted with surrounding quotes such
		// as one copied from a file manager.
		var given = filePath.Trim().Trim('"');
		if (given.Length == 0)
			throw new SnippetInputException(CoreText.T("Snippet_NoPath"));
		var file = Path.GetFileName(given);
		var caption = Path.GetFileNameWithoutExtension(given);
		// GetDirectoryName returns null for a root or empty directory, so the fallback turns that
		// into an empty folder name and the throw below.
		var folder = Path.GetFileName(Path.GetDirectoryName(given)) ?? string.Empty;
		if (file.Length == 0 || folder.Length == 0)
			throw new SnippetInputException(CoreText.F("Snippet_NotFullPath", given));

		var source = folder + "/" + file;
		if (!string.IsNullOrEmpty(documentFolder))
		{
			// GetFullPath resolves a relative input against the process's current directory, not
			// against documentFolder.
			var relative = Path.GetRelativePath(documentFolder, Path.GetFullPath(given));
			// A relative result on another drive comes back rooted, and one outside the folder
			// starts with "..". Both keep the folder/file fallback.
			if (!Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal))
				source = relative.Replace(Path.DirectorySeparatorChar, '/');
		}
		// Only spaces are encoded; other characters reach the href and src attributes as given.
		var escaped = source.Replace(" ", "%20", StringComparison.Ordinal);
		return string.Join(NewLine, [
			"<figure id=\"x\" style=\"margin-left: 0px\">",
			"\t<a href=\"" + escaped + "\" name=\"x\"> ",
			"\t\t<img title=\"" + caption + "\" src=\"" + escaped + "\" alt=\"" + caption + "\" style=\"width: 100%\" />",
			"\t</a> ",
			"\t<figcaption style=\"font-size: 80%\">Fig.x - " + FigureText(caption) + "</figcaption> ",
			"</figure>"
		]);
	}

	/// <summary>
	/// A caption from an image file's base name: a name of three or more words drops its
	/// first and last word, otherwise the name is used whole.
	/// </summary>
	public static string FigureText(string baseName)
	{
		var words = baseName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// Example: "01 Main window overview" gives "Main window overview", while "Main window"
		// stays "Main window". The name is split on single spaces only.
		return words.Length >= 3 ? string.Join(' ', words[1..^1]) : baseName.Trim();
	}

	/// <summary>A GitHub-style alert line. <paramref name="kind"/> is one of <see cref="AlertKinds"/>.</summary>
	/// <exception cref="ArgumentException"><paramref name="kind"/> is not an alert kind.</exception>
	public static string Alert(string kind) => AlertKinds.Contains(kind)
		? "> [!" + kind.ToUpperInvariant() + "]"
		: throw new ArgumentException(kind, nameof(kind));

	/// <summary>A collapsible details block with a free summary.</summary>
	public static string Details(string summary) => string.Join(NewLine,
		["<details closed><summary>" + summary + "</summary>", "</details>"]);

	/// <summary>
	/// A link reference to the heading named by <paramref name="headingLine"/>. The link text
	/// is the numbering-cleaned heading text; the anchor is the heading's slug.
	/// </summary>
	/// <exception cref="SnippetInputException">The line is not a heading with text.</exception>
	public static string InternalReference(string headingLine)
	{
		var line = headingLine.Trim();
		// The slug is taken from the heading's inline text, while the link text below is the
		// numbering-cleaned raw text, so the two can differ.
		if (!Headings.TryParse(line, out _, out var text) || text.Length == 0)
			throw new SnippetInputException(CoreText.F("Snippet_NotHeading", Shorten(line)));
		return Reference(text, Anchors.Slugger.Slug(Anchors.Slugger.InlineText(text)));
	}

	/// <summary>Markdown link text (the numbering-cleaned heading text) plus the heading's anchor.</summary>
	public static string Reference(string headingText, string anchor) =>
		$"[{HeaderNumbering.Clean(headingText)}](#{anchor})";

	/// <summary>
	/// Inline code from the given text: whitespace around each line break is dropped and
	/// spans are joined by single spaces; backtick runs inside <paramref name="text"/> are
	/// enclosed with a one-longer fence, padded by a space when the code itself starts or
	/// ends with a backtick.
	/// </summary>
	public static string InlineCode(string text)
	{
		// Runs of consecutive line breaks, with their surrounding spaces and tabs, collapse into
		// one space, so blank lines do not leave double spaces.
		var joined = Regex.Replace(text.Trim(), @"[ \t]*(?:\r\n|\r|\n)+[ \t]*", " ");
		// Example: code containing "``" gets the fence "```". With no backticks, the fence is a
		// single one.
		var longest = Regex.Matches(joined, "`+").Select(m => m.Length).DefaultIfEmpty(0).Max();
		var fence = new string('`', longest + 1);
		// Without the pad, a backtick at the code's edge would merge with the fence and change its
		// length.
		var pad = joined.StartsWith('`') || joined.EndsWith('`') ? " " : string.Empty;
		return fence + pad + joined + pad + fence;
	}

	/// <summary>
	/// Column names from the given text: the cells separated by ';' and/or '|', each trimmed,
	/// empty cells dropped.
	/// </summary>
	public static IReadOnlyList<string> TableColumns(string text) =>
		text.Split([';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	/// <summary>A Markdown table with the given columns and empty row lines.</summary>
	public static string Table(IReadOnlyList<string> columns, int rows)
	{
		if (columns.Count == 0)
			throw new ArgumentException("At least one column is required.", nameof(columns));
		ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
		// The minimum of 3 keeps every delimiter cell at least ":--", since ':' plus width minus
		// one dashes always fills the width.
		var widths = columns.Select(c => Math.Max(3, c.Length)).ToArray();
		string Row(Func<int, string> cell) =>
			"|" + string.Concat(Enumerable.Range(0, columns.Count).Select(i => " " + cell(i) + " |"));
		// The left-aligned delimiter row is the second line; the header cells are padded so that
		// every column lines up.
		var lines = new List<string> { Row(i => columns[i].PadRight(widths[i])), Row(i => ":" + new string('-', widths[i] - 1)) };
		// Repeat reuses one blank row string, which is valid because every empty row is identical.
		lines.AddRange(Enumerable.Repeat(Row(i => new string(' ', widths[i])), rows));
		return string.Join(NewLine, lines);
	}

	/// <summary>Inline code of the selection, asterisks and backticks removed from its ends.</summary>
	public static string Denote(string text) => "`" + DenoteTrim().Replace(text.Trim(), string.Empty) + "`";

	/// <summary>
	/// A fenced code block to fill in, preceded by a hover button that copies the fenced
	/// content to the clipboard.
	/// </summary>
	public static string CopyCode()
	{
		var tooltip =
			"<span style=\"display:none;position:absolute;top:100%;right:0;margin-top:3px;" +
			"background:#333;color:white;font-size:11px;padding:2px 7px;border-radius:3px;" +
			"white-space:nowrap;font-family:system-ui,sans-serif;\">Copy</span>";

		// The click handler climbs two parents, from the button through the wrapper div to the
		// outer relative div, and copies the first code element there. Changing the nesting breaks
		// the lookup.
		var copy = string.Join(string.Empty,
			"<button onclick=\"",
			"navigator.clipboard.writeText(this.parentElement.parentElement.querySelector('code').innerText)",
			"\" style=\"",
			"background:#e8edf4;border:1px solid #b8c8d8;border-radius:3px;padding:4px 6px;",
			"cursor:pointer;color:#555;line-height:0;",
			"\" onmouseenter=\"this.nextElementSibling.style.display='block'\" ",
			"onmouseleave=\"this.nextElementSibling.style.display='none'\">",
			"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" ",
			"fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">",
			"<rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\" ry=\"2\"></rect>",
			"<path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"></path></svg>",
			"</button>",
			tooltip);

		// The absolute position is anchored by the outer div's position:relative, which places the
		// button in the block's top right corner.
		var wrapper = "<div style=\"position:absolute;top:6px;right:8px;z-index:2;display:inline-block;\">" + copy + "</div>";

		// The blank lines around the fence let Markdown parse the code block inside the HTML div.
		return string.Join(NewLine, [
			"<div style=\"position:relative;\">" + wrapper,
			string.Empty,
			"```",
			string.Empty,
			"```",
			string.Empty,
			"</div>"
		]);
	}

	/// <summary>
	/// Example: a 70-character line becomes its first 57 characters plus "...", 60 characters in
	/// all.
	/// </summary>
	private static string Shorten(string s) => s.Length > 60 ? s[..57] + "..." : s;
}
