using System.ComponentModel;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Gestionnaire de profils : choisir, modifier (thème et CSS), sauver,
/// dupliquer, créer, supprimer. Modal — comme les autres dialogues, le
/// profil est pris au pied de la lettre en fermant.
/// </summary>
public partial class ProfileWindow : Window
{
    private readonly ProfileViewModel _vm;
    private bool _updating;

    public ProfileWindow(ProfileViewModel vm)
    {
        InitializeComponent();
        WindowFit.Apply(this);

        _vm = vm;
        DataContext = vm;

        // Highlighting and options are set before the handler is attached, so the first text load
        // still goes through ShowCss.
        CssEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("CSS");
        CssEditor.Options.HighlightCurrentLine = true;
        CssEditor.TextChanged += (_, _) =>
        {
            // Suppressed while ShowCss writes the text, so loading a profile is not echoed back
            // into the view model.
            if (!_updating)
            {
                _vm.Css = CssEditor.Text;
            }
        };
        vm.PropertyChanged += OnViewModelChanged;

        vm.Load();
        // Le sélecteur ne déclenche pas PropertyChanged s'il désigne déjà la
        // ligne courante — l'éditeur est à remplir d'explicitement.
        ShowCss();
        Closing += OnClosing;
    }

    /// <summary>Bascule d'une sélection ou d'un reset : l'éditeur suit le profil.</summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProfileViewModel.Css))
        {
            ShowCss();
        }
    }

    private void ShowCss()
    {
        // Skipping equal text keeps the caret and undo history while the user types, since each
        // keystroke comes back here through Css.
        if (CssEditor.Text == _vm.Css)
        {
            return;
        }
        _updating = true;
        try
        {
            CssEditor.Document.Text = _vm.Css;
            // Undo is cleared so Ctrl+Z cannot bring back the previous profile's text.
            CssEditor.Document.UndoStack.ClearAll();
            CssEditor.ScrollToHome();
        }
        finally
        {
            _updating = false;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancelling keeps the window open when the user picks Cancel or a save fails.
        if (!_vm.CanClose())
        {
            e.Cancel = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
