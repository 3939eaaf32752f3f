/*
 * Lets the user pick a discovered AI instance, send a prompt with or without the host's context,
 * and review or edit the extracted code before the host acts on it. The host supplies texts,
 * highlighting, context and result actions through AiPromptWindowOptions, and each AiResultAction
 * becomes a button. The constructor builds those buttons and loads settings, Loaded starts
 * discovery, and Generate_Click runs one request at a time, with _running as both the busy flag
 * and the cancel switch. UpdateButtons recomputes every enabled and visible state from _running,
 * the selection, the prompt and the result text. Accepting sets ChosenAction and DialogResult,
 * after which the host reads Code and ContextSent.
 */
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Pelmeto.MarkDownTools.Windows.Ai;

namespace Pelmeto.MarkDownTools.App.Ai;

/// <summary>
/// One possible action on a Code result. Kept as data so different hosts can offer
/// different actions without a second window.
/// </summary>
/// <param name="Id">Stable identifier, e.g. "insert" or "copy".</param>
/// <param name="Label">Button text.</param>
/// <param name="ToolTip">Optional tool tip.</param>
/// <param name="IsPrimary">The action bound to Enter.</param>
/// <param name="WithContext">
/// The context state for which the action is shown. Null shows it either way.
/// </param>
public sealed record AiResultAction(
    string Id,
    string Label,
    string? ToolTip = null,
    bool IsPrimary = false,
    bool? WithContext = null);

/// <summary>
/// The prompt window's host knowledge: texts, highlighting, result actions
/// and the context that may be sent along.
/// </summary>
public sealed class AiPromptWindowOptions
{
    public string Title { get; init; } = "Code von KI-Prompt";
    public string PromptHint { get; init; } = "Was soll der Code tun?";

    /// <summary>Empty hides the context checkbox.</summary>
    public string? Context { get; init; }
    /// <summary>
    /// Spliced into the cloud notice as "Der Prompt und {ContextName} werden …", so it must read as
    /// a noun phrase with its article.
    /// </summary>
    public string ContextName { get; init; } = "der Kontext";
    /// <summary>
    /// Null falls back to the default checkbox label set in the constructor.
    /// </summary>
    public string? ContextLabel { get; init; }

    /// <summary>Colouring of the local preview.</summary>
    public IHighlightingDefinition? Highlighting { get; init; }

    /// <summary>
    /// Each entry becomes one button, added in list order; IsPrimary decides the style, the margin
    /// and whether Enter triggers it.
    /// </summary>
    public required IReadOnlyList<AiResultAction> Actions { get; init; }

    /// <summary>
    /// Shown when extraction yields an empty string; the previous result and its context flag stay
    /// as they were.
    /// </summary>
    public string EmptyAnswer { get; init; } =
        "Die Antwort enthielt keinen Code. Prompt genauer formulieren und erneut senden.";
    public string ReviewHint { get; init; } = "Code prüfen, dann übernehmen.";
    public string ResultLabel { get; init; } = "ERGEBNIS – vor dem Übernehmen prüfen, hier bearbeitbar";
    public string Disclaimer { get; init; } = "KI-generierter Code kann Fehler enthalten – vor dem Verwenden prüfen.";

    /// <summary>
    /// Copied into ResultEditor.WordWrap once, in the constructor.
    /// </summary>
    public bool WrapResult { get; init; }
}

/// <summary>
/// Lets the user pick an AI instance (local servers, endpoints and agents are all
/// discovered automatically, see <see cref="AiDiscovery"/>), state a prompt, and
/// check the Code answer before it is inserted.
/// </summary>
public partial class AiPromptWindow : Window
{
    /// <summary>
    /// Static, so every window shares these brushes; the neutral status colour comes from the
    /// TextMuted resource instead.
    /// </summary>
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69));

    private readonly AiOptions _options;
    private readonly AiPromptWindowOptions _windowOptions;
    private AiSettings _settings;
    /// <summary>
    /// Non-null exactly while a request runs; UpdateButtons treats it as busy, and Generate_Click
    /// and Closing use it to cancel.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Captured when the request is sent, so the flag belongs to the result shown and not to the
    /// current checkbox state.
    /// </summary>
    private bool _resultHasContext;

    public AiPromptWindow(AiOptions options, AiPromptWindowOptions windowOptions)
    {
        // Must run first: every named control used below is created here.
        InitializeComponent();

        _options = options;
        _windowOptions = windowOptions;
        Title = windowOptions.Title;
        PromptHint.Text = windowOptions.PromptHint;
        DisclaimerText.Text = windowOptions.Disclaimer;
        ResultEditor.SyntaxHighlighting = windowOptions.Highlighting;
        ResultLabel.Text = windowOptions.ResultLabel;
        ResultEditor.WordWrap = windowOptions.WrapResult;
        // Code blocks are typed code - the prose editors default to real tabs
        ResultEditor.Options.ConvertTabsToSpaces = true;

        // Clamps the designed size to 90% of the work area, e.g. a width of 1000 on a 1024 wide
        // area becomes min(1000, 921.6) = 921.6.
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width, area.Width * 0.9);
        Height = Math.Min(Height, area.Height * 0.9);

        // Whitespace-only context counts as none; the checkbox is then hidden and unchecked, so
        // SendContext stays false.
        var context = !string.IsNullOrWhiteSpace(windowOptions.Context);
        ContextOption.Visibility = context ? Visibility.Visible : Visibility.Collapsed;
        ContextLabel.Text = windowOptions.ContextLabel ?? "Kontext mitsenden";
        ContextOption.IsChecked = context;

        foreach (var action in windowOptions.Actions)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = action.Label,
                ToolTip = action.ToolTip,
                Style = (Style)FindResource(action.IsPrimary ? "PrimaryButton" : "ToolButton"),
                Margin = new Thickness(0, 0, action.IsPrimary ? 0 : 10, 0)
            };
            // The lambda captures this iteration's action, so each button accepts its own entry.
            button.Click += (_, _) => Accept(action);
            ActionsPanel.Children.Add(button);
            // Kept with its action so UpdateButtons can toggle each button's visibility, enabled
            // state and IsDefault.
            _actions.Add((action, button));
        }

        // An AiException while loading falls back to defaults and shows its message; other
        // exceptions propagate. DiscoverAsync later overwrites NotFoundText.
        AiSettings settings;
        try
        {
            settings = AiSettings.Load(options.SettingsPath);
        }
        catch (AiException exception)
        {
            settings = AiSettings.CreateDefault();
            NotFoundText.Text = exception.Message;
        }

        _settings = settings;
        // No result exists yet, so this leaves every action button disabled.
        UpdateButtons();

        // Discovery waits until the window is shown, so the search runs with the list already
        // visible.
        Loaded += async (_, _) =>
        {
            PromptBox.Focus();
            await DiscoverAsync();
        };
        // Cancels an in-flight request; Generate_Click reports the resulting
        // OperationCanceledException as a status.
        Closing += (_, _) => _running?.Cancel();
    }

    /// <summary>The action that accepted the result.</summary>
    public AiResultAction? ChosenAction { get; private set; }

    /// <summary>The Code answer to insert (mirrors <see cref="ResultEditor"/>).</summary>
    public string Code => ResultEditor.Text;

    /// <summary>
    /// Whether the result is the answer to a prompt plus context, or to the prompt
    /// alone. A host that acts on the context decides from this – the checkbox may
    /// have changed since the result arrived.
    /// </summary>
    public bool ContextSent => _resultHasContext;

    /// <summary>
    /// Null when nothing is selected or the list is empty.
    /// </summary>
    private AiInstance? SelectedInstance => InstanceList.SelectedItem as AiInstance;

    /// <summary>
    /// Also checks visibility, so a hidden checkbox never sends context even if it is checked.
    /// </summary>
    private bool SendContext =>
        ContextOption.IsChecked == true && ContextOption.Visibility == Visibility.Visible;

    private async Task DiscoverAsync(string? select = null)
    {
        SearchButton.IsEnabled = false;
        // Cleared so no stale instance can be picked during the search; the finally re-enables the
        // search button even when discovery throws.
        InstanceList.ItemsSource = null;
        EmptyText.Text = "Suche nach KI-Instanzen …";
        EmptyText.Visibility = Visibility.Visible;

        AiDiscoveryResult result;
        try
        {
            result = await AiDiscovery.DiscoverAsync(_settings, _options.AppName);
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }

        // The list is grouped by each instance's Group.
        var view = new ListCollectionView(result.Instances.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AiInstance.Group)));
        InstanceList.ItemsSource = view;

        // Preference order: the requested id, or else the last used id from settings, then the
        // first local instance, then the first of all; null when none was found.
        var preferred = result.Instances.FirstOrDefault(i => i.Id == (select ?? _settings.LastInstance))
            ?? result.Instances.FirstOrDefault(i => i.IsLocal)
            ?? result.Instances.FirstOrDefault();
        InstanceList.SelectedItem = preferred;

        // The help text replaces the searching text but is only visible when no instance was
        // found.
        EmptyText.Visibility = result.Instances.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text =
            "Keine KI-Instanz gefunden. Möglichkeiten:\n\n" +
            "• Lokal und kostenlos: Ollama (ollama.com) installieren und ein Modell laden, z. B. „ollama pull qwen2.5-coder“, oder LM Studio mit gestartetem Server.\n\n" +
            "• Mit Ihrem Abo: Claude Code, OpenAI Codex CLI oder Gemini CLI installieren und einmal im Terminal anmelden.\n\n" +
            "• Mit API-Schlüssel: „Cloud-Dienst einrichten…“.";

        // E.g. NotFound ["a", "b"] gives the prefix "Nicht gefunden: a, b. " before the settings
        // path.
        var notFound = result.NotFound.Count == 0
            ? string.Empty
            : "Nicht gefunden: " + string.Join(", ", result.NotFound) + ". ";
        NotFoundText.Text = notFound + "Weitere Server und Agenten: " + _options.SettingsPath;

        UpdateButtons();
    }

    /// <summary>
    /// Re-searching keeps the current selection by its id when it is found again.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e) =>
        await DiscoverAsync(SelectedInstance?.Id);

    private async void CloudService_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AiServiceWindow(_options, _settings) { Owner = this };
        var saved = dialog.ShowDialog() == true;
        if (!saved || dialog.Service is not { } service)
            return; // cancelled - the file on disk is untouched

        // Only reached when the dialog returned true and produced a service; the current _settings
        // are then written to disk.
        try
        {
            _settings.Save(_options.SettingsPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // offer it for this session all the same
            ShowStatus(false, "Einstellungen konnten nicht gespeichert werden: " + exception.Message);
        }

        // If FromCloudService yields null, the select id is null and the preference falls back to
        // the last used instance.
        await DiscoverAsync(AiDiscovery.FromCloudService(service, _options.AppName)?.Id);
    }

    private void InstanceList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateCloudNotice();
        UpdateButtons();
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events raised before the window finished initialising, when the controls these
        // updates touch may not exist yet.
        if (!IsInitialized)
            return;
        UpdateCloudNotice();
        UpdateButtons();
    }

    private void UpdateCloudNotice()
    {
        var instance = SelectedInstance;
        // Only non-local instances get a notice about where the prompt goes.
        if (instance is null || instance.IsLocal)
        {
            CloudNotice.Visibility = Visibility.Collapsed;
            return;
        }

        var what = SendContext ? "Der Prompt und " + _windowOptions.ContextName + " werden" : "Der Prompt wird";
        // A server route names the server by Detail; otherwise the name's part before " · " is
        // used, e.g. "X · model" gives "an X (Cloud)".
        var target = instance.Route == AiRoute.LocalServer
            ? "an den Server " + instance.Detail
            : "an " + instance.Name.Split(" · ")[0] + " (Cloud)";
        CloudNoticeText.Text = what + " " + target +
            " gesendet. Keine vertraulichen Daten eintragen; Anmeldedaten werden nie mitgesendet.";
        CloudNotice.Visibility = Visibility.Visible;
    }

    private void PromptBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The hint acts as a placeholder overlay and is shown only while the prompt is empty.
        PromptHint.Visibility = PromptBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtons();
    }

    private void PromptBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+Enter sends - a plain Enter belongs to the multi line prompt
        if (e.Key == System.Windows.Input.Key.Enter &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            // Reuses the click handler, so Ctrl+Enter also cancels a running request.
            Generate_Click(sender, e);
            e.Handled = true;
        }
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // While running, the same button acts as Cancel.
        if (_running is not null)
        {
            _running.Cancel();
            return;
        }

        var instance = SelectedInstance;
        if (instance is null || string.IsNullOrWhiteSpace(PromptBox.Text))
            return;

        // Snapshot of the checkbox, later stored in _resultHasContext.
        var withContext = SendContext;
        var request = AiPrompt.Build(_options, PromptBox.Text, withContext ? _windowOptions.Context : null);

        // Disposed when the method ends, after the finally has cleared _running.
        using var cancel = new CancellationTokenSource();
        _running = cancel;
        GenerateButton.Content = "Abbrechen";
        // Locked so the prompt, context choice and instance cannot change while the request runs.
        PromptBox.IsEnabled = ContextOption.IsEnabled = InstanceList.IsEnabled = false;
        UpdateButtons();

        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Ticks once a second on the UI thread; e.g. after 12.4 s the status reads "12 s".
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
            ShowStatus(null, $"{instance.Name} arbeitet … {watch.Elapsed.TotalSeconds:0} s");
        ShowStatus(null, instance.Name + " arbeitet …");
        timer.Start();

        try
        {
            var raw = await instance.Client.CompleteAsync(request, cancel.Token);
            // A host extractor takes precedence; if it is absent or returns null, ExtractCode with
            // the configured languages is used.
            var code = _options.ResultExtractor?.Invoke(raw)
                ?? AiPrompt.ExtractCode(raw, _options.CodeLanguages);
            if (code.Length == 0)
            {
                ShowStatus(false, _windowOptions.EmptyAnswer);
                return;
            }

            // Set before the text, so the TextChanged → UpdateButtons call already sees the
            // matching context flag.
            _resultHasContext = withContext;
            ResultEditor.Text = code;
            ResultEditor.ScrollToHome();
            ShowStatus(true, $"Fertig nach {watch.Elapsed.TotalSeconds:0} s. {_windowOptions.ReviewHint}");
            // Only a successful, non-empty answer is remembered as the last instance.
            RememberInstance(instance);
        }
        catch (OperationCanceledException)
        {
            ShowStatus(false, "Abgebrochen.");
        }
        catch (AiException exception)
        {
            ShowStatus(false, exception.Message);
        }
        catch (Exception exception)
        {
            // connection failures of every kind surface as a state, not a crash
            ShowStatus(false, instance.Name + ": " + exception.Message);
        }
        finally
        {
            timer.Stop();
            // Cleared before UpdateButtons, so that call computes the idle state.
            _running = null;
            GenerateButton.Content = "Generieren";
            PromptBox.IsEnabled = ContextOption.IsEnabled = InstanceList.IsEnabled = true;
            UpdateButtons();
        }
    }

    private void RememberInstance(AiInstance instance)
    {
        // Writes only when the id changes; save failures are ignored and the value stays in memory
        // for this session.
        if (_settings.LastInstance == instance.Id)
            return;

        _settings.LastInstance = instance.Id;
        try
        {
            _settings.Save(_options.SettingsPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void ShowStatus(bool? success, string text)
    {
        StatusText.Text = text;
        // Null selects the neutral colour, used while a request is running.
        StatusText.Foreground = success switch
        {
            true => SuccessBrush,
            false => ErrorBrush,
            _ => (Brush)FindResource("TextMuted")
        };
    }

    /// <summary>
    /// Editing the result re-evaluates the actions, so clearing it disables them.
    /// </summary>
    private void ResultEditor_TextChanged(object sender, EventArgs e) => UpdateButtons();

    /// <summary>The host's result actions with their buttons.</summary>
    private readonly List<(AiResultAction Action, System.Windows.Controls.Button Button)> _actions = new();

    private void UpdateButtons()
    {
        var idle = _running is null;
        // While running, Generate stays enabled because it is the cancel button.
        GenerateButton.IsEnabled = !idle || (SelectedInstance is not null && !string.IsNullOrWhiteSpace(PromptBox.Text));

        var hasResult = idle && !string.IsNullOrWhiteSpace(ResultEditor.Text);
        foreach (var (action, button) in _actions)
        {
            // With a result, visibility follows the context actually sent; without one, it follows
            // the checkbox. E.g. an action with WithContext true stays hidden after a context-free
            // result, even if the box is checked now.
            var context = hasResult ? _resultHasContext : SendContext;
            button.Visibility = action.WithContext is { } expected && expected != context
                ? Visibility.Collapsed
                : Visibility.Visible;
            // hasResult requires idle, so all actions are disabled during a request.
            button.IsEnabled = hasResult;
            button.IsDefault = hasResult && action.IsPrimary;
        }
    }

    private void Accept(AiResultAction action)
    {
        // Guards against Enter or a click while the result is blank.
        if (string.IsNullOrWhiteSpace(Code))
            return;

        ChosenAction = action;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
