using System;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// i18n: Ressourcen <c>Resources.Strings</c> (Fallback de). XAML per <see cref="TExtension"/> ({ui:T key}),
/// Code-Behind per <see cref="T"/> – beides folgt der aktiven <see cref="CultureInfo.CurrentUICulture"/>, die
/// <see cref="Apply"/> aus dem Einstellungswert setzt.
/// </summary>
public static class Loc
{
    public static readonly string[] Supported = { "de", "en" };
    private static readonly ResourceManager Resources = new("Pelmeto.MarkDownTools.App.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// A missing key yields "[key]" rather than null, so a missing translation shows up visibly in
    /// the interface.
    /// </summary>
    public static string T(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>
    /// The template comes from the UI culture, while numbers and dates inside it are formatted with
    /// CurrentCulture.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    /// <summary>Mnemonik-Unterstrich und Auslassungspunkte entfernen (Dialogtitel, Statuszeilen).</summary>
    public static string Plain(string key) => T(key).Replace("_", string.Empty, StringComparison.Ordinal).TrimEnd(' ', '…');

    /// <summary>Einstellung ("de"/"en"/"" = Systemsprache, unbekannt → de) auf eine unterstützte Kultur abbilden.</summary>
    public static string Resolve(string? setting)
    {
        // An empty or whitespace setting means the installed system language; other values are
        // only trimmed and compared case-insensitively, so " EN " maps to "en".
        var lang = string.IsNullOrWhiteSpace(setting) ? CultureInfo.InstalledUICulture.TwoLetterISOLanguageName : setting.Trim();
        // Any language outside Supported, including an unknown system language, falls back to
        // "de".
        return Supported.FirstOrDefault(s => s.Equals(lang, StringComparison.OrdinalIgnoreCase)) ?? "de";
    }

    /// <summary>Aktiven Sprachwert anwenden. Neue Fenster übernehmen die Kultur.</summary>
    public static void Apply(string? setting)
    {
        var culture = CultureInfo.GetCultureInfo(Resolve(setting));
        // Setting the default as well makes threads created later, and their windows, pick up the
        // language, not only the calling thread.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}

/// <summary>XAML-Markup-Extension {ui:T key}.</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : System.Windows.Markup.MarkupExtension
{
    public TExtension() { }
    public TExtension(string key) => Key = key;

    [System.Windows.Markup.ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// The text is looked up once when the XAML loads, so a language change only reaches windows
    /// created afterwards.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
