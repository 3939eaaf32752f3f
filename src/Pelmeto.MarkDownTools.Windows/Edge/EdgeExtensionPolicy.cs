using Microsoft.Win32;
using Pelmeto.MarkDownTools.Windows.Integration;

namespace Pelmeto.MarkDownTools.Windows.Edge;

/// <summary>The Markdown Viewer extension as Edge is told to install it.</summary>
/// <remarks>
/// <para>
/// The force-install list is how Microsoft expects an extension to be rolled out on a managed
/// PC: a numbered list under
/// <c>HKLM\SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist</c>, each value one
/// <c>id;update-url</c> pair. Edge installs and keeps the extension, and uninstalling cannot
/// remove it from its own page.
/// </para>
/// <para>
/// The id is derived from the public key baked into crx/manifest.json, so it is the same for
/// every build of the extension.
/// </para>
/// </remarks>
public static class EdgeExtensionPolicy
{
    /// <summary>
    /// Fixed in the code; every registry match and both profile folders are keyed on this exact
    /// string.
    /// </summary>
    public const string ExtensionId = "cgfmehpekedojlmjepoimbfcafopimdg";
    public const string UpdateUrl = "https://edge.microsoft.com/extensionwebstorebase/v1/crx";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";

    public static string Entry => $"{ExtensionId};{UpdateUrl}";

    /// <summary>The name the extension is already registered under, or null.</summary>
    public static string? Find(RegistryKey? list)
    {
        if (list is null)
            return null;
        // Only the first matching name is returned, so a duplicate entry left by hand stays in the
        // list until Remove runs.
        return (from v in Numbered(list)
                where IsOurs(list.GetValue(v.Name))
                select v.Name).FirstOrDefault();
    }

    public static bool IsSet(RegistrationScope scope)
    {
        using var list = ShellRegistration.Root(scope).OpenSubKey(KeyPath);
        return Find(list) is not null;
    }

    /// <summary>Makes sure the extension is in the list, once. Returns the value name used.</summary>
    public static string Set(RegistryKey list)
    {
        var existing = Find(list);
        if (existing is not null)
        {
            // Rewrite the value anyway - a stale url is one of the ways this goes wrong.
            list.SetValue(existing, Entry, RegistryValueKind.String);
            return existing;
        }
        // Picks the lowest free positive number, so a gap left by hand is filled before the list
        // grows: with names 1, 2 and 4 the entry goes in as 3.
        var used = Numbered(list).Select(v => v.Index).ToHashSet();
        var next = 1;
        while (used.Contains(next)) next++;
        var name = next.ToString(System.Globalization.CultureInfo.InvariantCulture);
        list.SetValue(name, Entry, RegistryValueKind.String);
        return name;
    }

    public static string Set(RegistrationScope scope)
    {
        using var list = ShellRegistration.Root(scope).CreateSubKey(KeyPath, writable: true)!;
        return Set(list);
    }

    /// <summary>
    /// Removes our entry and renumbers the rest, because the value names have to stay numeric and
    /// contiguous from 1 for the policy to be read at all.
    /// </summary>
    public static int Remove(RegistryKey list)
    {
        // Every numbered value, ours and not; the count difference against keep is what tells
        // whether anything matched.
        var numbered = Numbered(list).OrderBy(v => v.Index).ToList();
        // Value and kind are captured before any deletion, because the values are rewritten under
        // new names afterwards.
        var keep = numbered.Where(v => !IsOurs(list.GetValue(v.Name)))
                       .Select(v => (v.Index, value: list.GetValue(v.Name)!, kind: list.GetValueKind(v.Name)))
                       .ToList();
        // Nothing of ours was found, so the list is left untouched rather than renumbered.
        if (numbered.Count == keep.Count)
            return 0;
        // All numbered values go first, so a rewrite under a new name can never collide with an
        // old name still in place.
        foreach (var v in numbered)
        {
            list.DeleteValue(v.Name, throwOnMissingValue: false);
        }
        // Survivors are renumbered 1, 2, 3 in their old order, with their original value kinds.
        var n = 1;
        foreach (var (_, value, kind) in keep)
        {
            list.SetValue(n.ToString(System.Globalization.CultureInfo.InvariantCulture), value, kind);
            n++;
        }
        return numbered.Count - keep.Count;
    }

    public static int Remove(RegistrationScope scope)
    {
        using var list = ShellRegistration.Root(scope).OpenSubKey(KeyPath, writable: true);
        return list is null ? 0 : Remove(list);
    }

    /// <summary>
    /// Matches on prefix after trimming, ignoring case, so an entry with a different update url
    /// still counts as ours.
    /// </summary>
    private static bool IsOurs(object? value) =>
        value is string s && s.Trim().StartsWith(ExtensionId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names that are not plain positive integers (signs, spaces, zero) get index 0 and are left
    /// out, so Set and Remove never touch them.
    /// </summary>
    private static IEnumerable<(string Name, int Index)> Numbered(RegistryKey list) =>
        from n in list.GetValueNames()
        let i = int.TryParse(n, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
        where i > 0
        select (n, i);
}
