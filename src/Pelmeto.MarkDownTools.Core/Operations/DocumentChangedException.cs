namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// Die Datei wurde zwischen Planung und Ausfuehrung von außen veraendert.
/// Die Bearbeitung wird abgebrochen statt eine fremde Aenderung still zu
/// ueberschreiben.
/// </summary>
public sealed class DocumentChangedException(string filePath) : IOException(
    CoreText.F("Op_Changed", filePath))
{
    /// <summary>Die Datei, deren Stand sich geaendert hat.</summary>
    public string FilePath { get; } = filePath;
}
