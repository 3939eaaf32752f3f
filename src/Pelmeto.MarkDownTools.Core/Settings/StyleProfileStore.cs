using System.Text;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Stateless persistence for the profiles library: a user folder (`*.css` files under Profiles/) over a built-in app folder.</summary>
/// <remarks>
/// Holds only the two folder paths; every operation re-reads disk, so hand-dropped or
/// hand-edited `*.css` files simply appear in <see cref="List"/> on the next call.
/// </remarks>
public sealed class StyleProfileStore
{
	public const string AppSubfolder = "Profiles";
	public const string BackupSuffix = ".bak";
	public const int MaxNameLength = 60;

	public StyleProfileStore( string userFolder, string appFolder )
	{
		UserFolder = userFolder;
		AppFolder  = appFolder;
	}

	public string UserFolder { get; }
	public string AppFolder  { get; }

	/// <summary>Per-user roaming profiles folder.</summary>
	public static string DefaultUserFolder
		=> Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
			"Pelmeto", "MarkDownTools", AppSubfolder );

	/// <summary>The built-in profiles folder (<see cref="AppSubfolder"/> of the given base directory).</summary>
	public static string AppProfilesFolder( string appBaseDirectory ) => Path.Combine( appBaseDirectory, AppSubfolder );

	/// <summary>All profiles, app-shipped folder first then user files (a user file with a built-in's name wins and keeps its own source), sorted with "Standard" first above an alphabetised rest. Always contains the built-in even with both folders absent.</summary>
	public IReadOnlyList<StyleProfile> List()
	{
		// Names are compared case-insensitively, so "dark.css" in the user folder shadows
		// "Dark.css" in the app folder.
		var found = new Dictionary<string, StyleProfile>( StringComparer.OrdinalIgnoreCase );

		// App-shipped first, user second: the `found[name] = ...` overwrite below is what lets a
		// user file with a built-in's name shadow it.
		foreach ( var ( folder, source ) in new[] { (AppFolder, ProfileSource.App), (UserFolder, ProfileSource.User) } )
		{
			if ( !Directory.Exists( folder ) )
				continue;

			foreach ( var path in Directory.EnumerateFiles( folder, $"*{StyleProfile.Extension}" ) )
			{
				// This keeps only files that really end in ".css", because EnumerateFiles can also
				// return files whose extension merely starts with ".css".
				if ( !path.EndsWith( StyleProfile.Extension, StringComparison.OrdinalIgnoreCase ) )
					continue;

				var name = Path.GetFileNameWithoutExtension( path );

				found[name] = Read( name, path, source );
			}
		}

		// The built-in is added only when no file named "Standard" exists, so a file of that name
		// replaces it.
		found.TryAdd( StyleProfile.DefaultName, StyleProfile.Empty );

		return found.Values
			.OrderBy( p => string.Equals( p.Name, StyleProfile.DefaultName, StringComparison.OrdinalIgnoreCase ) ? 0 : 1 )
			.ThenBy( p => p.Name, StringComparer.CurrentCultureIgnoreCase )
			.ToList();
	}

	/// <summary>Resolves a profile by name (trimmed), user folder shadowing the app folder. <see cref="StyleProfile.DefaultName"/> falls back to the built-in when no file has that name.</summary>
	/// <returns>The profile, or null when the name is blank, invalid,
	/// or unknown everywhere.</returns>
	public StyleProfile? Find( string? name )
	{
		if ( string.IsNullOrWhiteSpace( name ) || ValidateName( name ) is not null )
			return null;

		// The user folder is tried first here, which is the reverse of List, so the same name
		// resolves to the user's copy.
		foreach ( var ( folder, source ) in new[] { (UserFolder, ProfileSource.User), (AppFolder, ProfileSource.App) } )
		{
			var candidate = Path.Combine( folder, name.Trim() + StyleProfile.Extension );

			if ( File.Exists( candidate ) )
				return Read( Path.GetFileNameWithoutExtension( candidate ), candidate, source );
		}

		// This falls back to the built-in only for the default name, and only when neither folder
		// has a file called that.
		return string.Equals( name.Trim(), StyleProfile.DefaultName, StringComparison.OrdinalIgnoreCase ) ? StyleProfile.Empty : null;
	}

	/// <summary>The remembered-profile lookup: <see cref="Find"/>, degrading to the built-in rather than failing.</summary>
	public StyleProfile Resolve( string? name ) => Find( name ) ?? Find( StyleProfile.DefaultName ) ?? StyleProfile.Empty;

	/// <summary>Whether the app folder really ships this name (literal file probe, NOT affected by a same-named user file shadowing it).</summary>
	public bool HasAppProfile( string name ) => File.Exists( Path.Combine( AppFolder, name.Trim() + StyleProfile.Extension ) );

	/// <summary>Creates or overwrites a user profile, written through a temporary file; the previous file is kept as a `.bak` sibling first.</summary>
	public StyleProfile Save( string name, string theme, string css )
	{
		if ( ValidateName( name ) is string invalid )
			throw new ArgumentException( invalid, nameof(name) );

		name = name.Trim();

		var profile = new StyleProfile( name, ViewerSettings.Themes.Contains( theme ) ? theme : string.Empty, css,
			ProfileSource.User, Path.Combine( UserFolder, name + StyleProfile.Extension ) );

		Directory.CreateDirectory( UserFolder );

		// The .bak copy is made before writing, so a failed write still leaves the previous
		// content recoverable.
		if ( File.Exists( profile.FilePath ) )
			File.Copy( profile.FilePath!, profile.FilePath! + BackupSuffix, overwrite: true );

		// The text is written to a temporary file and then moved over the target, so a crash
		// mid-write never leaves a half-written profile.
		var temp = profile.FilePath + ".tmp";

		// The file is written as UTF-8 without a byte order mark, so the header regex still
		// matches at the start of the text.
		File.WriteAllText( temp, profile.ToFileText(), new UTF8Encoding( false ) );
		File.Move( temp, profile.FilePath!, overwrite: true );

		return profile;
	}

	/// <summary>Deletes a user profile (invalid and unknown names are a no-op), leaving a `.bak` sibling behind; true when a file was actually removed.</summary>
	public bool Delete( string name )
	{
		if ( ValidateName( name ) is not null )
			return false;

		var path = Path.Combine( UserFolder, name.Trim() + StyleProfile.Extension );

		if ( !File.Exists( path ) )
			return false;

		// The file is backed up before it is removed, so a deleted profile can still be recovered
		// from its .bak copy.
		File.Copy( path, path + BackupSuffix, overwrite: true );
		File.Delete( path );

		return true;
	}

	/// <summary>Null when the name is usable; otherwise the reason (Save refuses rather than sanitising - a profile is a file the user addresses by name).</summary>
	public static string? ValidateName( string? name )
	{
		var trimmed = name?.Trim() ?? string.Empty;

		if ( trimmed.Length == 0 )
			return CoreText.T( "Profile_NameEmpty" );

		// The length limit and the dot checks apply to the trimmed name, because that trimmed name
		// becomes the file name.
		return trimmed.Length > MaxNameLength
			|| trimmed.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0
			|| trimmed.StartsWith( '.' ) || trimmed.EndsWith( '.' )
			? CoreText.F( "Profile_NameInvalid", trimmed )
			: null;
	}

	private static StyleProfile Read( string name, string path, ProfileSource source )
		=> StyleProfile.Parse( name, File.ReadAllText( path ), source, path );
}
