namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>The values filled into the header fields of new documents.</summary>
public sealed record NewDocumentSettings
{
    /// <summary>
    /// These are the defaults written into a newly created settings file. Users change them in that
    /// file.
    /// </summary>
    public string Author { get; init; } = "Alex Author";

    public string Web { get; init; } = "https://blog.author.example/en/contact/about_me";

    public string Mail { get; init; } = "alex@author.example";

    public string Version { get; init; } = "1.0";

    public string Language { get; init; } = "DE";

    public bool AddResourcesFolder { get; init; } = true;
}
