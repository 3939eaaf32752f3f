/*
 * Defines two URL protocols and two context-menu commands that launch a given exe, and writes,
 * inspects and removes them under Software\Classes of either hive. Register writes every entry
 * unconditionally. Check reports, per entry, whether the stored command matches what Register
 * would write for that exe. Unregister deletes an entry only when its stored command names this
 * tool's exe, so other handlers on the same keys stay in place.
 */
namespace Pelmeto.MarkDownTools.Windows.Integration;

using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Pelmeto.MarkDownTools.Core.Preview;

public sealed record ShellEntry(string Id, string KeyPath, string CommandKeyPath, bool IsProtocol, string Arguments)
{
    /// <summary>
    /// The exe is always quoted: exe C:\a b\x.exe with Arguments --file "%1" gives "C:\a b\x.exe"
    /// --file "%1", where %1 is the shell's placeholder for the clicked item.
    /// </summary>
    public string Command(string exe) => "\"" + exe + "\" " + Arguments;
}

public sealed record ShellEntryStatus(ShellEntry Entry, EntryState State, RegistrationScope? FoundIn, string CurrentCommand);

/// <summary>
/// The four shell entries - two protocols and two context-menu commands - in either hive.
/// </summary>
public static class ShellRegistration
{
    public const string MenuText = "ZENMETRA MarkDown";

    /// <summary>
    /// A protocol's key is the scheme name itself, and the whole link URI is passed after --uri.
    /// </summary>
    static ShellEntry Protocol(string scheme)
        => new(scheme, scheme, scheme + @"\shell\open\command", true, @"--uri ""%1""");

    public static readonly IReadOnlyList<ShellEntry> Entries =
    [
        Protocol(ProtocolLinks.EditorScheme),
        Protocol(ProtocolLinks.AppScheme),
        new("folder-menu", @"Directory\shell\ZENMETRA-MarkDown",
            @"Directory\shell\ZENMETRA-MarkDown\command", false, @"--folder ""%1"""),
        new("md-menu", @"SystemFileAssociations\.md\shell\ZENMETRA-MarkDown",
            @"SystemFileAssociations\.md\shell\ZENMETRA-MarkDown\command", false, @"--file ""%1"""),
    ];

    /// <summary>
    /// Every scope other than Machine maps to the current-user hive.
    /// </summary>
    public static RegistryKey Root(RegistrationScope scope)
        => scope != RegistrationScope.Machine ? Registry.CurrentUser : Registry.LocalMachine;

    public const string ClassesPath = @"Software\Classes";

    public static IReadOnlyList<ShellEntryStatus> Check(
        string exe, RegistryKey userClasses = null, RegistryKey machineClasses = null)
    {
        // Keys are opened here only when the caller supplied none, and only those are disposed;
        // keys the caller supplied stay owned by the caller.
        using var ownUser = userClasses == null ? Registry.CurrentUser.OpenSubKey(ClassesPath) : null;
        using var ownMachine = machineClasses == null ? Registry.LocalMachine.OpenSubKey(ClassesPath) : null;
        var user = userClasses ?? ownUser;
        var machine = machineClasses ?? ownMachine;
        var statuses = new List<ShellEntryStatus>();
        foreach (var entry in Entries)
        {
            // The user hive wins, because the shell merges it over the machine hive. The machine
            // hive is read only when the user hive has no non-empty command.
            var (command, foundIn) = ReadCommand(user, entry, RegistrationScope.CurrentUser);
            if (command == null)
            {
                (command, foundIn) = ReadCommand(machine, entry, RegistrationScope.Machine);
            }
            // Missing means neither hive has a command. Registered means the command matches this
            // exe's command up to case and spacing. Different covers anything else, such as
            // another exe path.
            var state = command == null ? EntryState.Missing
                : SameCommand(command, entry.Command(exe)) ? EntryState.Registered : EntryState.Different;
            statuses.Add(new ShellEntryStatus(entry, state, foundIn, command));
        }
        return statuses;
    }

    public static void Register(RegistryKey classes, string exe)
    {
        var icon = "\"" + exe + "\",0";
        foreach (var entry in Entries)
        {
            using (var key = classes.CreateSubKey(entry.KeyPath, true))
            {
                if (entry.IsProtocol)
                {
                    key.SetValue(null, "URL:ZENMETRA " + entry.Id + " Protocol");
                    // The empty URL Protocol value marks the key as a URL scheme handler for the
                    // shell.
                    key.SetValue("URL Protocol", string.Empty);
                    using var icons = key.CreateSubKey("DefaultIcon", true);
                    icons.SetValue(null, icon);
                }
                else
                {
                    key.SetValue(null, MenuText);
                    key.SetValue("Icon", icon);
                }
                // The command value is overwritten on every call, so registering again points
                // existing entries at the new exe.
                using var command = classes.CreateSubKey(entry.CommandKeyPath, true);
                command.SetValue(null, entry.Command(exe));
            }
        }
    }

    public static void Register(RegistrationScope scope, string exe)
    {
        using var classes = Root(scope).CreateSubKey(ClassesPath, true);
        Register(classes, exe);
    }

    /// <summary>Removes only our own command entries; another provider's entries are left alone.</summary>
    public static int Unregister(RegistryKey classes)
    {
        var removed = 0;
        foreach (var entry in Entries)
        {
            using (var command = classes.OpenSubKey(entry.CommandKeyPath))
            {
                if (command?.GetValue(null) is string current && IsOwnCommand(current))
                {
                    // The handle on the command subkey is released before its parent tree is
                    // deleted, and false lets the delete pass if the tree is already gone.
                    command.Dispose();
                    classes.DeleteSubKeyTree(entry.KeyPath, false);
                    removed++;
                }
            }
        }
        return removed;
    }

    public static int Unregister(RegistrationScope scope)
    {
        using var classes = Root(scope).OpenSubKey(ClassesPath, true);
        // A hive without a Classes key has nothing to remove, so zero deletions are reported.
        return classes == null ? 0 : Unregister(classes);
    }

    public static bool IsOwnCommand(string command)
        => command.Contains("ZenmetraMarkDownTools.exe", StringComparison.OrdinalIgnoreCase);

    static (string Command, RegistrationScope? FoundIn) ReadCommand(
        RegistryKey classes, ShellEntry entry, RegistrationScope scope)
    {
        using var command = classes?.OpenSubKey(entry.CommandKeyPath);
        return command?.GetValue(null) is string value && value.Length > 0 ? (value, scope) : (null, null);
    }

    /// <summary>
    /// Normalize ignores leading, trailing and repeated spaces, so "x.exe"  --file "%1" equals
    /// "x.exe" --file "%1"; tabs still count.
    /// </summary>
    static bool SameCommand(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    // Whitespace-insensitive.
    static string Normalize(string command)
        => string.Join(' ', command.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
