using System.ComponentModel;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// The Templates window. It refuses to let the window close with unsaved template edits.
/// </summary>
public partial class TemplateWindow : Window
{
    private readonly TemplateViewModel _vm;
    private bool _updating;

    public TemplateWindow(TemplateViewModel vm)
    {
        InitializeComponent();
        WindowFit.Apply(this);
        _vm = vm;
        DataContext = vm;
        TextEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("MarkDown");   // Markdown highlighting
        TextEditor.Options.HighlightCurrentLine = true;
        SearchPanel.Install(TextEditor.TextArea);                                                 // Ctrl+F on the template
        TextEditor.TextChanged += (_, _) =>
        {
            // Skipped while ShowText is pushing view model text in, which would otherwise echo
            // back as a user edit.
            if (!_updating) _vm.Text = TextEditor.Text;
        };
        vm.PropertyChanged += OnViewModelChanged;
        vm.Load();
        ShowText();
        Closing += OnClosing;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Text is mirrored; other properties reach the window through bindings.
        if (e.PropertyName == nameof(TemplateViewModel.Text)) ShowText();
    }

    /// <summary>The editor text follows the view model's Text (loaded, reset or created); the view model itself follows
    /// the editor through the TextChanged handler above.</summary>
    private void ShowText()
    {
        // Unchanged text is left alone, so typing echoed through Text keeps the caret, scroll and
        // undo history.
        if (TextEditor.Text == _vm.Text) return;
        _updating = true;
        try
        {
            TextEditor.Document.Text = _vm.Text;
            // Undo must not cross into the previous template's text.
            TextEditor.Document.UndoStack.ClearAll();
            TextEditor.ScrollToHome();
        }
        finally { _updating = false; }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A Cancel answer, or a failed save, keeps the window open.
        if (!_vm.CanClose()) e.Cancel = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
