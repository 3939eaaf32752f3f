namespace Pelmeto.MarkDownTools.Windows.Edge;

/// <summary>Where a profile's viewer settings stand, as <see cref="MarkdownViewerProfile.Check"/> reports it.</summary>
public enum ViewerConfigState
{
    /// <summary>The extension is not installed in the profile.</summary>
    NotInstalled,

    /// <summary>The extension has no settings storage yet.</summary>
    NoStorage,

    /// <summary>Every desired key holds its value.</summary>
    Configured,

    /// <summary>Some keys hold other values.</summary>
    Mismatch,

    /// <summary>The storage was compacted and the keys are gone: the settings were replaced.</summary>
    Overwritten,
}
