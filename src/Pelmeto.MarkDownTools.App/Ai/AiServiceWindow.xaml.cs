/*
 * A WPF dialog that edits one entry of the settings' cloud service list or adds a new
 * OpenAI-compatible one. The constructor fills the provider box with every service name plus a
 * trailing entry for another service. Each selection change resets all fields from the chosen
 * service. Loading models lists the provider's models with the key from KeyToUse, which also tests
 * that key. Save checks the input, changes the shared service list in place, adding an entry if
 * needed, stores the model and key, and returns the result through Service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Pelmeto.MarkDownTools.Windows.Ai;

namespace Pelmeto.MarkDownTools.App.Ai;

/// <summary>
/// Configures one cloud service: the API key, the endpoint and the model; available models
/// are loaded from the models list of the service. The key is stored encrypted for the Windows user
/// (DPAPI) – never as plain text.
/// </summary>
public partial class AiServiceWindow : Window
{
    /// <summary>
    /// Label of the last combo entry; its index equals _services.Count, which the selection handler
    /// turns into a null _current.
    /// </summary>
    private const string OtherService = "Anderer OpenAI-kompatibler Dienst …";

    private readonly AiOptions _options;
    /// <summary>
    /// This is the same list instance as settings.CloudServices, so the Add and field changes in
    /// Save go straight into the settings object.
    /// </summary>
    private readonly List<CloudServiceConfig> _services;

    /// <summary>Die aktuelle Auswahl: ein fester Dienst oder null für den Ergänzungs-Eintrag.</summary>
    private CloudServiceConfig? _current;

    /// <summary>Der konfigurierte Dienst nach OK.</summary>
    public CloudServiceConfig? Service { get; private set; }

    /// <param name="select">einen Dienst vorauswählen.</param>
    public AiServiceWindow(AiOptions options, AiSettings settings, string? select = null)
    {
        InitializeComponent();
        _options = options;
        _services = settings.CloudServices;

        foreach (var service in _services)
        {
            ProviderBox.Items.Add(service.Name);
        }
        ProviderBox.Items.Add(OtherService);

        // When select is null or matches no name (case-insensitive), FindIndex gives -1 and
        // Math.Max falls back to index 0; with an empty list, index 0 is the entry for another
        // service.
        int index = select is null ? -1
                  : _services.FindIndex(s => string.Equals(s.Name, select, StringComparison.OrdinalIgnoreCase));
        ProviderBox.SelectedIndex = Math.Max(0, index);
    }

    private void ProviderBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // An index inside the service range picks that service. The trailing entry (index ==
        // Count) or -1 gives null, which stands for a new service.
        _current = ProviderBox.SelectedIndex >= 0 && ProviderBox.SelectedIndex < _services.Count
            ? _services[ProviderBox.SelectedIndex] : null;
        bool isOther = _current is null;

        // fester Dienst: Anzeigename, Endpunkt sind vorgegeben.
        NameRow.Visibility = isOther ? Visibility.Visible : Visibility.Collapsed;
        // Anthropic hides the endpoint completely. The new-service entry shows it editable, and
        // other fixed services show it read-only.
        EndpointRow.Visibility = _current?.Provider == CloudProvider.Anthropic ? Visibility.Collapsed : Visibility.Visible;
        EndpointBox.IsReadOnly = !isOther;

        NameBox.Text = isOther ? string.Empty : _current!.Name;
        EndpointBox.Text = _current?.Endpoint ?? "https://";
        ModelBox.Items.Clear();
        ModelBox.Text = _current?.Model ?? string.Empty;
        // The key box is cleared on every switch, so a typed key never carries over to a different
        // service.
        KeyBox.Clear();
        RemoveKey.IsChecked = false;
        RemoveKey.Visibility = string.IsNullOrEmpty(_current?.ProtectedApiKey)
            ? Visibility.Collapsed : Visibility.Visible;

        string? envVar = _current?.ApiKeyVariable;
        bool envSet = !string.IsNullOrEmpty(envVar) && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(envVar));
        // Priority of the hint: a stored key first, then a set environment variable, otherwise the
        // DPAPI note, with the variable name added if one is configured.
        KeyState.Text = !string.IsNullOrEmpty(_current?.ProtectedApiKey)
            ? "Ein Schlüssel ist gespeichert. Leer lassen, um ihn zu behalten."
            : envSet ? $"Die Umgebungsvariable {envVar} ist gesetzt und wird verwendet, solange hier kein Schlüssel gespeichert ist."
            : "Wird verschlüsselt für Ihr Windows-Konto gespeichert (DPAPI)" + (string.IsNullOrEmpty(envVar) ? "." : $" – alternativ die Umgebungsvariable {envVar} setzen.");
        ShowStatus(null, string.Empty);
    }

    /// <summary>der im Dialog aktuell nutzbare Schlüssel: eingetippt, gespeicherter oder aus der Umgebung.</summary>
    private string? KeyToUse()
    {
        // A typed key always wins. Otherwise a checked removal box yields null, so loading and
        // saving refuse to work without a new key.
        if (KeyBox.Password.Length > 0)
        {
            return KeyBox.Password;
        }
        return RemoveKey.IsChecked == true ? null : _current?.ResolveApiKey(_options.AppName);
    }

    /// <summary>Modelle des Dienstes laden – liefert zugleich die Probe, dass der Schlüssel funktioniert.</summary>
    private async void LoadModels_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyToUse();
        if (key is null)
        {
            ShowStatus(false, "Zuerst den API-Schlüssel eingeben.");
            return;
        }

        LoadModelsButton.IsEnabled = false;
        ShowStatus(null, "Modelle werden geladen …");
        try
        {
            // Anthropic lists models without an endpoint; every other provider uses the trimmed
            // endpoint text and a 20-second timeout.
            var models = _current?.Provider == CloudProvider.Anthropic
                ? await AnthropicChatClient.ListModelsAsync(key)
                : await OpenAiChatClient.ListModelsAsync(EndpointBox.Text.Trim(), key, TimeSpan.FromSeconds(20));
            // The typed model is saved and restored, so refilling the item list does not wipe it.
            string current = ModelBox.Text;
            ModelBox.Items.Clear();
            foreach (var model in models)
            {
                ModelBox.Items.Add(model);
            }
            ModelBox.Text = current;
            ModelBox.IsDropDownOpen = models.Count > 0;
            ShowStatus(true, $"{models.Count} Modelle verfügbar – der Schlüssel funktioniert.");
        }
        catch (AiException ex)
        {
            ShowStatus(false, ex.Message);
        }
        finally
        {
            // Runs after both success and AiException, so the button is re-enabled either way.
            LoadModelsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks in order: name and a valid absolute endpoint (new service only), then the model, then
    /// a usable key. The first failure shows a message and returns before anything is changed.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text) ||
                !Uri.TryCreate(EndpointBox.Text.Trim(), UriKind.Absolute, out _))
            {
                ShowStatus(false, "Name und Endpunkt (z. B. https://mein-dienst.example.com/v1) angeben.");
                return;
            }
        }
        if (string.IsNullOrWhiteSpace(ModelBox.Text))
        {
            ShowStatus(false, "Ein Modell angeben (oder „Modelle laden“).");
            return;
        }
        if (KeyToUse() is null)
        {
            ShowStatus(false, "Einen API-Schlüssel eingeben – ohne Schlüssel ist der Dienst nicht nutzbar.");
            return;
        }

        // Ergänzungs-Dienst: ggf. in die Dienste aufnehmen – der Schlüssel kommt verschlüsselt mit.
        var service = _current;
        if (service is null)
        {
            string name = NameBox.Text.Trim();
            // A name matching an existing service in any letter case updates that entry instead of
            // adding a duplicate.
            service = _services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (service is null)
            {
                service = new CloudServiceConfig { Name = name, Provider = CloudProvider.OpenAi };
                _services.Add(service);
            }
            service.Endpoint = EndpointBox.Text.Trim();
        }
        service.Model = ModelBox.Text.Trim();
        // An empty key box keeps the stored key unless removal is checked, in which case
        // SetApiKey(null, …) clears it.
        if (KeyBox.Password.Length > 0)
        {
            service.SetApiKey(KeyBox.Password, _options.AppName);
        }
        else if (RemoveKey.IsChecked == true)
        {
            service.SetApiKey(null, _options.AppName);
        }
        Service = service;
        // Setting DialogResult closes a window shown with ShowDialog and reports success to the
        // caller.
        DialogResult = true;
    }

    private void ShowStatus(bool? success, string text)
    {
        StatusText.Text = text;
        // null uses the muted theme brush, true a green brush and false a red one.
        StatusText.Foreground = success == null ? (Brush)FindResource("TextMuted")
            : success == true ? new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69))
            : new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    }
}
