namespace Pelmeto.MarkDownTools.Windows.Integration;

/// <summary>The registry hive an entry is written to or found in.</summary>
public enum RegistrationScope
{
    /// <summary>HKEY_CURRENT_USER.</summary>
    CurrentUser = 0,

    /// <summary>HKEY_LOCAL_MACHINE.</summary>
    Machine = 1,
}

/// <summary>How one shell entry stands against the command it should run.</summary>
public enum EntryState
{
    /// <summary>No command in either hive.</summary>
    Missing,

    /// <summary>The command runs this program with the expected arguments.</summary>
    Registered,

    /// <summary>A command exists but points elsewhere or uses other arguments.</summary>
    Different,
}
