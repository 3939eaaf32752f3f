using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>One row of the template list: the <see cref="TemplateLocator"/> entry, whether a user copy is
/// overriding the built-in one, and whether the program ships a version of it.</summary>
public sealed record TemplateListRow(TemplateInfo Info, bool OverridesApp, bool HasAppVersion = false)
{
    public string FileName => Info.Name;

    /// <summary>True for the preset document-type templates, shown with a marker so they are easy to tell apart from the
    /// ordinary templates.</summary>
    public bool IsType => TemplateLocator.IsTypeTemplate(Info.Name);

    /// <summary>The plain display name, with the built-in / modified markers.</summary>
    public string Display => TemplateLocator.DisplayName(FileName) + (IsType ? "  " + Loc.T("Template_TypeMark") : "")
                                                             + (Info.Source == TemplateSource.App ? "  " + Loc.T("Profile_BuiltIn")
                                                                : OverridesApp ? "  " + Loc.T("Profile_Customized") : "");
}

/// <summary>
/// The Templates window: a list of the templates with their source, their content in a Markdown editor, and Save /
/// New / Duplicate / Delete / Open folder commands.
/// </summary>
public sealed partial class TemplateViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly Action _changed;
    private readonly Func<string?> _currentDocumentText;

    public TemplateViewModel(IDialogs dialogs, Action changed, Func<string?> currentDocumentText)
    {
        _dialogs = dialogs;
        _changed = changed;
        _currentDocumentText = currentDocumentText;
    }

    private static TemplateLocator Store => Host.AppState.Templates;

    public ObservableCollection<TemplateListRow> Templates { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(Info), nameof(IsModified))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(DuplicateCommand), nameof(SaveCommand))]
    private TemplateListRow? _selected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModified))]
    private string _text = "";

    private string _loadedText = "";
    private bool _reverting;

    public bool HasSelection => Selected is not null;

    public bool IsModified => Selected is not null && Text != _loadedText;

    /// <summary>The source description plus the file it was loaded from.</summary>
    public string Info => Selected is { } row
        ? (row.IsType ? Loc.T("Template_InfoType") + " " : "")
          + (row.Info.Source == TemplateSource.App ? Loc.T("Template_InfoBuiltIn") : (row.HasAppVersion ? Loc.F("Template_InfoCopy", row.Info.Path) : Loc.F("Template_InfoUser", row.Info.Path))) : "";

    /// <summary>Where new and customized templates go.</summary>
    public string FolderText => Loc.F("Template_Folder", Store.UserFolder);

    // ----- loading and navigation -----

    public void Load(string? select = null)
    {
        // Make sure the templates exist first.
        MainViewModel.SeedTemplates();
        // Keeps the current template selected across a reload unless a name is given; the match
        // ignores case, and if it is gone the first row is taken.
        select ??= Selected?.FileName;
        // Clearing the list drops the bound selection to null; the flag keeps that from being
        // treated as a user switch.
        _reverting = true;                                   // clearing and repopulating is not a user edit
        Templates.Clear();
        try
        {
            foreach (var info in Store.ListAll())
                Templates.Add(new TemplateListRow(info, info.Source == TemplateSource.User && Store.IsCustomized(info.Name), Store.HasAppTemplate(info.Name)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* an unreadable folder: show what loads */ }
        _reverting = false;
        // Reached even when listing fails part way, so the rows that did load still get a
        // selection.
        Selected = Templates.FirstOrDefault(r => string.Equals(r.FileName, select, StringComparison.OrdinalIgnoreCase))
                   ?? Templates.FirstOrDefault();
    }

    private bool AskSave(TemplateListRow row)
    {
        switch (_dialogs.AskSave(Loc.F("Template_SaveQuestion", TemplateLocator.DisplayName(row.FileName))))
        {
            // Returns false when the write fails, so the caller keeps the edits instead of losing
            // them. The rows are rebuilt once the current switch is done, so the saved row shows
            // the stored file.
            case SaveChoice.Save:
                if (!SaveAs(row.FileName, Text)) return false;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Load());
                return true;
            case SaveChoice.Discard:  return true;
            // Cancel and any other answer stop the action that asked.
            default:                  return false;
        }
    }

    /// <summary>Called when the window closes; true if there is nothing unsaved.</summary>
    public bool CanClose() => Selected is null || !IsModified || AskSave(Selected);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Save()
    {
        if (Selected is not { } row) return;
        if (!SaveAs(row.FileName, Text)) return;
        // Reloading refreshes the customized markers and resets the baseline, which clears
        // IsModified.
        Load(row.FileName);
    }

    /// <summary>Writes a template and reports the change.</summary>
    private bool SaveAs(string fileName, string text)
    {
        try
        {
            Store.Save(fileName, text);
            _changed();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _dialogs.Error(ex.Message);
            return false;
        }
    }

    // ----- commands -----

    [RelayCommand]
    private void New()
    {
        // Unsaved edits are settled before the dialog, since the new template becomes the
        // selection.
        if (Selected is { } cur && IsModified && !AskSave(cur)) return;
        var current = _currentDocumentText();
        var sources = new List<(string, string)> { ("skeleton", Loc.T("Template_SourceSkeleton")), ("empty", Loc.T("Template_SourceEmpty")) };
        // "current" is offered only when the host has a document open, i.e. the delegate returned
        // non-null.
        if (current is not null) sources.Add(("current", Loc.T("Template_SourceCurrent")));   // the editor's current document
        var values = _dialogs.Form(Loc.T("Template_NewTitle"), new FormField[]
        {
            new TextField("name", Loc.T("Template_NamePrompt"), ""),
            new ChoiceField("source", Loc.T("Template_Source"), sources, "skeleton"),
        }, f => ValidateNewName(f.Text("name")));
        if (values is null) return;
        var text = values.Text("source") switch
        {
            "current" => current ?? "",
            "empty" => "",
            _ => Skeleton(),
        };
        Create(values.Text("name"), text);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Duplicate()
    {
        if (Selected is null) return;
        var name = _dialogs.Ask(Loc.F("Template_DuplicateTitle", TemplateLocator.DisplayName(Selected.FileName)),
                                Loc.T("Template_NamePrompt"), Loc.F("Profile_CopyName", TemplateLocator.DisplayName(Selected.FileName)));
        if (name is null) return;
        var error = ValidateNewName(name);
        if (error is not null) { _dialogs.Error(error); return; }
        // Duplicates the editor text, including unsaved edits, not the file on disk.
        Create(name, Text);
    }

    private void Create(string name, string text)
    {
        var file = TemplateLocator.FileNameFor(name);
        // Dropping the selection without prompting: the caller has already handled or carried over
        // the edits.
        var previous = Selected;
        _reverting = true;
        Selected = null;
        _reverting = false;
        // If the write fails the previous selection comes back as it was, with the editor text.
        if (SaveAs(file, text)) Load(file);
        else { _reverting = true; Selected = previous; _reverting = false; }
    }

    private static string Skeleton()
    {
        // The first type template serves as the skeleton; a missing or unreadable one gives an
        // empty template.
        var type = Store.Find(TemplateLocator.TypeTemplateNames[0]);
        try { return type is null ? "" : File.ReadAllText(type.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Null when the name is usable; otherwise the message.</summary>
    private static string? ValidateNewName(string name)
    {
        var file = TemplateLocator.FileNameFor(name);
        var problem = TemplateLocator.ValidateFileName(file);
        // An empty or blank name gets the clearer "name required" message instead of the generic
        // file-name problem.
        if (problem is not null) return string.IsNullOrWhiteSpace(name) ? Loc.T("Template_NameRequired") : problem;
        return Store.Find(file) is null ? null : Loc.F("Template_Exists", name.Trim());
    }

    /// <summary>
    /// A user template with a built-in twin can be deleted only while it is customized, and that
    /// delete acts as a reset to the built-in one.
    /// </summary>
    private bool CanDeleteSelected => Selected is { Info.Source: TemplateSource.User } row
                                      && (!row.HasAppVersion || row.OverridesApp);

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private void Delete()
    {
        if (Selected is not { } row) return;
        var display = TemplateLocator.DisplayName(row.FileName);
        if (!_dialogs.Confirm(row.OverridesApp ? Loc.F("Template_ResetConfirm", display) : Loc.F("Template_DeleteConfirm", display))) return;
        try
        {
            Store.Delete(row.FileName);
            _reverting = true;
            Selected = null;
            _reverting = false;
            // After a reset the same name is reselected, now showing the built-in version; after a
            // plain delete the first row is taken.
            Load(row.OverridesApp ? row.FileName : null);
            _changed();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The folder is created first so the shell always has something to open.
        Directory.CreateDirectory(Store.UserFolder);
        _dialogs.OpenWithShell(Store.UserFolder);
    }

    partial void OnSelectedChanged(TemplateListRow? oldValue, TemplateListRow? newValue)
    {
        // Programmatic reselection (load, create, delete, revert) sets _reverting so it neither
        // asks to save nor reloads the file mid-change.
        if (_reverting) return;
        // Only a switch between two different templates with unsaved edits asks; reselecting the
        // same file or clearing the selection never prompts.
        if (oldValue is not null && newValue is not null && oldValue.FileName != newValue.FileName
            && Text != _loadedText && !AskSave(oldValue))
        {
            // The list has already moved to the new row, so the old one is put back on a later
            // dispatcher turn; setting it here, inside the change notification, would not reach
            // the ListBox.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _reverting = true;
                Selected = Templates.FirstOrDefault(r => r.FileName == oldValue.FileName);
                _reverting = false;
            });
            return;
        }
        // The baseline is the file on disk, so IsModified compares the editor against what was
        // last read or saved; an unreadable file gives an empty baseline plus an error.
        try { _loadedText = newValue is null ? "" : File.ReadAllText(newValue.Info.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _loadedText = ""; _dialogs.Error(ex.Message); }
        Text = _loadedText;
        // Text may not change when two files hold the same text, so IsModified is raised here
        // regardless.
        OnPropertyChanged(nameof(IsModified));
    }
}
