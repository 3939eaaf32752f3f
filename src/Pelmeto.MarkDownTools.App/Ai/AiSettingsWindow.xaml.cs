using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Windows.Ai;

namespace Pelmeto.MarkDownTools.App.Ai;

/// <summary>Manages the active services and settings in the AI catalog file.</summary>
public partial class AiSettingsWindow : Window
{
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69));
    private readonly AiOptions _options;
    private readonly AiSettings _settings;
    private readonly ObservableCollection<LocalServerConfig> _servers;
    private readonly ObservableCollection<AgentRow> _agents;
    private CancellationTokenSource? _test;

    /// <summary>Initializes a new instance of the <see cref="AiSettingsWindow"/> class.</summary>
    public AiSettingsWindow(AiOptions options)
    {
        InitializeComponent();
        _options = options;
        FileText.Text = Loc.F("AiSet_File", options.SettingsPath);
        // A catalog that fails to load is replaced by the defaults and the error is shown, so the
        // window still opens.
        try { _settings = AiSettings.Load(options.SettingsPath); }
        catch (AiException ex)
        {
            _settings = AiSettings.CreateDefault();
            ShowStatus(false, ex.Message);
        }
        // The servers are copied into new objects, so grid edits stay apart from the settings
        // until ApplyEdits writes them back.
        _servers = new ObservableCollection<LocalServerConfig>(
            _settings.LocalServers.Select(s => new LocalServerConfig { Name = s.Name, Url = s.Url }));
        _agents = new ObservableCollection<AgentRow>(_settings.CliAgents.Select(AgentRow.From));
        ServerGrid.ItemsSource = _servers;
        AgentGrid.ItemsSource = _agents;
        RefreshCloud();
        UpdateDefaultText(null);
        // The window is kept to at most 90% of the work area; on a 1366×728 area the 900×640
        // design becomes 900×640 only if it fits, e.g. width min(900, 1229) = 900, height min(640,
        // 655) = 640.
        var work = SystemParameters.WorkArea;
        Width = Math.Min(Width, work.Width * 0.9);
        Height = Math.Min(Height, work.Height * 0.9);
        Loaded += async (_, _) => await DiscoverAsync();
        // Closing the window cancels a running connection test so its call does not outlive the
        // dialog.
        Closing += (_, _) => _test?.Cancel();
    }

    /// <summary>Gets the AI instance selected in the list.</summary>
    private AiInstance? SelectedInstance => InstanceList.SelectedItem as AiInstance;

    /// <summary>Determines the AI instances available through the settings.</summary>
    private async Task DiscoverAsync()
    {
        // Grid edits are committed into the settings first, so discovery searches the servers and
        // agents as currently typed, not as last loaded.
        ApplyEdits();
        // The selection is remembered by Id before the list is cleared, so after the search the
        // same instance is selected again when it is still found, else the first one, else none.
        var selected = SelectedInstance?.Id ?? _settings.LastInstance;
        SearchButton.IsEnabled = false;
        InstanceList.ItemsSource = null;
        EmptyText.Text = Loc.T("AiSet_Searching");
        EmptyText.Visibility = Visibility.Visible;
        AiDiscoveryResult result;
        // The finally block re-enables Search even when discovery throws, so a failed search never
        // leaves the button dead.
        try { result = await AiDiscovery.DiscoverAsync(_settings, _options.AppName); }
        finally { SearchButton.IsEnabled = true; }
        var view = new ListCollectionView(result.Instances.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AiInstance.Group)));
        InstanceList.ItemsSource = view;
        InstanceList.SelectedItem = result.Instances.FirstOrDefault(i => i.Id == selected) ?? result.Instances.FirstOrDefault();
        EmptyText.Text = Loc.T("AiSet_None");
        EmptyText.Visibility = result.Instances.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NotFoundText.Text = result.NotFound.Count == 0 ? string.Empty : Loc.F("AiSet_NotFound", string.Join(", ", result.NotFound));
        UpdateDefaultText(result.Instances);
        UpdateButtons();
    }

    /// <summary>Occurs when Search is clicked.</summary>
    private async void Search_Click(object sender, RoutedEventArgs e) => await DiscoverAsync();

    /// <summary>Updates the buttons for the instance now selected.</summary>
    private void InstanceList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    /// <summary>A double click on an instance makes it the default, like "Set as default".</summary>
    private void InstanceList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => SetDefault_Click(sender, e);

    /// <summary>Occurs when Set Default is clicked.</summary>
    private void SetDefault_Click(object sender, RoutedEventArgs e)
    {
        var instance = SelectedInstance;
        if (instance == null) return;
        // Only the in-memory settings change here; nothing is written until the user saves, which
        // the status hint points out.
        _settings.LastInstance = instance.Id;
        UpdateDefaultText((InstanceList.ItemsSource as ListCollectionView)?.Cast<AiInstance>().ToList());
        ShowStatus(null, Loc.T("AiSet_SaveHint"));
    }

    /// <summary>Shows the default instance by its name among <paramref name="found"/>.</summary>
    private void UpdateDefaultText(IReadOnlyList<AiInstance>? found)
    {
        var id = _settings.LastInstance;
        // With no default set, a placeholder text is shown; when the default is not among the
        // found instances, its raw Id is shown instead of a name.
        var name = id == null ? Loc.T("AiSet_DefaultNone") : found?.FirstOrDefault(i => i.Id == id)?.Name ?? id;
        DefaultText.Text = Loc.F("AiSet_Default", name);
    }

    /// <summary>Sends the selected instance a short test prompt and shows its answer, or cancels a running test.</summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a test runs acts as Cancel; the running call ends through its token
        // and the finally block resets the button, so no new test starts here.
        if (_test != null) { _test.Cancel(); return; }
        if (SelectedInstance is not { } instance) return;
        // The test gives up after two minutes even without a click; the timeout and a user cancel
        // both end in the OperationCanceledException branch.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        _test = cancel;
        TestButton.Content = Loc.T("AiSet_TestCancel");
        TestText.Foreground = (Brush)FindResource("TextMuted");
        TestText.Text = Loc.F("AiSet_Testing", instance.Name);
        var watch = Stopwatch.StartNew();
        try
        {
            var answer = (await instance.Client.CompleteAsync(new AiRequest("You check whether an AI connection works.", "Answer with the single word OK."), cancel.Token)).Trim().ReplaceLineEndings(" ");
            // Long answers are cut to 120 characters plus an ellipsis, so a talkative model cannot
            // flood the status line.
            if (answer.Length > 120) answer = answer[..120] + " …";
            TestText.Foreground = SuccessBrush;
            TestText.Text = Loc.F("AiSet_TestOk", instance.Name, watch.Elapsed.TotalSeconds, answer);
        }
        catch (OperationCanceledException) { TestText.Foreground = ErrorBrush; TestText.Text = Loc.T("AiSet_TestCancelled"); }
        catch (Exception ex) { TestText.Foreground = ErrorBrush; TestText.Text = Loc.F("AiSet_TestFailed", instance.Name, ex.Message); }
        finally { _test = null; TestButton.Content = Loc.T("AiSet_Test"); UpdateButtons(); }
    }

    /// <summary>Enables the "Set as default" and Test buttons.</summary>
    private void UpdateButtons()
    {
        DefaultButton.IsEnabled = SelectedInstance != null;
        // The Test button stays enabled during a test even with no selection, because it is then
        // the only way to cancel.
        TestButton.IsEnabled = _test != null || SelectedInstance != null;
    }

    /// <summary>Adds a local server row to the grid and starts editing it.</summary>
    private void AddServer_Click(object sender, RoutedEventArgs e) => AddRow(ServerGrid, _servers, new LocalServerConfig { Name = Loc.T("AiSet_NewServer"), Url = "http://localhost:8000/v1" });

    /// <summary>Occurs when RemoveServer is clicked.</summary>
    private void RemoveServer_Click(object sender, RoutedEventArgs e) => RemoveRow(ServerGrid, _servers);

    /// <summary>Occurs when DefaultServers is clicked.</summary>
    private void DefaultServers_Click(object sender, RoutedEventArgs e) => AddMissing(_servers, AiSettings.CreateDefault().LocalServers, static s => s.Name);

    /// <summary>Adds an agent row to the grid and starts editing it.</summary>
    private void AddAgent_Click(object sender, RoutedEventArgs e) => AddRow(AgentGrid, _agents, new AgentRow { Name = Loc.T("AiSet_NewAgent") });

    /// <summary>Occurs when RemoveAgent is clicked.</summary>
    private void RemoveAgent_Click(object sender, RoutedEventArgs e) => RemoveRow(AgentGrid, _agents);

    /// <summary>Occurs when DefaultAgents is clicked.</summary>
    private void DefaultAgents_Click(object sender, RoutedEventArgs e) => AddMissing(_agents, AiSettings.CreateDefault().CliAgents.Select(AgentRow.From), static a => a.Name);

    /// <summary>Adds the row to the grid's collection, selects it and starts editing its first cell.</summary>
    private static void AddRow<T>(DataGrid grid, ObservableCollection<T> rows, T row)
    {
        rows.Add(row);
        grid.SelectedItem = row;
        grid.ScrollIntoView(row);
        // The first column of the new row gets focus and edit mode, so the user can type the name
        // at once.
        grid.CurrentCell = new DataGridCellInfo(row, grid.Columns[0]);
        grid.Focus();
        grid.BeginEdit();
    }

    /// <summary>Removes the row selected in the grid from its collection.</summary>
    private static void RemoveRow<T>(DataGrid grid, ObservableCollection<T> rows)
    {
        // The pending edit is committed first, so removing a row that is still being edited does
        // not leave the grid in an edit state on a row that no longer exists.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (grid.SelectedItem is T row) rows.Remove(row);
    }

    /// <summary>Adds the default rows whose names are not yet present.</summary>
    private void AddMissing<T>(ObservableCollection<T> rows, IEnumerable<T> defaults, Func<T, string> name)
    {
        var added = 0;
        // Names are compared case-insensitively, so a default named the same as an existing row in
        // other casing is not added twice; the count shown can be zero.
        foreach (var row in defaults.Where(d => !rows.Any(r => string.Equals(name(r), name(d), StringComparison.OrdinalIgnoreCase))))
        { rows.Add(row); added++; }
        ShowStatus(null, Loc.F("AiSet_DefaultsAdded", added));
    }

    /// <summary>Commits the grid edits into the settings.</summary>
    private void ApplyEdits()
    {
        ServerGrid.CommitEdit(DataGridEditingUnit.Row, true);
        AgentGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Names and URLs are trimmed on the way into the settings; the rows in the grid keep what
        // was typed.
        _settings.LocalServers = _servers.Select(s => new LocalServerConfig { Name = s.Name.Trim(), Url = s.Url.Trim() }).ToList();
        _settings.CliAgents = _agents.Select(a => a.ToConfig()).ToList();
    }

    /// <summary>Fills the cloud grid from the configured cloud services.</summary>
    private void RefreshCloud() => CloudGrid.ItemsSource = _settings.CloudServices.Select(s => new CloudRow(s, KeyState(s))).ToList();

    /// <summary>Describes where the API key of a cloud service comes from.</summary>
    private string KeyState(CloudServiceConfig s)
    {
        // A stored key wins over the environment variable; a variable counts only when it is named
        // and currently set to a non-empty value in this process.
        if (!string.IsNullOrEmpty(s.ProtectedApiKey)) return Loc.T("AiSet_KeyStored");
        if (string.IsNullOrEmpty(s.ApiKeyVariable) || string.IsNullOrEmpty(Environment.GetEnvironmentVariable(s.ApiKeyVariable)))
            return Loc.T("AiSet_KeyMissing");
        return Loc.F("AiSet_KeyVariable", s.ApiKeyVariable);
    }

    /// <summary>Opens the dialog for configuring the selected cloud service.</summary>
    private void ConfigureCloud_Click(object sender, RoutedEventArgs e)
    {
        // With no cloud row selected, a null name is passed, so the dialog can open without a
        // preselected service.
        var dialog = new AiServiceWindow(_options, _settings, (CloudGrid.SelectedItem as CloudRow)?.Name) { Owner = this };
        if (dialog.ShowDialog() == true) { RefreshCloud(); ShowStatus(null, Loc.T("AiSet_SaveHint")); }
    }

    /// <summary>A double click on a cloud service opens its dialog, like Configure.</summary>
    private void CloudGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => ConfigureCloud_Click(sender, e);

    /// <summary>Removes the selected cloud service from the settings.</summary>
    private void RemoveCloud_Click(object sender, RoutedEventArgs e)
    {
        // The service is removed from the settings directly, unlike the grids, and takes effect
        // only on save.
        if (CloudGrid.SelectedItem is CloudRow row) { _settings.CloudServices.Remove(row.Service); RefreshCloud(); }
    }

    /// <summary>Occurs when OpenFile is clicked.</summary>
    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing file is created with the defaults first, so the editor always opens an
            // existing file; the path is quoted for spaces.
            if (!File.Exists(_options.SettingsPath)) AiSettings.CreateDefault().Save(_options.SettingsPath);
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{_options.SettingsPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { ShowStatus(false, ex.Message); }
    }

    /// <summary>Writes the edited catalog to the settings file and closes; a failed write is shown and the window stays.</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ApplyEdits();
        try
        {
            _settings.Save(_options.SettingsPath);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus(false, ex.Message);
        }
    }

    /// <summary>Shows a status line in this window.</summary>
    private void ShowStatus(bool? success, string text)
    {
        StatusText.Text = text;
        // Null means a neutral hint in the muted color, true success, false error.
        StatusText.Foreground = success switch { true => SuccessBrush, false => ErrorBrush, _ => (Brush)FindResource("TextMuted") };
    }

    /// <summary>Editable row for a command-line agent.</summary>
    private sealed class AgentRow
    {
        /// <summary>Creates a row from an agent configuration.</summary>
        public static AgentRow From(CliAgentConfig c) => new() { Name = c.Name, Command = c.Command, Arguments = AiSettingsEditing.JoinArguments(c.Arguments) };

        /// <summary>Converts the row into an agent configuration.</summary>
        public CliAgentConfig ToConfig() => new() { Name = Name.Trim(), Command = Command.Trim(), Arguments = AiSettingsEditing.SplitArguments(Arguments) };
        /// <summary>Gets or sets the agent name.</summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>Gets or sets the command that starts the agent.</summary>
        public string Command { get; set; } = string.Empty;
        /// <summary>Gets or sets the command-line arguments as one text.</summary>
        public string Arguments { get; set; } = string.Empty;
    }

    /// <summary>Display row for a configured cloud service.</summary>
    private sealed record CloudRow(CloudServiceConfig Service, string Key)
    {
        /// <summary>Gets the service name.</summary>
        public string Name => Service.Name;
        /// <summary>Gets the provider shown for the service.</summary>
        public string Provider => Service.Provider == CloudProvider.Anthropic ? "Anthropic" : "OpenAI-kompatibel";
        /// <summary>Gets the endpoint shown for the service.</summary>
        public string Endpoint => Service.Provider == CloudProvider.Anthropic ? "api.anthropic.com" : Service.Endpoint ?? string.Empty;
        /// <summary>Gets the model of the service.</summary>
        public string Model => Service.Model;
    }
}
