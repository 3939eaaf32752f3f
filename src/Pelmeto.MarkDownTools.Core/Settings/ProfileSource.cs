namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Which layer a profile was found in.</summary>
public enum ProfileSource
{
    /// <summary>The user layer.</summary>
    User,
    /// <summary>The installation layer.</summary>
    App
}
