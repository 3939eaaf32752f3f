// Stand-in for AvalonEdit's text model (ICSharpCode.AvalonEdit.Document): the document text with its
// lines and offsets, replace/insert, and an undo stack with the original-file flag. Only the members
// the app uses; written from the app's calls.
using System.ComponentModel;

[assembly: System.Windows.Markup.XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A line and column, both 1-based.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>The editable text of one editor buffer.</summary>
public sealed class TextDocument
{
    private string _text = string.Empty;
    private List<int>? _lineStarts;

    public TextDocument() => UndoStack = new UndoStack(this);

    /// <summary>The whole text. Setting it replaces everything and clears the undo history.</summary>
    public string Text
    {
        get => _text;
        set
        {
            Replace(0, _text.Length, value ?? string.Empty);
            UndoStack.ClearAll();
        }
    }

    public int TextLength => _text.Length;

    /// <summary>Number of lines; an empty document has one.</summary>
    public int LineCount => LineStarts.Count;

    public UndoStack UndoStack { get; }

    /// <summary>Raised after every change of the text.</summary>
    public event EventHandler? TextChanged;

    /// <summary>Raised after every change, with offset, removed and inserted length.</summary>
    internal event Action<int, int, int>? Changed;

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Replace(int offset, int length, string text) => Apply(offset, length, text ?? string.Empty, record: true);

    internal void Apply(int offset, int length, string text, bool record)
    {
        CheckRange(offset, length);
        var removed = _text.Substring(offset, length);
        if (removed == text) return;
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        _lineStarts = null;
        if (record) UndoStack.Push(new TextChange(offset, removed, text));
        Changed?.Invoke(offset, length, text.Length);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public DocumentLine GetLineByNumber(int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, LineCount);
        return new DocumentLine(this, number);
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, _text.Length);
        var index = LineStarts.BinarySearch(offset);
        return new DocumentLine(this, (index >= 0 ? index : ~index - 1) + 1);
    }

    /// <summary>The offset of a location, the column clamped to its line.</summary>
    public int GetOffset(TextLocation location)
    {
        var line = GetLineByNumber(Math.Clamp(location.Line, 1, LineCount));
        return line.Offset + Math.Clamp(location.Column - 1, 0, line.Length);
    }

    internal List<int> LineStarts => _lineStarts ??= FindLineStarts(_text);

    /// <summary>Length of the line's text without its delimiter.</summary>
    internal int LineLength(int number)
    {
        var start = LineStarts[number - 1];
        var end = number < LineStarts.Count ? LineStarts[number] : _text.Length;
        // The delimiter is \r\n, \n or \r.
        if (end > start && number < LineStarts.Count)
            end -= end - 1 > start && _text[end - 1] == '\n' && _text[end - 2] == '\r' ? 2 : 1;
        return end - start;
    }

    private static List<int> FindLineStarts(string text)
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if (text[i] is '\r' or '\n') starts.Add(i + 1);
        }
        return starts;
    }

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"{offset}+{length} is outside 0..{_text.Length}");
    }
}

/// <summary>One line of a document, as it stands when asked for.</summary>
public sealed class DocumentLine
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document, int number)
    {
        _document = document;
        LineNumber = number;
        Offset = document.LineStarts[number - 1];
        Length = document.LineLength(number);
    }

    /// <summary>1-based.</summary>
    public int LineNumber { get; }

    public int Offset { get; }

    /// <summary>Length without the line break.</summary>
    public int Length { get; }

    public int EndOffset => Offset + Length;

    public DocumentLine? PreviousLine => LineNumber > 1 ? new DocumentLine(_document, LineNumber - 1) : null;

    public DocumentLine? NextLine => LineNumber < _document.LineCount ? new DocumentLine(_document, LineNumber + 1) : null;
}

internal sealed record TextChange(int Offset, string Removed, string Inserted);

/// <summary>Undo and redo of a document's changes, and whether it stands as loaded or saved.</summary>
public sealed class UndoStack : INotifyPropertyChanged
{
    private readonly TextDocument _document;
    private readonly List<TextChange> _undo = [];
    private readonly List<TextChange> _redo = [];
    /// <summary>Undo depth at which the text is the original file; -1 when no longer reachable.</summary>
    private int _originalAt;
    private bool _isOriginalFile = true;

    internal UndoStack(TextDocument document) => _document = document;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the text is the one last marked as the file's content.</summary>
    public bool IsOriginalFile => _isOriginalFile;

    public void MarkAsOriginalFile()
    {
        _originalAt = _undo.Count;
        Update();
    }

    /// <summary>Forgets undo and redo; a text that differs from the original stays so.</summary>
    public void ClearAll()
    {
        _undo.Clear();
        _redo.Clear();
        _originalAt = _isOriginalFile ? 0 : -1;
        Update();
    }

    public void Undo() => Move(_undo, _redo, undo: true);

    public void Redo() => Move(_redo, _undo, undo: false);

    private void Move(List<TextChange> from, List<TextChange> to, bool undo)
    {
        if (from.Count == 0) return;
        var change = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(change);
        if (undo) _document.Apply(change.Offset, change.Inserted.Length, change.Removed, record: false);
        else _document.Apply(change.Offset, change.Removed.Length, change.Inserted, record: false);
        Update();
    }

    internal void Push(TextChange change)
    {
        // A new change after undoing past the original drops the way back to it.
        if (_originalAt > _undo.Count) _originalAt = -1;
        _undo.Add(change);
        _redo.Clear();
        Update();
    }

    private void Update()
    {
        var original = _undo.Count == _originalAt;
        if (original == _isOriginalFile) return;
        _isOriginalFile = original;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOriginalFile)));
    }
}
