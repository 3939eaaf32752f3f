using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;
using Pelmeto.MarkDownTools.App.Ai;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.Core.Snippets;
using Pelmeto.MarkDownTools.Windows.Ai;
using Pelmeto.MarkDownTools.Windows.Integration;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>The dialogs of <see cref="IDialogs"/> as WPF windows, each owned by the window that is active when it
/// opens (a modal dialog may ask its own questions), else by the main window.</summary>
public sealed class WindowDialogs : IDialogs
{
    /// <summary>The name the AI keys are protected under; fixed, so stored keys stay readable across versions.</summary>
    private const string AiAppName = "ZENMETRA MarkDown";

    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

    private static T Owned<T>(T window) where T : Window
    {
        if (Owner is { } owner && !ReferenceEquals(owner, window) && owner.IsLoaded)
            window.Owner = owner;
        return window;
    }

    private static MessageBoxResult Message(string text, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner is { IsLoaded: true } owner
            ? MessageBox.Show(owner, text, Loc.T("AppTitle"), buttons, image)
            : MessageBox.Show(text, Loc.T("AppTitle"), buttons, image);

    public string? PickFolder(string? start)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("Dialog_SelectFolder") };
        if (Directory.Exists(start)) dialog.InitialDirectory = start;
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    public string? PickMarkdownFile(string? folder) => PickFile(null, "Markdown (*.md)|*.md", folder);

    public string? PickSaveMarkdownFile(string? folder, string fileName)
    {
        var dialog = new SaveFileDialog { Filter = "Markdown (*.md)|*.md", DefaultExt = ".md", FileName = fileName };
        if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public string? PickFile(string? title, string filter, string? folder)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        if (title != null) dialog.Title = title;
        if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    public void Error(string message) => Message(message, MessageBoxButton.OK, MessageBoxImage.Error);

    public void Info(string message) => Message(message, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool Confirm(string question) =>
        Message(question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public SaveChoice AskSave(string question) =>
        Message(question, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => SaveChoice.Save,
            MessageBoxResult.No => SaveChoice.Discard,
            _ => SaveChoice.Cancel,
        };

    public string? Ask(string title, string prompt, string initial = "") =>
        Form(title, [new TextField("text", prompt, initial)])?.Text("text");

    public FormValues? Form(string title, IReadOnlyList<FormField> fields,
        Func<FormValues, string?>? validate = null, Func<FormValues, string?>? preview = null,
        string? intro = null, string? note = null, string? okText = null)
    {
        var window = Owned(new FormWindow(title, fields, validate, preview, intro, note, okText));
        return window.ShowDialog() == true ? window.Values : null;
    }

    public IReadOnlyList<PreviewFile>? Preview(string title, IReadOnlyList<PreviewFile> files, IReadOnlyList<string> messages,
        bool selectable = false, bool readOnly = false, string? okText = null) =>
        ChangePreviewWindow.Show(Owner, title, files, messages, selectable, readOnly, okText);

    /// <summary>The headings as one dropdown, indented by depth; the value is the index into the list.</summary>
    public ReferenceTarget? PickReference(IReadOnlyList<ReferenceTarget> targets)
    {
        var choices = targets.Select((t, i) => (i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            new string(' ', Math.Max(0, t.Depth - 1) * 3) + t.Text)).ToList();
        var form = Form(Loc.T("Ref_Title"), [new ChoiceField("target", Loc.T("Ref_Heading"), choices, "0")]);
        return form != null && int.TryParse(form.Text("target"), out var index) && index >= 0 && index < targets.Count
            ? targets[index] : null;
    }

    public (DiagramResult Result, string? Error) Diagram(string path, bool renderOnly)
    {
        var window = Owned(new DrawIoWindow(path, renderOnly));
        window.ShowDialog();
        return (window.Result, window.Error);
    }

    /// <summary>The host settings of the AI windows: the settings file beside settings.json, Markdown answers.</summary>
    private static AiOptions AiOptions => new()
    {
        AppName = AiAppName,
        SettingsPath = Path.Combine(Path.GetDirectoryName(AppState.Store.Path) ?? string.Empty, "ai.json"),
        ResultExtractor = AiMarkdown.Extract,
        CodeLanguages = ["markdown", "md"],
    };

    public AiPromptResult? AiPrompt(string? documentName, string? text)
    {
        var window = Owned(new AiPromptWindow(AiOptions, new AiPromptWindowOptions
        {
            Title = Loc.Plain("Sc_AiPrompt"),
            Context = text,
            ContextName = documentName ?? string.Empty,
            Highlighting = HighlightingManager.Instance.GetDefinition("MarkDown"),
            Actions = AiActions.For(text != null),
            WrapResult = true,
        }));
        return window.ShowDialog() == true && window.ChosenAction is { } action
            ? new AiPromptResult(action.Id, window.Code) : null;
    }

    public void ShowAiSettings() => Owned(new AiSettingsWindow(AiOptions)).ShowDialog();

    public void ShowProfiles(Action changed) =>
        Owned(new ProfileWindow(new ProfileViewModel(this, changed))).ShowDialog();

    public void ShowTemplates(Action changed, Func<string?> currentDocumentText) =>
        Owned(new TemplateWindow(new TemplateViewModel(this, changed, currentDocumentText))).ShowDialog();

    public bool ShowSettings() => Owned(new SettingsWindow()).ShowDialog() == true;

    public void ShowSetup(bool firstStart) =>
        Owned(new SetupWindow(new SetupViewModel(this, InstallInfo.Read(null), firstStart))).ShowDialog();

    public IReadOnlyDictionary<string, IReadOnlyList<string>>? EditShortcuts(
        IReadOnlyDictionary<string, IReadOnlyList<string>> current, IReadOnlySet<string> editorKeys)
    {
        var window = Owned(new ShortcutsWindow(current, editorKeys));
        return window.ShowDialog() == true ? window.Result : null;
    }

    public void ShowText(string title, string text) => Owned(new TextWindow(title, text)).ShowDialog();

    public void OpenWithShell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    public bool OpenHelpLink(string? key)
    {
        if (AboutConfig.About.Link(key) is not { } link) return false;
        try
        {
            OpenWithShell(link);
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The about text of <see cref="AboutConfig.About"/>: product, version, licence state, third parties.</summary>
    public void ShowAbout() => ShowText(AboutConfig.About.Product, AboutConfig.About.ToString());
}
