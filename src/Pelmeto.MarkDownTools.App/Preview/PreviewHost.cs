/*
 * Drives a WebView2 control that shows rendered Markdown. Page, asset and local-file requests on
 * the virtual host are answered from disk or from generated HTML, so nothing is fetched from a
 * real server. The host calls InitializeAsync (ShowAsync does it too), then ShowAsync to load a
 * document, then RenderAsync or the export methods, which run scripts in the page. The page
 * answers with JSON web messages; OnMessage completes the pending TaskCompletionSource for loads,
 * renders and exports and turns the other messages into events. Navigation, new-window requests
 * and the context menu are intercepted so links open through the host and the menu carries the
 * host's commands and image actions.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Figures;
using Pelmeto.MarkDownTools.Core.Preview;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.App.Preview;

/// <summary>Hosts the rendered-Markdown WebView2 preview: serves the page and local files over a
/// virtual host, renders the text into it, maps headings back to source lines, builds the
/// context menu and exports. Non-UI; raises events for its host.</summary>
public sealed class PreviewHost : IDisposable
{
    /// <summary>
    /// WPF control whose dispatcher queues every event raised from a context-menu item.
    /// </summary>
    private readonly WebView2 _view;
    /// <summary>
    /// Null until InitializeCoreAsync finishes; most public methods return early or do nothing
    /// while it is null.
    /// </summary>
    private CoreWebView2? _core;
    /// <summary>
    /// Cached initialization task, so concurrent or repeated InitializeAsync calls share one
    /// environment setup.
    /// </summary>
    private Task? _init;
    /// <summary>
    /// Full path of the shown document; OnNavigationStarting and OnResourceRequested compare
    /// request paths to it without regard to case.
    /// </summary>
    private string? _documentPath;
    /// <summary>
    /// True only once the page for _documentPath has reported "loaded" and was not invalidated
    /// meanwhile; scripts that need window.nafmd are skipped while it is false.
    /// </summary>
    private bool _pageLoaded;
    /// <summary>
    /// Bumped by InvalidatePage; ShowAsync compares it before and after a load to detect a page
    /// dropped mid-load.
    /// </summary>
    private int _pageVersion;
    /// <summary>
    /// Completed by the "loaded" message; replaced on each navigation.
    /// </summary>
    private TaskCompletionSource<bool>? _loaded;
    /// <summary>
    /// Completed by the "rendered" message with the broken links; replaced on each RenderAsync.
    /// </summary>
    private TaskCompletionSource<IReadOnlyList<string>>? _rendered;
    /// <summary>
    /// Completed by the "export" message, with the HTML or with an InvalidOperationException
    /// carrying the page's error text.
    /// </summary>
    private TaskCompletionSource<string>? _exported;
    /// <summary>
    /// Last image the page reported via "imagecontext"; ImageInfoAsync falls back to it when the
    /// page cannot describe the right-clicked image.
    /// </summary>
    private (string Source, int Index) _lastImage = (string.Empty, 0);

    /// <summary>Context-menu commands the host adds to the preview context menu.</summary>
    public IReadOnlyList<(string Id, string Header)> ContextCommands { get; set; } =
    [
        ("html", "Export as HTML"),
        ("pdf", "Export as PDF"),
        ("edge", "Open in Edge"),
        ("reload", "Reload"),
    ];

    /// <summary>
    /// Only stores the control; nothing is wired until InitializeAsync runs.
    /// </summary>
    public PreviewHost(WebView2 view) => _view = view;

    /// <summary>
    /// Upper bound for ShowAsync's wait on the "loaded" message; WaitAsync throws TimeoutException
    /// when it passes.
    /// </summary>
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared bound for RenderAsync and ExportHtmlAsync waits.
    /// </summary>
    private static readonly TimeSpan RenderTimeout = TimeSpan.FromSeconds(90);

    /// <summary>Name of the built-in 'More tools' submenu.</summary>
    private const string MoreToolsMenu = "moreTools";

    /// <summary>The built-in browser items the Preview never offers.</summary>
    private static readonly string[] HiddenMenuItems =
    [
        "back", "forward", "reload", "saveAs", "print", "share", "webCapture", "createQrCode",
        "sendTabToDevices", "openLinkInNewWindow", "saveLinkAs", "saveImageAs", "saveMediaAs",
        "emoji", "writingDirection", "magnifyImage",
    ];

    /// <summary>Whether the table of contents is shown.</summary>
    public bool ShowToc { get; private set; } = true;

    /// <summary>Supplies the current document text; without it the file is read from disk.</summary>
    public Func<string?>? TextSource { get; set; }

    /// <summary>Scrolls the preview to a document line.</summary>
    public async Task ScrollToLineAsync(double line, bool atEnd, int totalLines)
    {
        // Without a loaded page window.nafmd may not exist yet, so the scroll request is dropped
        // instead of queued.
        if (_core is null || !_pageLoaded) return;
        var js = string.Join(",",
            line.ToString("0.###", CultureInfo.InvariantCulture),
            atEnd ? "true" : "false",
            totalLines.ToString(CultureInfo.InvariantCulture));
        // The window.nafmd guard makes the call a no-op if the page script has not defined its
        // API.
        await _core.ExecuteScriptAsync($"window.nafmd && window.nafmd.scrollToLine({js})");
    }

    /// <summary>Style profile used for the page; null uses the one from the preview settings.</summary>
    public string? ProfileName { get; set; }

    /// <summary>Renders the current text into the loaded page and returns the broken links it reports.</summary>
    public async Task<IReadOnlyList<string>> RenderAsync()
    {
        // Returns no broken links rather than waiting when there is no page to render into.
        if (_core is null || _documentPath is null || !_pageLoaded) return [];

        // Text comes from TextSource when set and non-null, otherwise from the file on disk.
        var text = CurrentText();
        // A fresh source per call; a "rendered" message that arrives for an older render completes
        // whichever source is current. Continuations run asynchronously so the awaiting code does
        // not run inside the WebMessageReceived handler.
        _rendered = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Serializing the text yields a quoted, escaped JavaScript string literal.
        await _core.ExecuteScriptAsync($"window.nafmd.render({JsonSerializer.Serialize(text)})");
        // Throws TimeoutException if no "rendered" message arrives within RenderTimeout.
        return await _rendered.Task.WaitAsync(RenderTimeout);
    }

    /// <summary>Invalidates the loaded page so the next `ShowAsync` reloads it fresh.</summary>
    public void InvalidatePage()
    {
        // The next ShowAsync then navigates again even for the same path.
        _pageLoaded = false;
        // A ShowAsync already waiting on a load sees the changed version and treats its page as
        // dropped.
        _pageVersion++;
    }

    /// <summary>Asks the page for its HTML export and returns it.</summary>
    public async Task<string> ExportHtmlAsync()
    {
        // Must be set before the script runs so the "export" reply has a source to complete.
        _exported = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The page's promise reports back through postMessage either way, so a failed export
        // faults the task instead of leaving it to time out.
        await _core!.ExecuteScriptAsync(
            "window.nafmd.exportHtml().then(h => chrome.webview.postMessage({type:'export', html:h}), " +
            "e => chrome.webview.postMessage({type:'export', error:String(e)}))");
        // The page's error surfaces here as InvalidOperationException; no reply within
        // RenderTimeout gives TimeoutException.
        return await _exported.Task.WaitAsync(RenderTimeout);
    }

    /// <summary>Prints the preview to a PDF file through WebView2 and renders the page again afterwards.</summary>
    public async Task<bool> ExportPdfAsync(string target, PdfSettings pdf, string title)
    {
        // Called before the print settings are built, so the PDF is printed from the page after
        // this call.
        await _core!.ExecuteScriptAsync("window.nafmd.openDetails()");
        var settings = _core.Environment.CreatePrintSettings();
        // Paper size in inches, the unit WebView2 print settings use.
        var (width, height) = pdf.PaperInches();
        settings.PageWidth = width;
        settings.PageHeight = height;
        // Landscape only swaps orientation; width and height stay as PaperInches returned them.
        settings.Orientation = pdf.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
        // Millimetres to inches, clamped to 0–50 mm first: 10 mm gives about 0.394 in, 80 mm is
        // cut to 50 mm, about 1.97 in.
        var margin = Math.Clamp(pdf.MarginMm, 0, 50) / 25.4;
        // The same margin applies to all four sides.
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = margin;
        settings.ShouldPrintBackgrounds = pdf.Backgrounds;
        settings.ShouldPrintHeaderAndFooter = pdf.HeaderAndFooter;
        settings.HeaderTitle = title;
        // Only the file name, not the full path, goes into the footer field.
        settings.FooterUri = _documentPath is null ? string.Empty : Path.GetFileName(_documentPath);
        // The print result is kept, but an exception or timeout from the RenderAsync call that
        // follows replaces it.
        var ok = await _core.PrintToPdfAsync(target, settings);
        await RenderAsync();
        return ok;
    }

    /// <summary>Raised after each render with the internal hrefs that point at nothing.</summary>
    public event Action<IReadOnlyList<string>>? Rendered;
    /// <summary>Raised when a preview heading is selected, with its source line.</summary>
    public event Action<int>? HeadingActivated;
    /// <summary>
    /// Raised from OpenLocal for existing .md files linked from the page.
    /// </summary>
    public event Action<string>? OpenDocumentRequested;
    /// <summary>
    /// Raised for folder links, app-scheme links, and the containing folder of files whose type
    /// Windows marks as dangerous.
    /// </summary>
    public event Action<string>? OpenFolderRequested;
    /// <summary>
    /// Raised for links using the editor scheme, with the path they carry.
    /// </summary>
    public event Action<string>? OpenEditorRequested;
    /// <summary>
    /// Raised from page "scroll" messages with the source line and whether the view is at the end.
    /// </summary>
    public event Action<double, bool>? Scrolled;
    /// <summary>Raised when a context-menu command is chosen, with its id from `ContextCommands`.</summary>
    public event Action<string>? CommandRequested;
    /// <summary>Raised when "Show Original" is chosen on an image in the viewer.</summary>
    public event Action<string>? ImageRequested;
    /// <summary>Raised when a width preset, or custom value, is chosen. Null asks for a custom value.</summary>
    public event Action<string, int, int?>? ImageWidthRequested;
    /// <summary>Raised when the shadow entry is toggled, with the new state and whether the
    /// profile already shadows images.</summary>
    public event Action<string, int, bool, bool>? ImageShadowRequested;
    /// <summary>Raised when a drawio diagram is chosen for editing.</summary>
    public event Action<string>? DiagramEditRequested;
    /// <summary>
    /// Raised with the key name from page "key" messages.
    /// </summary>
    public event Action<string>? KeyPressed;
    /// <summary>
    /// Carries only the sign of the page's direction: -1, 0 or 1.
    /// </summary>
    public event Action<int>? ZoomRequested;

    /// <summary>Folder holding the viewer's local assets.</summary>
    public static string PreviewFolder =>
        Path.Combine(AppContext.BaseDirectory, "Preview");

    /// <summary>User-data folder of the WebView2 environment; machine-local by design.</summary>
    public static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pelmeto", "MarkDownTools", "WebView2");

    /// <summary>
    /// Set by ShowAsync before navigation finishes, so it can name a page that is still loading.
    /// </summary>
    public string? DocumentPath => _documentPath;

    /// <summary>The WebView2 runtime version, or null when the runtime is not installed.</summary>
    public static string? RuntimeVersion()
    {
        // Throws only when no runtime is found; that case becomes null so callers can test for it.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { return null; }
    }

    /// <summary>Creates the WebView2 environment once and hooks up the resource handler and events.</summary>
    public Task InitializeAsync()
    {
        // A faulted initialization stays cached, so later calls rethrow the same failure.
        return _init ??= InitializeCoreAsync();
    }

    /// <summary>Shows a document: swaps the URL in place when a page is already loaded,
    /// otherwise navigates and waits for the page; then renders.</summary>
    public async Task ShowAsync(string documentPath)
    {
        // Ensures _core exists before any branch uses it.
        await InitializeAsync();
        // Normalizing lets later comparisons with _documentPath match different spellings of the
        // same path.
        var path = Path.GetFullPath(documentPath);

        // Same page shell, new document: the URL is swapped with history.replaceState instead of
        // navigating, which keeps the loaded page and its script.
        if (_pageLoaded && _core is not null && !string.Equals(path, _documentPath, StringComparison.OrdinalIgnoreCase))
        {
            // Set before the script so resource requests that follow resolve against the new
            // document.
            _documentPath = path;
            // Serialized to quoted script literals so quotes or backslashes in paths cannot break
            // the script.
            var url = JsonSerializer.Serialize(PreviewPaths.ToUrl(path));
            var title = JsonSerializer.Serialize(Path.GetFileNameWithoutExtension(path));
            // Both the page and the table of contents scroll back to the top, as they would after
            // a fresh load.
            await _core.ExecuteScriptAsync(
                $"history.replaceState(null, '', {url}); document.title = {title}; " +
                "document.scrollingElement.scrollTop = 0; " +
                "var t = document.getElementById('_toc'); if (t) t.scrollTop = 0;");
        }
        else if (!_pageLoaded || !string.Equals(path, _documentPath, StringComparison.OrdinalIgnoreCase))
        {
            // Set before Navigate so OnNavigationStarting lets this navigation through and
            // OnResourceRequested serves it as the generated page.
            _documentPath = path;
            _pageLoaded = false;
            // Captured before navigating; InvalidatePage during the wait makes the comparison
            // below fail.
            var version = _pageVersion;
            // A new source per navigation; the "loaded" message completes it.
            _loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The null-forgiving access relies on InitializeAsync above having set _core.
            _core!.Navigate(PreviewPaths.ToUrl(path));
            // Throws TimeoutException after LoadTimeout, leaving _pageLoaded false.
            await _loaded.Task.WaitAsync(LoadTimeout);
            // An invalidated load is not treated as loaded, so the next ShowAsync navigates again.
            _pageLoaded = version == _pageVersion;
            if (!_pageLoaded) return; // the page was dropped while loading
            // Only the hidden state is pushed after a fresh load; a shown TOC needs no script
            // call.
            if (!ShowToc) await ApplyTocAsync();
        }

        // Runs on every path through ShowAsync, including when the same document is already shown.
        await RenderAsync();
    }

    /// <summary>Shows or hides the table of contents in the loaded page.</summary>
    public async Task SetTocAsync(bool show)
    {
        // Stored even without a loaded page, so ShowAsync can apply it after the next load.
        ShowToc = show;
        await ApplyTocAsync();
    }

    /// <summary>
    /// Pushes ShowToc into the page; does nothing until a page has loaded.
    /// </summary>
    private async Task ApplyTocAsync()
    {
        if (_core is not null && _pageLoaded)
            await _core.ExecuteScriptAsync(
                $"window.nafmd && window.nafmd.showToc({(ShowToc ? "true" : "false")})");
    }

    /// <summary>
    /// Detaches the named event handlers from the core; the control itself is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_core is not null)
        {
            _core.WebResourceRequested -= OnResourceRequested;
            _core.NavigationStarting -= OnNavigationStarting;
            _core.WebMessageReceived -= OnMessage;
            _core.ContextMenuRequested -= OnContextMenu;
        }
    }

    // -- Page lifecycle ----------------------------------------------------------------------

    private string CurrentText() => TextSource?.Invoke() ?? TextFile.Load(_documentPath!).Document.ToString();

    /// <summary>
    /// The profile passed in wins; null falls back to the profile named in the preview settings.
    /// </summary>
    private static string BuildPage(string title, string? profileName)
    {
        // Settings are read on each call, so a reload picks up changed viewer and preview
        // settings.
        var settings = AppState.Settings;
        var viewer = settings.Viewer;
        var profile = AppState.Profiles.Resolve(profileName ?? settings.Preview.Profile);
        return PreviewPage.Build(viewer, title, PreviewPaths.AssetPrefix, profile, settings.Preview);
    }

    /// <summary>
    /// Finds which occurrence of an image was right-clicked and its shadow flags, asking the page
    /// first.
    /// </summary>
    private async Task<ImageInfo> ImageInfoAsync(string sourceUri)
    {
        // The guard returns null when the page has no imageInfo function.
        var json = await _core!.ExecuteScriptAsync(
            "window.nafmd && window.nafmd.imageInfo ? window.nafmd.imageInfo() : null");
        // The page returns its info as a JSON string, so the result is decoded twice: here into a
        // string, then parsed; a script result of null gives null.
        var raw = JsonSerializer.Deserialize<string>(json); // executed scripts return JSON literals
        if (raw is not null)
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // The info counts only if it describes the same image source; otherwise it may belong
            // to another image, and the fallback is used.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("src", out var src) && src.GetString() == sourceUri)
            {
                // A missing or non-numeric index means the first occurrence.
                var index = root.TryGetProperty("index", out var i) && i.ValueKind == JsonValueKind.Number
                    ? i.GetInt32() : 0;
                return new ImageInfo(index, Flag("shadow"), Flag("profileShadow"));
            }

            // Only a JSON true counts as set; strings or numbers read as false.
            bool Flag(string name) => root.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.True;
        }

        // Fallback: the position the page last reported for this image.
        var fallback = string.Equals(_lastImage.Source, sourceUri, StringComparison.Ordinal) ? _lastImage.Index : 0;
        // The fallback cannot know shadow state, so both flags are false.
        return new ImageInfo(fallback, false, false);
    }

    /// <summary>Raster types a browser shows directly; drawio sources are excluded.</summary>
    internal static bool IsViewableImage(string path) => Path.GetExtension(path).ToLowerInvariant() is
        ".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".ico" or ".jpeg" or ".tiff" or ".webp";

    /// <summary>
    /// Maps a preview URL back to an existing local file; other hosts, unmapped paths and missing
    /// files give null.
    /// </summary>
    private static string? LocalImage(string sourceUri)
    {
        // Only URLs on the preview virtual host map to local files.
        if (Uri.TryCreate(sourceUri, UriKind.Absolute, out var uri) && uri.Host == PreviewPaths.Host)
        {
            var path = PreviewPaths.FromUrlPath(uri.AbsolutePath);
            if (path is not null && File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Inserts image actions at the top of the menu in order and returns how many were placed
    /// there, so OnContextMenu can insert its commands after them.
    /// </summary>
    private int AddImageItems(CoreWebView2Environment env,
        IList<CoreWebView2ContextMenuItem> items, string image, ImageInfo info)
    {
        // Copied into a local so the item handlers capture the occurrence found for this menu.
        var occurrence = info.Index;
        var added = 0;

        // Each item is added only when someone handles its event, so unused actions never appear.
        if (IsViewableImage(image) && ImageRequested is not null)
        {
            var show = env.CreateContextMenuItem(Loc.T("Image_ShowOriginal"), null,
                CoreWebView2ContextMenuItemKind.Command);
            // The event is queued on the view's dispatcher rather than raised inside the WebView2
            // item callback.
            show.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() => ImageRequested?.Invoke(image));
            items.Insert(added++, show);
        }

        if (DiagramEditRequested is not null)
        {
            // Null when the image has no drawio source, in which case no edit item is offered.
            var diagram = DrawIoFiles.SourceOf(image);
            if (diagram is not null)
            {
                var edit = env.CreateContextMenuItem(
                    Loc.F("Image_EditDiagram", Path.GetFileName(diagram)), null,
                    CoreWebView2ContextMenuItemKind.Command);
                edit.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() => DiagramEditRequested?.Invoke(diagram));
                items.Insert(added++, edit);
            }
        }

        // Needs a document path, since the shadow change applies to the image in that document.
        if (ImageShadowRequested is not null && _documentPath is not null)
        {
            var shadow = env.CreateContextMenuItem(Loc.T("Image_Shadow"), null,
                CoreWebView2ContextMenuItemKind.CheckBox);
            shadow.IsChecked = info.Shadow;
            // The handler sends the opposite of the state at menu time, plus the profile default,
            // so the host can decide how to write it.
            shadow.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() =>
                ImageShadowRequested?.Invoke(image, occurrence, !info.Shadow, info.ProfileShadow));
            // The shadow checkbox goes into the 'More tools' submenu when it exists; then it is
            // not counted in added.
            var more = items.FirstOrDefault(i =>
                string.Equals(i.Name, MoreToolsMenu, StringComparison.OrdinalIgnoreCase)
                && i.Kind == CoreWebView2ContextMenuItemKind.Submenu);
            if (more is not null) more.Children.Insert(0, shadow);
            else items.Insert(added++, shadow);
        }

        // Reads the current width from the document text so the matching preset shows as checked.
        if (ImageWidthRequested is not null && _documentPath is not null)
        {
            var source = CurrentText();
            // Null when the image occurrence cannot be located or has no width, leaving no preset
            // checked.
            var current = ImageWidths.Locate(source, _documentPath, image, occurrence)?.WidthPercent;
            var width = env.CreateContextMenuItem(Loc.T("Image_WidthMenu"), null,
                CoreWebView2ContextMenuItemKind.Submenu);
            foreach (var preset in ImageWidths.Presets)
            {
                // Each handler captures its own preset value for the width event.
                var entry = env.CreateContextMenuItem($"{preset} %", null, CoreWebView2ContextMenuItemKind.CheckBox);
                entry.IsChecked = current == preset;
                entry.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() =>
                    ImageWidthRequested?.Invoke(image, occurrence, preset));
                width.Children.Add(entry);
            }
            // A width that is not a preset is shown in the label; for example 37 % when 37 is not
            // among the presets.
            var custom = env.CreateContextMenuItem(
                current is { } value && !ImageWidths.Presets.Contains((int)value)
                    ? Loc.F("Image_WidthOtherCurrent", value)
                    : Loc.T("Image_WidthOther"),
                null, CoreWebView2ContextMenuItemKind.Command);
            // Null as width asks the host to prompt for a custom value.
            custom.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() =>
                ImageWidthRequested?.Invoke(image, occurrence, null));
            width.Children.Add(custom);
            // The width submenu is inserted after any earlier image items.
            items.Insert(added++, width);
        }

        return added;
    }

    // -- WebView2 setup and events -----------------------------------------------------------

    private async Task InitializeCoreAsync()
    {
        // The folder must exist before the environment is created on it.
        Directory.CreateDirectory(UserDataFolder);
        // Null selects the installed runtime; user data goes to the machine-local folder.
        var env = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
        await _view.EnsureCoreWebView2Async(env);
        _core = _view.CoreWebView2;

        _core.Settings.IsStatusBarEnabled = false;
        // Developer tools are enabled only while a debugger is attached at startup.
        _core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
        _core.Settings.IsGeneralAutofillEnabled = false;
        _core.Settings.IsPasswordAutosaveEnabled = false;
        // Zoom is left to the host, which gets "zoom" messages from the page.
        _core.Settings.IsZoomControlEnabled = false; // ctrl+wheel zooms the viewer itself

        // Every request to the virtual origin, of any resource kind, goes to OnResourceRequested;
        // there is no real server behind the host.
        _core.AddWebResourceRequestedFilter(PreviewPaths.Origin + "/*", CoreWebView2WebResourceContext.All);
        _core.WebResourceRequested += OnResourceRequested;
        _core.NavigationStarting += OnNavigationStarting;
        // New windows are never opened; their link goes through HandleLink instead.
        _core.NewWindowRequested += (_, e) => { e.Handled = true; HandleLink(e.Uri); };
        _core.WebMessageReceived += OnMessage;
        _core.ContextMenuRequested += OnContextMenu;
    }

    /// <summary>
    /// async void because it is an event handler; every failure it expects is caught below so the
    /// menu still opens.
    /// </summary>
    private async void OnContextMenu(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        CoreWebView2Deferral? deferral = null;
        try
        {
            var items = e.MenuItems;
            // Built-in items are pruned before custom ones are added, so custom items are not
            // affected.
            RemoveHidden(items);

            var env = _core!.Environment;
            var inserted = 0;
            if (e.ContextMenuTarget.Kind == CoreWebView2ContextMenuTargetKind.Image)
            {
                var image = LocalImage(e.ContextMenuTarget.SourceUri);
                if (image is not null)
                {
                    // The deferral is taken only when the handler will await, making WebView2 wait
                    // for the edits before showing the menu.
                    deferral = e.GetDeferral();
                    // Passes the raw URI because the page reports image sources as URLs, not file
                    // paths.
                    var info = await ImageInfoAsync(e.ContextMenuTarget.SourceUri);
                    inserted = AddImageItems(env, items, image, info);
                }
            }

            // Must run after the image branch, which may add the shadow entry under 'More tools'.
            RemoveEmptyMoreTools(items);

            // Host commands follow the image items; with two image items and four commands they
            // fill positions 0–5.
            foreach (var (id, header) in ContextCommands)
            {
                var entry = env.CreateContextMenuItem(header, null, CoreWebView2ContextMenuItemKind.Command);
                entry.CustomItemSelected += (_, _) => _view.Dispatcher.BeginInvoke(() => CommandRequested?.Invoke(id));
                items.Insert(inserted++, entry);
            }
            // Adds a separator between the custom items and the built-in ones unless one is
            // already there or nothing follows.
            if (items.Count > inserted && items[inserted].Kind != CoreWebView2ContextMenuItemKind.Separator)
                items.Insert(inserted, env.CreateContextMenuItem(string.Empty, null, CoreWebView2ContextMenuItemKind.Separator));
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException
                                        or JsonException)
        {
            // No menu edits this time; the built-in menu still shows.
        }
        finally
        {
            // Completing in finally releases the menu even after a caught failure.
            deferral?.Complete();
        }
    }

    /// <summary>
    /// Removes the hidden built-in items from the menu and its submenus, then tidies separators.
    /// </summary>
    private static void RemoveHidden(IList<CoreWebView2ContextMenuItem> items)
    {
        // Walks backwards so RemoveAt does not shift items not yet checked.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var entry = items[i];
            // "Inspect" stays only while a debugger is attached, matching the developer tools
            // setting.
            if (HiddenMenuItems.Contains(entry.Name, StringComparer.OrdinalIgnoreCase)
                || (!Debugger.IsAttached && string.Equals(entry.Name, "inspectElement", StringComparison.OrdinalIgnoreCase)))
            {
                items.RemoveAt(i);
                continue;
            }
            if (entry.Kind is CoreWebView2ContextMenuItemKind.Submenu)
            {
                // Recursion prunes the hidden names inside submenus too.
                RemoveHidden(entry.Children);
                // An emptied 'More tools' is kept for now because the shadow entry may be added to
                // it; RemoveEmptyMoreTools drops it later if it stays empty.
                if (entry.Children.Count == 0 && !string.Equals(entry.Name, MoreToolsMenu, StringComparison.OrdinalIgnoreCase))
                    items.RemoveAt(i);
            }
        }
        // Second pass removes separators at either end and the later of two adjacent ones.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind is not CoreWebView2ContextMenuItemKind.Separator) continue;
            if (i == 0 || i == items.Count - 1 || items[i - 1].Kind is CoreWebView2ContextMenuItemKind.Separator)
                items.RemoveAt(i);
        }
    }

    /// <summary>Drops submenus left empty, such as 'More tools', and the separators that no
    /// longer divide anything.</summary>
    private static void RemoveEmptyMoreTools(IList<CoreWebView2ContextMenuItem> items)
    {
        // Drops any empty top-level submenu, not only 'More tools'.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind is not CoreWebView2ContextMenuItemKind.Submenu) continue;
            if (items[i].Children.Count == 0) items.RemoveAt(i);
        }
        // Removing submenus can leave separators at the ends or next to each other; they are
        // tidied again.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Kind is not CoreWebView2ContextMenuItemKind.Separator) continue;
            if (i == 0 || i == items.Count - 1 || items[i - 1].Kind is CoreWebView2ContextMenuItemKind.Separator)
                items.RemoveAt(i);
        }
    }

    /// <summary>
    /// Answers every request on the virtual origin: viewer assets, the generated page for the
    /// current document, and other local files.
    /// </summary>
    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var env = _core!.Environment;
        try
        {
            // A malformed URI throws UriFormatException, which becomes a 500 response below.
            var uri = new Uri(e.Request.Uri);
            var urlPath = uri.AbsolutePath;

            // Asset URLs are checked first, so an asset path never resolves to a document file.
            var asset = PreviewPaths.AssetFile(PreviewFolder, urlPath);
            if (asset is not null)
            {
                e.Response = File.Exists(asset) ? FileResponse(env, asset) : NotFound(env);
                return;
            }

            // Null when the URL path does not map to a local path.
            var local = PreviewPaths.FromUrlPath(urlPath);
            if (local is null)
            {
                e.Response = NotFound(env);
            }
            else if (string.Equals(local, _documentPath, StringComparison.OrdinalIgnoreCase)
                && e.ResourceContext == CoreWebView2WebResourceContext.Document)
            {
                // The page is built fresh on each load, so settings and profile changes take
                // effect on reload.
                var html = BuildPage(Path.GetFileNameWithoutExtension(local), ProfileName);
                // no-store stops caching of the generated page, which depends on current settings.
                e.Response = env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)),
                    200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
            }
            else
            {
                e.Response = File.Exists(local) ? FileResponse(env, local) : NotFound(env);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException)
        {
            // Read failures become a 500 response instead of an exception in the WebView2
            // callback.
            e.Response = env.CreateWebResourceResponse(null, 500, "Error", string.Empty);
        }
    }

    /// <summary>
    /// Reads the whole file into memory; no-cache makes the browser revalidate, so edited images
    /// show after a render.
    /// </summary>
    private static CoreWebView2WebResourceResponse FileResponse(CoreWebView2Environment env, string path)
        => env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK",
            $"Content-Type: {PreviewPaths.ContentType(path)}\r\nCache-Control: no-cache");

    private static CoreWebView2WebResourceResponse NotFound(CoreWebView2Environment env)
        => env.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);

    /// <summary>
    /// Only navigation to the current document's own preview URL proceeds; everything else is
    /// cancelled and handled as a link.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
            && uri.Host == PreviewPaths.Host
            && string.Equals(PreviewPaths.FromUrlPath(uri.AbsolutePath), _documentPath, StringComparison.OrdinalIgnoreCase))
            return;

        e.Cancel = true;
        HandleLink(e.Uri);
    }

    /// <summary>
    /// Relative or unparseable links are ignored, as are schemes not listed.
    /// </summary>
    private void HandleLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return;
        switch (uri.Scheme.ToLowerInvariant())
        {
            // Scheme names are matched in lowercase.
            case ProtocolLinks.EditorScheme:
                if (ProtocolPath(link) is { } file) OpenEditorRequested?.Invoke(file);
                break;
            case ProtocolLinks.AppScheme:
                if (ProtocolPath(link) is { } folder) OpenFolderRequested?.Invoke(folder);
                break;
            // Must come before the general https case so preview-host URLs open locally instead of
            // in the browser.
            case "https" when uri.Host == PreviewPaths.Host:
                OpenLocal(PreviewPaths.FromUrlPath(uri.AbsolutePath));
                break;
            case "file":
                OpenLocal(uri.LocalPath);
                break;
            case "https" or "http" or "mailto":
                // The shell opens external web and mail links in their default handlers.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                break;
        }
    }

    /// <summary>
    /// Chooses in order: folder, Markdown document, viewable image, dangerous file, any other
    /// existing file; missing paths do nothing.
    /// </summary>
    private void OpenLocal(string? path)
    {
        if (path is null) return;
        if (Directory.Exists(path)) OpenFolderRequested?.Invoke(path);
        else if (File.Exists(path) && path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            OpenDocumentRequested?.Invoke(path);
        else if (File.Exists(path) && IsViewableImage(path) && ImageRequested is not null)
            ImageRequested(path);
        else if (File.Exists(path) && IsDangerousType(path))
        {
            // A file Windows marks as dangerous is never run; its containing folder is opened
            // instead.
            if (Path.GetDirectoryName(path) is { } folder) OpenFolderRequested?.Invoke(folder);
        }
        else if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Whether Windows classes the file's type as one that runs code when opened.</summary>
    private static bool IsDangerousType(string path)
    {
        // Files without an extension count as not dangerous and reach the final shell-open branch.
        var extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension)) return false;
        // If shlwapi or its entry point is unavailable, the file is treated as dangerous.
        try { return AssocIsDangerous(extension); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return true; }
    }

    /// <summary>
    /// Shell API call that takes an extension such as ".exe" and returns whether its type is marked
    /// dangerous.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssocIsDangerous(string pszAssoc);

    /// <summary>The local path carried by one of this app's protocol links.</summary>
    internal static string? ProtocolPath(string link) => ProtocolLinks.PathOf(link);

    /// <summary>
    /// Each page message must be a JSON object with a string "type"; unknown types are ignored.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "loaded":
                // TrySetResult ignores a duplicate or late "loaded" for a source already
                // completed.
                _loaded?.TrySetResult(true);
                break;
            case "rendered":
            {
                // Missing "broken" means no broken links; null entries become empty strings.
                var broken = root.TryGetProperty("broken", out var list)
                    ? list.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList()
                    : [];
                // Also raised for renders not started by RenderAsync; Rendered fires for every
                // render message.
                _rendered?.TrySetResult(broken);
                Rendered?.Invoke(broken);
                break;
            }
            case "heading":
            {
                // Heading clicks need a document to map against.
                if (_documentPath is null) break;
                var id = root.TryGetProperty("id", out var i) ? i.GetString() : null;
                int? occurrence = root.TryGetProperty("index", out var o) && o.ValueKind == JsonValueKind.Number
                    ? o.GetInt32() : null;
                // The id and occurrence are resolved against a fresh parse of the current text, so
                // unsaved edits are included.
                var line = HeadingAnchors.LineOf(TextDocument.Parse(CurrentText()), id, occurrence);
                if (line is { } l) HeadingActivated?.Invoke(l);
                break;
            }
            case "imagewidth":
            {
                // Only width changes for images that map to a local file are forwarded.
                if (!root.TryGetProperty("src", out var src) || src.GetString() is not { } uri) break;
                var local = LocalImage(uri);
                if (local is null
                    || !root.TryGetProperty("percent", out var p) || p.ValueKind != JsonValueKind.Number) break;
                var occurrence = root.TryGetProperty("index", out var o)
                    && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;
                // Percent is rounded to a whole number: 33.6 becomes 34.
                ImageWidthRequested?.Invoke(local, occurrence, (int)Math.Round(p.GetDouble()));
                break;
            }
            case "imagecontext":
                // Stored so a later context menu can fall back to this occurrence if imageInfo
                // fails.
                if (root.TryGetProperty("src", out var ctxSrc) && ctxSrc.GetString() is { } ctxUri)
                    _lastImage = (ctxUri, root.TryGetProperty("index", out var ci)
                        && ci.ValueKind == JsonValueKind.Number ? ci.GetInt32() : 0);
                break;
            case "key":
                if (root.TryGetProperty("key", out var key) && key.GetString() is { } k) KeyPressed?.Invoke(k);
                break;
            case "zoom":
                if (root.TryGetProperty("direction", out var dir) && dir.ValueKind == JsonValueKind.Number)
                    ZoomRequested?.Invoke(Math.Sign(dir.GetInt32()));
                break;
            case "scroll":
                if (root.TryGetProperty("line", out var scrollLine) && scrollLine.ValueKind == JsonValueKind.Number)
                    Scrolled?.Invoke(scrollLine.GetDouble(), root.TryGetProperty("atEnd", out var atEnd) && atEnd.ValueKind == JsonValueKind.True);
                break;
            case "export":
                // An "export" message without "html" must carry "error", whose text faults the
                // export task.
                if (root.TryGetProperty("html", out var html)) _exported?.TrySetResult(html.GetString() ?? string.Empty);
                else _exported?.TrySetException(new InvalidOperationException(root.GetProperty("error").GetString()));
                break;
        }
    }

    /// <summary>
    /// Occurrence index of the image among same-source images, its current shadow state, and
    /// whether the profile already adds shadows.
    /// </summary>
    private readonly record struct ImageInfo(int Index, bool Shadow, bool ProfileShadow);
}
