namespace Pelmeto.MarkDownTools.Core.Creation;

public sealed partial class DocumentFactory
{
    /// <summary>
    /// Checks that <paramref name="title"/> can serve as a document's title and file name (without ".md").
    /// Returns <see langword="null"/> when it can, else the reason as a localized message.
    /// </summary>
    public static string? ValidateTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return CoreText.T("Title_Empty");
        var invalid = title.Where(c => Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray();
        if (invalid.Length > 0)
            return CoreText.F("Title_InvalidChars", string.Join(" ", invalid.Select(c => char.IsControl(c) ? $"U+{(int)c:X4}" : c.ToString())));
        // Windows drops a trailing dot or space from a file name, so the file would not get the title's name.
        if (title.EndsWith('.') || title.EndsWith(' '))
            return CoreText.T("Title_BadEnd");
        return null;
    }
}
