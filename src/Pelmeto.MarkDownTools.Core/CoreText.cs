using System.Globalization;
using System.Resources;

namespace Pelmeto.MarkDownTools.Core;

/// <summary>
/// The library's own texts, from the resources <c>Resources.Strings</c> (neutral German, <c>en</c>).
/// Look-ups follow <see cref="CultureInfo.CurrentUICulture"/>, which the app sets from its settings.
/// </summary>
public static class CoreText
{
    private static readonly ResourceManager Resources = new("Pelmeto.MarkDownTools.Core.Resources.Strings", typeof(CoreText).Assembly);

    /// <summary>
    /// The text for <paramref name="key"/>. A missing key yields "[key]", so a gap shows up visibly.
    /// </summary>
    public static string T(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>
    /// The text for <paramref name="key"/> with its placeholders filled; numbers and dates use
    /// <see cref="CultureInfo.CurrentCulture"/>.
    /// </summary>
    public static string F(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);
}
