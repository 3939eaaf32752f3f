/*
 * Reads the install record from the registry and checks whether an executable sits directly in the
 * recorded install folder.
 */
namespace Pelmeto.MarkDownTools.Windows.Integration;

using System;
using System.IO;
using Microsoft.Win32;

/// <summary>The per-machine install record written at the key-path below.</summary>
public sealed record InstallInfo(string Version, string Folder, bool Explorer, bool EdgeViewer, bool NotepadPlusPlus)
{
    public const string KeyPath = @"Software\n-dimensions\ZENMETRA MarkDown Tools";

    /// <summary>Null when absent or malformed.</summary>
    public static InstallInfo Read(RegistryKey root = null)
    {
        // The machine hive is the default. A missing key, or a Version or InstallFolder that is
        // not a string, yields null, while missing feature flags read as false.
        using (var key = (root ?? Registry.LocalMachine).OpenSubKey(KeyPath))
        {
            if (key == null
                || key.GetValue("Version") is not string version
                || key.GetValue("InstallFolder") is not string folder)
            {
                return null;
            }

            return new InstallInfo(version, folder, Flag(key, "FeatureExplorer"),
                Flag(key, "FeatureEdgeViewer"), Flag(key, "FeatureNotepadPlusPlus"));
        }
    }

    /// <summary>True when the exe lives in this install's folder.</summary>
    public bool Contains(string exe)
    {
        static string Full(string path) => Path.GetFullPath(path).TrimEnd('\\');
        // Trailing backslashes are trimmed, so "C:\Tools\" and the folder of "C:\Tools\app.exe"
        // both compare as "C:\Tools"; an exe in a subfolder does not match.
        return string.Equals(Full(Path.GetDirectoryName(exe) ?? string.Empty), Full(Folder),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only a nonzero DWORD counts as set; a string value such as "1" reads as false.
    /// </summary>
    static bool Flag(RegistryKey key, string name) => key.GetValue(name) is int value && value != 0;
}
