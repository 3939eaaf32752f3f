using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>A named style profile: an optional theme override plus CSS override text.</summary>
/// <param name="Name">Display name == file name without extension.</param>
/// <param name="Theme">Named theme override; empty means "use the editor's current theme".</param>
/// <param name="Css">Override CSS text; empty means "no overrides" (the built-in profile is exactly this).</param>
/// <param name="Source">Where it lives and who may write it.</param>
/// <param name="FilePath">Absolute file path of a file-based profile; null for the built-in Standard.</param>
public sealed record StyleProfile( string Name, string Theme, string Css, ProfileSource Source = ProfileSource.User, string? FilePath = null )
{
	public const string DefaultName = "Standard";
	public const string Extension = ".css";

	//  Metadata rides IN the file as its first-line comment. A header-less file simply has no theme.
	private static readonly Regex HeaderLine = new( @"\A\s*/\*\s*nafmd-profile\b(?<args>[^*]*)\*/[ \t]*(\r\n|\n|\r)?", RegexOptions.CultureInvariant, TimeSpan.FromSeconds( 1 ) );
	/// <summary>
	/// Only word characters and hyphens are taken as the theme value, so "theme=dark;" reads as
	/// "dark".
	/// </summary>
	private static readonly Regex ThemeArg = new( @"\btheme\s*=\s*(?<v>[\w-]+)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds( 1 ) );

	/// <summary>The always-present built-in: fixed to the editor's theme, no overrides at all.</summary>
	public static StyleProfile Empty { get; } = new( DefaultName, string.Empty, string.Empty, ProfileSource.App );

	/// <summary>The theme this profile renders with: its own override when it has one, else what the editor already uses.</summary>
	public string EffectiveTheme( ViewerSettings viewer ) => Theme.Length > 0 ? Theme : viewer.Theme;

	/// <summary>Builds a profile from raw file text, reading and removing the `nafmd-profile` header line; a header without a known theme is treated as "no theme" (never fail the load).</summary>
	public static StyleProfile Parse( string name, string text, ProfileSource source = ProfileSource.User, string? path = null )
	{
		// The header counts only when it starts the text, possibly after leading whitespace. A
		// comment placed later is left inside the CSS.
		var header = HeaderLine.Match( text );

		if ( !header.Success )
			return new( name, string.Empty, text, source, path );

		var theme = ThemeArg.Match( header.Groups["args"].Value );

		// A theme that is not in ViewerSettings.Themes becomes empty rather than failing the load.
		return new StyleProfile
		(
			name,
			theme.Success && ViewerSettings.Themes.Contains( theme.Groups["v"].Value ) ? theme.Groups["v"].Value : string.Empty,
			text[ header.Length.. ],
			source,
			path
		);
	}

	/// <summary>Renders the file text to store: the header line (when themed) followed by the CSS.</summary>
	public string ToFileText()
		=> Theme.Length == 0 ? Css : $"/* nafmd-profile theme={Theme} */{Environment.NewLine}{Css}";
}
