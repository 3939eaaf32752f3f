/*
 * Copies an AppSettings snapshot into observable fields for the settings dialog, and ToSettings
 * builds a new snapshot from them with record `with` copies, leaving the one passed in unchanged.
 * Viewer content and markdown-it flags are held as OptionRow lists keyed by name, and ToSettings
 * reads them back by those same names. Changing TemplatesFolder re-lists the templates through
 * TemplateLocator and updates HasTemplates. Save persists the built snapshot through AppState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Backs the settings dialog; returns a new snapshot rather than mutating.</summary>
public sealed partial class SettingsViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The base for every `with` copy in ToSettings, so any setting the dialog does not expose
    /// carries over. It is also the reference for LanguageChanged and the fallback for an
    /// unparseable margin.
    /// </summary>
    private readonly AppSettings _original;

    /// <summary>
    /// Backing fields are set directly, so no change notifications or generated change hooks fire
    /// while the dialog state is being filled.
    /// </summary>
    public SettingsViewModel(AppSettings settings)
    {
        _original = settings;
        _uiLanguage = settings.UiLanguage;
        _editor = settings.Editor;

        _author = settings.NewDocument.Author;
        _web = settings.NewDocument.Web;
        _mail = settings.NewDocument.Mail;
        _version = settings.NewDocument.Version;
        _documentLanguage = settings.NewDocument.Language;
        _addResourcesFolder = settings.NewDocument.AddResourcesFolder;

        _templatesFolder = settings.TemplatesFolder;
        // The backing field was assigned directly above, so OnTemplatesFolderChanged never fired
        // and the list must be filled here. This has to come after that assignment, because
        // RefreshTemplates reads TemplatesFolder. Templates is already usable at this point since
        // property initializers run before the constructor body.
        RefreshTemplates();

        _theme = settings.Viewer.Theme;
        _width = settings.Viewer.Width;
        Content = new ObservableCollection<OptionRow>(ContentOptions(settings.Viewer.Content));
        Compiler = new ObservableCollection<OptionRow>(CompilerOptions(settings.Viewer.MarkdownIt));

        _paper = settings.Pdf.Paper;
        _landscape = settings.Pdf.Landscape;
        // The margin is edited as text in the current culture, and ToSettings parses it with that
        // same culture; under a German culture 12.5 shows as "12,5".
        _marginMm = settings.Pdf.MarginMm.ToString(CultureInfo.CurrentCulture);
        _headerAndFooter = settings.Pdf.HeaderAndFooter;
        _backgrounds = settings.Pdf.Backgrounds;
        _alerts = settings.Preview.Alerts;
        _containers = settings.Preview.Containers;
        _copyCodeInPreview = settings.Preview.CopyCodeInPreview;
        _copyCodeInExport = settings.Preview.CopyCodeInExport;
    }

    /// <summary>Options offered in the UI language dropdown (empty = system).</summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new(string.Empty, Loc.T("Settings_LangSystem")),
        new("de", "Deutsch"),
        new("en", "English"),
    ];

    public string SettingsFile => Loc.F("Settings_File", AppState.Store.Path);

    public string AppTemplatesFolder =>
        Loc.F("Settings_AppTemplates", TemplateLocator.AppTemplatesFolder(AppContext.BaseDirectory));

    /// <summary>
    /// NotifyPropertyChangedFor raises a change for LanguageChanged on every UiLanguage change, so
    /// anything bound to it updates too.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LanguageChanged))]
    private string _uiLanguage;

    /// <summary>
    /// The comparison ignores case, so "DE" against a stored "de" does not count as a change.
    /// </summary>
    public bool LanguageChanged =>
        !string.Equals(UiLanguage, _original.UiLanguage, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ToSettings trims whitespace and then surrounding double quotes, so a pasted
    /// "C:\Tools\ed.exe" is stored without the quotes.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _editor;

    /// <summary>
    /// ToSettings copies Theme and Width as they are, without checking them against these lists.
    /// </summary>
    public IReadOnlyList<string> ThemeChoices => ViewerSettings.Themes;
    public IReadOnlyList<string> WidthChoices => ViewerSettings.Widths;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _author;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _web;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _mail;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _version;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _documentLanguage;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _addResourcesFolder;
    /// <summary>
    /// Setting this through the generated property runs OnTemplatesFolderChanged. ToSettings stores
    /// AppSettings.DefaultTemplatesFolder when the value is empty or whitespace.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _templatesFolder;
    /// <summary>
    /// Only RefreshTemplates sets this; it is true when the last listing found at least one
    /// template.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _hasTemplates;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _theme;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _width;
    /// <summary>
    /// Both row lists are built once in the constructor; ToSettings looks up each flag by the same
    /// names that ContentOptions and CompilerOptions use.
    /// </summary>
    public ObservableCollection<OptionRow> Content { get; }
    public ObservableCollection<OptionRow> Compiler { get; }

    public IReadOnlyList<string> PaperChoices => PdfSettings.Papers;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _paper;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _landscape;
    /// <summary>
    /// In ToSettings, a value that parses is clamped to 0..50, so "80" becomes 50 and "-3" becomes
    /// 0. Text that does not parse, such as "abc", keeps the original margin.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _marginMm;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _headerAndFooter;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _backgrounds;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _alerts;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _containers;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _copyCodeInPreview;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _copyCodeInExport;

    /// <summary>
    /// These names must match the strings passed to Opt in ToSettings, because Opt throws when a
    /// name is missing.
    /// </summary>
    private static IEnumerable<OptionRow> ContentOptions(ViewerContentSettings c)
        => [ new("autoreload", c.Autoreload), new("emoji", c.Emoji), new("mathjax", c.Mathjax),
             new("mermaid", c.Mermaid), new("syntax", c.Syntax), new("toc", c.Toc) ];

    /// <summary>
    /// The order here is the order in which the rows appear in the Compiler collection.
    /// </summary>
    private static IEnumerable<OptionRow> CompilerOptions(MarkdownItSettings m)
        => [ new("breaks", m.Breaks), new("html", m.Html), new("linkify", m.Linkify),
             new("typographer", m.Typographer), new("xhtmlOut", m.XhtmlOut), new("abbr", m.Abbr),
             new("attrs", m.Attrs), new("cjk", m.Cjk), new("deflist", m.Deflist),
             new("footnote", m.Footnote), new("ins", m.Ins), new("mark", m.Mark),
             new("sub", m.Sub), new("sup", m.Sup), new("tasklists", m.Tasklists) ];

    /// <summary>
    /// First throws InvalidOperationException when no row has the name. With duplicate names only
    /// the first row counts. Names are compared ordinally and with case, so "xhtmlOut" and
    /// "xhtmlout" are different.
    /// </summary>
    private bool Opt(IEnumerable<OptionRow> rows, string name) =>
        rows.First(r => r.Name == name).Enabled;

    /// <summary>New settings snapshot from the dialog state.</summary>
    public AppSettings ToSettings() => _original with
    {
        UiLanguage = UiLanguage.Trim(),
        Editor = Editor.Trim().Trim('"'),
        TemplatesFolder = string.IsNullOrWhiteSpace(TemplatesFolder)
            ? AppSettings.DefaultTemplatesFolder
            : TemplatesFolder.Trim(),
        Viewer = _original.Viewer with
        {
            Theme = Theme,
            Width = Width,
            Content = new ViewerContentSettings
            {
                Autoreload = Opt(Content, "autoreload"),
                Emoji = Opt(Content, "emoji"),
                Mathjax = Opt(Content, "mathjax"),
                Mermaid = Opt(Content, "mermaid"),
                Syntax = Opt(Content, "syntax"),
                Toc = Opt(Content, "toc"),
            },
            MarkdownIt = _original.Viewer.MarkdownIt with
            {
                Breaks = Opt(Compiler, "breaks"),
                Html = Opt(Compiler, "html"),
                Linkify = Opt(Compiler, "linkify"),
                Typographer = Opt(Compiler, "typographer"),
                XhtmlOut = Opt(Compiler, "xhtmlOut"),
                Abbr = Opt(Compiler, "abbr"),
                Attrs = Opt(Compiler, "attrs"),
                Cjk = Opt(Compiler, "cjk"),
                Deflist = Opt(Compiler, "deflist"),
                Footnote = Opt(Compiler, "footnote"),
                Ins = Opt(Compiler, "ins"),
                Mark = Opt(Compiler, "mark"),
                Sub = Opt(Compiler, "sub"),
                Sup = Opt(Compiler, "sup"),
                Tasklists = Opt(Compiler, "tasklists"),
            },
        },
        Preview = _original.Preview with
        {
            Alerts = Alerts,
            Containers = Containers,
            CopyCodeInPreview = CopyCodeInPreview,
            CopyCodeInExport = CopyCodeInExport,
        },
        Pdf = new PdfSettings
        {
            Paper = Paper,
            Landscape = Landscape,
            MarginMm = double.TryParse(MarginMm, NumberStyles.Float, CultureInfo.CurrentCulture,
                out var mm) ? Math.Clamp(mm, 0, 50) : _original.Pdf.MarginMm,
            HeaderAndFooter = HeaderAndFooter,
            Backgrounds = Backgrounds,
        },
        NewDocument = _original.NewDocument with
        {
            Author = Author.Trim(),
            Web = Web.Trim(),
            Mail = Mail.Trim(),
            Version = Version.Trim(),
            Language = DocumentLanguage.Trim(),
            AddResourcesFolder = AddResourcesFolder,
        },
    };

    /// <summary>
    /// Builds a fresh snapshot and passes it to AppState.Save; the view model and _original stay as
    /// they were.
    /// </summary>
    public void Save() => AppState.Save(ToSettings());

    /// <summary>Reloads the template list when the templates folder changes.</summary>
    partial void OnTemplatesFolderChanged(string value) => RefreshTemplates();

    /// <summary>
    /// Rebuilds the list in place, so the Templates collection object stays the same for anything
    /// bound to it.
    /// </summary>
    private void RefreshTemplates()
    {
        Templates.Clear();
        // The locator is given both the user folder from the dialog and the folder under the
        // application base directory, so templates from both are listed.
        var locator = new TemplateLocator(TemplatesFolder, TemplateLocator.AppTemplatesFolder(AppContext.BaseDirectory));
        foreach (var info in locator.List())
        {
            // Any source other than User is labelled with the app text.
            var origin = info.Source == TemplateSource.User ? Loc.T("Settings_TemplateUser") : Loc.T("Settings_TemplateApp");
            Templates.Add(new TemplateRow(info.Name, origin, info.Path));
        }
        // This runs after the loop so HasTemplates matches the finished list.
        HasTemplates = Templates.Count > 0;
    }

    /// <summary>
    /// Set by a property initializer, so it exists before the constructor body calls
    /// RefreshTemplates.
    /// </summary>
    public ObservableCollection<TemplateRow> Templates { get; } = [];
}

/// <summary>A named option with a checkbox value.</summary>
public sealed partial class OptionRow(string name, bool enabled) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The key Opt looks up; it cannot change after construction.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// Observable so that toggling a checkbox raises a change notification; ToSettings reads the
    /// current value.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _enabled = enabled;
}
