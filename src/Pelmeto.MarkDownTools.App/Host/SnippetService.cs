using System.IO;
using System.Windows;
using Microsoft.Win32;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Figures;
using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>
/// The snippets of the <c>snippet</c> command and of the "Insert snippet" menu. The built-in ones are the
/// Notepad++ actions' <c>copycode</c>, <c>denote</c> and <c>figure</c>, for the command only; the formatting
/// ones, for both, are the <c>*.md</c> files in <see cref="FormattingFolder"/>, named by their file name.
/// </summary>
public static class SnippetService
{
    /// <summary>The built-in snippets; <c>text</c> is the command's <c>--text</c>, the window gives none.</summary>
    private static readonly Dictionary<string, Func<string?, string>> BuiltIn = new()
    {
        ["copycode"] = _ => Snippets.CopyCode(),
        ["denote"] = text => Snippets.Denote(text ?? string.Empty),
        ["figure"] = text => Snippets.Figure(text ?? string.Empty),
    };

    /// <summary>The formatting snippets beside the exe.</summary>
    private static string FormattingFolder => Path.Combine(AppContext.BaseDirectory, "Assets", "Snippets", "Formatting");

    /// <summary>All snippet names, lower case: the built-in ones first, then the formatting files in name order.</summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        .. BuiltIn.Keys,
        .. (Directory.Exists(FormattingFolder) ? Directory.EnumerateFiles(FormattingFolder, "*.md") : [])
            .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant())
            .Where(n => !BuiltIn.ContainsKey(n))
            .Order(StringComparer.Ordinal),
    ];

    /// <summary>The names for the window's "Insert snippet" menu: the formatting snippets.</summary>
    public static IReadOnlyList<string> InsertNames { get; } = [.. Names.Where(n => !BuiltIn.ContainsKey(n))];

    /// <summary>The snippet's text, with the editor's line breaks.</summary>
    /// <exception cref="SnippetInputException">No snippet has that name.</exception>
    public static string Create(string name, string? text)
    {
        if (BuiltIn.TryGetValue(name, out var build))
            return build(text);
        var file = Path.Combine(FormattingFolder, name + ".md");
        if (!Names.Contains(name) || !File.Exists(file))
            throw new SnippetInputException(Loc.F("Snippet_Unknown", name));
        return File.ReadAllText(file).TrimEnd('\r', '\n').ReplaceLineEndings(Snippets.NewLine);
    }

    /// <summary>The snippet for the window, which has no text to give.</summary>
    public static string Build(string name) => Create(name, null);

    /// <summary>The path of a file copied in Explorer, or of an existing file whose path is the clipboard text.</summary>
    public static string? ClipboardFilePath()
    {
        if (ClipboardService.CopiedFile() is { } file)
            return file;
        var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim().Trim('"') : string.Empty;
        return text.Length > 0 && File.Exists(text) ? Path.GetFullPath(text) : null;
    }

    /// <summary>Asks for an image file, starting in <paramref name="folder"/>; null when cancelled.</summary>
    public static string? PickImage(string? folder)
    {
        var patterns = string.Join(";", ResourceImages.ImageExtensions.Select(e => "*" + e));
        var dialog = new OpenFileDialog
        {
            Title = Loc.Plain("ImagePath_Title"),
            Filter = patterns + "|" + patterns,
            InitialDirectory = folder ?? string.Empty,
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
