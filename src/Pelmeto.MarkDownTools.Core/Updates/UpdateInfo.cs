namespace Pelmeto.MarkDownTools.Core.Updates;

/// <summary>A release offered on the product page.</summary>
/// <param name="Version">The release version, normalized to four components.</param>
/// <param name="Download">The absolute https address of its installer.</param>
public sealed record UpdateInfo(Version Version, Uri Download);
