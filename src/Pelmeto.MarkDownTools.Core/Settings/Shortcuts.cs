using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// One remappable viewer command.
/// </summary>
public sealed record ShortcutAction( string Id, string Group, IReadOnlyList<string> Defaults );

/// <summary>
/// Catalogue of the viewer's remappable shortcuts plus the gesture rules that keep them honest.
/// </summary>
/// <remarks>
/// Everything here stays pure (no UI): Normalize is culture-independent, Check returns a
/// machine state rather than text, and the overrides round trip through plain strings.
/// </remarks>
public static class Shortcuts
{
	// Command groups, in the order the Preferences lists them.
	public const string GroupFile = "file";
	public const string GroupEdit = "edit";
	public const string GroupFormat = "format";
	public const string GroupNavigation = "navigation";

	/// <summary>
	/// Every remappable command, with its fixed defaults. Order is the menu order.
	/// </summary>
	public static readonly IReadOnlyList<ShortcutAction> Actions =
	[
		new("open",          GroupFile, ["Ctrl+O"]),
		new("openFolder",    GroupFile, ["Ctrl+Shift+O"]),
		new("save",          GroupFile, ["Ctrl+S"]),
		new("saveAs",        GroupFile, ["Ctrl+Shift+S"]),
		new("close",         GroupFile, ["Ctrl+W", "Ctrl+F4"]),
		new("rename",        GroupFile, ["F2"]),
		new("openEditor",    GroupFile, ["Ctrl+E"]),
		new("refresh",       GroupFile, ["F5"]),

		new("search",        GroupEdit, ["Ctrl+F"]),
		new("replace",       GroupEdit, ["Ctrl+H"]),
		new("aiPrompt",      GroupEdit, ["Ctrl+K"]),

		new("italic",        GroupFormat, ["Ctrl+Shift+K", "Ctrl+I"]),
		new("bold",          GroupFormat, ["Ctrl+Shift+F", "Ctrl+B"]),
		new("underline",     GroupFormat, ["Ctrl+Shift+U", "Ctrl+U"]),
		new("boldItalic",    GroupFormat, ["Ctrl+Shift+I"]),
		new("strikethrough", GroupFormat, ["Ctrl+Shift+D"]),
		new("highlight",     GroupFormat, ["Ctrl+Shift+H"]),
		new("normal",        GroupFormat, ["Ctrl+Space"]),

		new("nextDocument",     GroupNavigation, ["Ctrl+Tab", "Ctrl+Next"]),
		new("previousDocument", GroupNavigation, ["Ctrl+Shift+Tab", "Ctrl+PageUp"]),
		new("back",             GroupNavigation, ["Alt+Left", "BrowserBack"]),
		new("forward",          GroupNavigation, ["Alt+Right", "BrowserForward"]),
	];

	/// <summary>
	/// Matches the id case-insensitively and returns null when no action has it, so a saved id in
	/// another casing still finds its command.
	/// </summary>
	public static ShortcutAction? Find( string id )
		=> Actions.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

	/// <summary>Keys that are never remappable - clipboard, undo and field editing, full screen, close and zoom.</summary>
	public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Ctrl+Z", "Ctrl+Y", "Ctrl+X", "Ctrl+C", "Ctrl+V", "Ctrl+A",
		"Ctrl+Insert", "Shift+Insert", "Shift+Delete",
		"F11", "Escape", "Alt+F4",
		// Zoom in/out/reset.
		"Ctrl+OemPlus", "Ctrl+Add", "Ctrl+OemMinus", "Ctrl+Subtract",
		"Ctrl+D0", "Ctrl+NumPad0",
	};

	#region Normalize

	//  Alternative key names mapped to one spelling. Looked up case-insensitively.
	private static readonly Dictionary<string, string> KeyAliases
		= new( StringComparer.OrdinalIgnoreCase )
		{
			["PageDown"] = "Next",
			["PgDn"]     = "Next",
			["PageUp"]   = "PageUp",
			["Prior"]    = "PageUp",
			["PgUp"]     = "PageUp",
			["Esc"]      = "Escape",
			["Return"]   = "Enter",
			["Del"]      = "Delete",
			["Ins"]      = "Insert",
			["Plus"]     = "OemPlus", // a bare "+" in the config file would otherwise read as "+ +"
			["Minus"]    = "OemMinus",
		};

	/// <summary>
	/// One canonical spelling for a gesture: modifiers in the order Ctrl, Shift, Alt,
	/// followed by the key, e.g. "Ctrl+Shift+1", "Alt+Left", "Escape". "Control"/"Strg"
	/// read as Ctrl and "Umschalt" as Shift; a trailing "++" means the plus key.
	/// A blank gesture, an empty token (doubled "+"), two non-modifier keys or nothing
	/// but modifiers all normalize to null - such a line is rejected, never partially read.
	/// </summary>
	public static string? Normalize( string? gesture )
	{
		if (string.IsNullOrWhiteSpace(gesture))
			return null; // nothing was asked for, which is not a gesture at all

		var text = gesture.Trim();
		// A trailing "++" is cut off and replaced by the plus key, so "Ctrl++" gives ["Ctrl",
		// "OemPlus"]. A plain split would leave two empty tokens and the gesture would be
		// rejected.
		var tokens = text.EndsWith("++", StringComparison.Ordinal)
			? text[..^2].Split('+').Append("OemPlus") // "Ctrl++": the key after the FIRST plus, never the second
			: text.Split('+');

		var ctrl  = false;
		var shift = false;
		var alt   = false;
		string? key = null;

		foreach (var raw in tokens.Select(p => p.Trim()))
		{
			// Modifier names are compared in invariant lower case, so "CTRL", "Control" and "strg"
			// all set the same flag whatever the current culture is.
			switch (raw.ToLowerInvariant())
			{
				case "ctrl" or "control" or "strg": ctrl  = true; continue;
				case "shift" or "umschalt":         shift = true; continue;
				case "alt":                         alt   = true; continue;
				// An empty token comes from a doubled or leading "+", such as "Ctrl++A" or "+A".
				// Only a trailing "++" is read as the plus key.
				case "":                            return null; // a doubled "+" - never guess at it
			}

			if (key is not null)
				return null; // two non-modifier keys: not one gesture, so not a valid binding

			// Known aliases map to their single spelling. Any other key keeps its own text with
			// only the first letter raised, so "left" becomes "Left" but "pagedown" still goes
			// through the alias table.
			key = KeyAliases.TryGetValue(raw, out var aliased)
				? aliased
				: char.ToUpperInvariant(raw[0]) + raw[1..];
		}

		if (key is null)
			return null; // nothing but modifiers is not a gesture either

		// Modifiers are always written in the order Ctrl, Shift, Alt however they were typed, so
		// "alt+shift+ctrl+x" and "Ctrl+Shift+Alt+X" come out equal.
		return (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "") + (alt ? "Alt+" : "") + key;
	}

	#endregion

	#region Check

	/// <summary>
	/// Whether a binding is acceptable.
	/// </summary>
	/// <remarks>
	/// Does NOT demand a modifier on a `Browser*` key (the mouse's back and forward
	/// buttons) or on the function keys F1-F24. Any other key needs Ctrl or Alt, so that
	/// a binding cannot swallow plain typing.
	/// </remarks>
	public static ShortcutProblem Check( string? gesture )
	{
		// Normalizing first means the checks below and the Reserved set only ever see the
		// canonical spelling.
		var normalized = Normalize(gesture);

		if (normalized is null)
			return ShortcutProblem.Invalid;

		if (Reserved.Contains(normalized))
			return ShortcutProblem.Reserved;

		// Ctrl can only come first in a normalized gesture, while Alt comes after any Ctrl or
		// Shift, so Alt is searched anywhere in the string. Shift alone does not count as a
		// modifier.
		var hasControl = normalized.StartsWith("Ctrl+", StringComparison.Ordinal)
			|| normalized.Contains("Alt+", StringComparison.Ordinal);

		// The key is whatever follows the last "+", for example "Ctrl+Shift+F5" gives "F5". A bare
		// key has no "+", so it gives the whole string.
		var key = normalized[(normalized.LastIndexOf('+') + 1)..];

		// Only F1 to F24 pass this test. "F25" or a key named "Foo" fails the number test and
		// still needs a modifier.
		var functionKey = key.Length >= 2 && key[0] == 'F' && int.TryParse(key[1..], out var number)
			&& number is >= 1 and <= 24;

		var browserKey = key.StartsWith("Browser", StringComparison.Ordinal);

		return hasControl || functionKey || browserKey
			? ShortcutProblem.None
			: ShortcutProblem.NeedsModifier;
	}

	#endregion

	#region Overrides round trip

	/// <summary>
	/// The gestures that are actually bound: the saved list for an action when there is
	/// one, otherwise the default. Every saved row is normalized (unreadable rows dropped,
	/// duplicates removed), so the rest of the program compares one spelling per key.
	/// </summary>
	public static Dictionary<string, IReadOnlyList<string>> Effective(
		IReadOnlyDictionary<string, List<string>>? saved )
	{
		var effective = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

		// Only known action ids make it into the result, so saved entries for unknown ids are
		// dropped. A saved empty list is used as it is, which leaves that action with no gesture.
		foreach (var action in Actions)
			effective[action.Id] = saved?.TryGetValue(action.Id, out var gestures) == true && gestures is not null
				? gestures.Select(Normalize).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList()
				: action.Defaults;

		return effective;
	}

	/// <summary>
	/// Only the actions whose effective binding departs from the shipped one - that is
	/// the part that gets stored, so restoring every default leaves nothing behind.
	/// </summary>
	public static Dictionary<string, List<string>> Overrides(
		IReadOnlyDictionary<string, IReadOnlyList<string>> effective )
	{
		var overrides = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		foreach (var action in Actions)
		{
			// The comparison depends on order. Defaults listed in a different order count as a
			// change and are stored as an override.
			if (!effective.TryGetValue(action.Id, out var gestures)
				|| gestures.SequenceEqual(action.Defaults, StringComparer.OrdinalIgnoreCase))
				continue;

			// This copies the gestures into a new list, so later edits to the effective map do not
			// change the stored overrides.
			overrides[action.Id] = [.. gestures];
		}

		return overrides;
	}

	/// <summary>
	/// The command already holding a gesture. <paramref name="exceptId"/> is the action
	/// being edited right now, so re-choosing a command's own gesture is not a conflict.
	/// </summary>
	public static string? OwnerOf(
		IReadOnlyDictionary<string, IReadOnlyList<string>> effective,
		string? gesture,
		string? exceptId = null )
	{
		// A gesture that does not normalize has no owner. The lookup returns only the first
		// matching key, even if several actions hold the same gesture.
		var normalized = Normalize(gesture);

		return normalized is null
			? null
			: effective.FirstOrDefault(kv => !string.Equals(kv.Key, exceptId, StringComparison.OrdinalIgnoreCase)
				&& kv.Value.Contains(normalized, StringComparer.OrdinalIgnoreCase)).Key;
	}

	#endregion
}
