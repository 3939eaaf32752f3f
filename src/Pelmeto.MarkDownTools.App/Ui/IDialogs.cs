using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Every question, message and window the view models open; <see cref="WindowDialogs"/> shows them.</summary>
public interface IDialogs
{
    /// <summary>A folder, or null when cancelled.</summary>
    string? PickFolder(string? start);

    /// <summary>A Markdown file to open, or null.</summary>
    string? PickMarkdownFile(string? folder);

    /// <summary>A Markdown file to save to, or null.</summary>
    string? PickSaveMarkdownFile(string? folder, string fileName);

    /// <summary>Any file through <paramref name="filter"/>, or null.</summary>
    string? PickFile(string title, string filter, string? folder);

    void Error(string message);

    void Info(string message);

    /// <summary>Yes or no.</summary>
    bool Confirm(string question);

    /// <summary>Save, discard or cancel for unsaved changes.</summary>
    SaveChoice AskSave(string question);

    /// <summary>One line of text, or null when cancelled.</summary>
    string? Ask(string title, string prompt, string initial = "");

    /// <summary>A form of <paramref name="fields"/>. <paramref name="validate"/> returns the message that keeps OK
    /// disabled (null when valid); <paramref name="preview"/> returns a live text under the fields. Null when
    /// cancelled.</summary>
    FormValues? Form(string title, IReadOnlyList<FormField> fields,
        Func<FormValues, string?>? validate = null, Func<FormValues, string?>? preview = null,
        string? intro = null, string? note = null, string? okText = null);

    /// <summary>The changes to <paramref name="files"/> for review; the checked files when <paramref name="selectable"/>,
    /// null when cancelled or <paramref name="readOnly"/>.</summary>
    IReadOnlyList<PreviewFile>? Preview(string title, IReadOnlyList<PreviewFile> files, IReadOnlyList<string> messages,
        bool selectable = false, bool readOnly = false, string? okText = null);

    /// <summary>One heading to link to, or null.</summary>
    ReferenceTarget? PickReference(IReadOnlyList<ReferenceTarget> targets);

    /// <summary>Edits (or with <paramref name="renderOnly"/> only renders) a draw.io figure.</summary>
    (DiagramResult Result, string? Error) Diagram(string path, bool renderOnly);

    /// <summary>The AI prompt window over the shown text; null when cancelled.</summary>
    AiPromptResult? AiPrompt(string? documentName, string? text);

    void ShowAiSettings();

    void ShowProfiles(Action changed);

    void ShowTemplates(Action changed, Func<string?> currentDocumentText);

    /// <summary>True when the settings were saved.</summary>
    bool ShowSettings();

    void ShowSetup(bool firstStart);

    /// <summary>The new effective shortcuts, or null when cancelled.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>>? EditShortcuts(
        IReadOnlyDictionary<string, IReadOnlyList<string>> current, IReadOnlySet<string> editorKeys);

    void ShowText(string title, string text);

    /// <summary>Opens a file or address with its program; throws Win32Exception or InvalidOperationException when
    /// that fails.</summary>
    void OpenWithShell(string target);

    /// <summary>Opens the help page named <paramref name="key"/>; false when there is none or it cannot open.</summary>
    bool OpenHelpLink(string? key);

    void ShowAbout();
}
