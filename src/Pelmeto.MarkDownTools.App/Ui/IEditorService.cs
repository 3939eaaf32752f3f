using System.Collections.Generic;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>UI operations on the active editor that the ViewModel needs to request but
/// can't perform itself (text, selection, text insertion). The shell view implements
/// it against the AvalonEdit control.</summary>
public interface IEditorService
{
    /// <summary>The document's current text.</summary>
    string Text { get; }
    /// <summary>The current selection (empty string when there is none).</summary>
    string SelectedText { get; }
    /// <summary>Caret (selection) start offset in the current text.</summary>
    int SelectionStart { get; }
    /// <summary>Selection length; 0 means a plain caret.</summary>
    int SelectionLength { get; }
    /// <summary>Replaces the whole document text, then places the caret at
    /// <paramref name="caret"/>.</summary>
    void ApplyText(string text, int caret);

    /// <summary>
    /// Whether the editor is currently shown on screen.
    /// </summary>
    bool IsVisible { get; }
    /// <summary>Moves the caret to <paramref name="line"/> (1-based) and scrolls it
    /// into view.</summary>
    void GoToLine(int line);

    /// <summary>The line the caret is on in <paramref name="doc"/>'s text (1-based), or null
    /// when this editor isn't showing that document.</summary>
    int? CaretLine(DocumentViewModel doc);

    /// <summary>Replaces the whole document with <paramref name="text"/> in one step.
    /// The AI prompt's replace action uses it.</summary>
    void ReplaceAll(string text);
    /// <summary>Puts <paramref name="text"/> in at the caret, replacing a selection if
    /// there is one.</summary>
    void InsertAtCaret(string text);

    /// <summary>Changes just the run at <paramref name="offset"/> for length <paramref name="length"/> to
    /// <paramref name="text"/>, as one step you can undo.</summary>
    void ReplaceRange(int offset, int length, string text);

    /// <summary>Puts <paramref name="snippet"/> in where the caret is as a block; with
    /// <paramref name="blankLinesAround"/> it is set off by blank lines.</summary>
    void InsertBlockAtCaret(string snippet, bool blankLinesAround = false);

    /// <summary>Applies an inline style to what is selected; a <paramref name="color"/> is
    /// given for coloured text (none for the others).</summary>
    void FormatSelection(InlineStyle style, string? color = null);

    /// <summary>The keys this editor has bound, written as "Ctrl+B", "Ctrl+Z",
    /// "Ctrl+Shift+Z".</summary>
    IReadOnlySet<string> EditorKeys { get; }

    /// <summary>Opens the panel for finding text.</summary>
    void ShowSearch();

    /// <summary>Opens the same panel with the replace half showing.</summary>
    void ShowReplace();
}
