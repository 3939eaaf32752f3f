using System.Text;

namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>A text file as loaded: its lines and the encoding to write it back with.</summary>
public sealed record LoadedText(TextDocument Document, Encoding Encoding);

/// <summary>
/// Reads and writes text files so that a file loaded and saved unchanged keeps its bytes: the encoding
/// (including whether it has a byte order mark) and the line break style are kept.
/// </summary>
public static class TextFile
{
    /// <summary>The code page of files that are neither marked Unicode nor valid UTF-8 (Windows Western European).</summary>
    private const int LegacyCodePage = 1252;

    static TextFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Loads <paramref name="path"/>. A byte order mark selects UTF-8, UTF-16 or UTF-32; without one the file is
    /// UTF-8 when it decodes as such, else Windows-1252.
    /// </summary>
    public static LoadedText Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var encoding = Detect(bytes);
        var bom = encoding.GetPreamble().Length;
        var text = encoding.GetString(bytes, bom, bytes.Length - bom);
        return new LoadedText(TextDocument.Parse(text), encoding);
    }

    /// <summary>Writes <paramref name="document"/> with <paramref name="encoding"/>, with its byte order mark if it has one.</summary>
    public static void Save(string path, TextDocument document, Encoding encoding)
    {
        byte[] bytes = [.. encoding.GetPreamble(), .. encoding.GetBytes(document.ToString())];
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Whether <paramref name="encoding"/> can hold every character of <paramref name="text"/>.</summary>
    public static bool CanEncode(Encoding encoding, string text)
    {
        var strict = (Encoding)encoding.Clone();
        strict.EncoderFallback = EncoderFallback.ExceptionFallback;
        try
        {
            strict.GetByteCount(text);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static Encoding Detect(byte[] b)
    {
        // UTF-32 LE is tested before UTF-16 LE, whose mark it starts with.
        if (b is [0xFF, 0xFE, 0x00, 0x00, ..]) return new UTF32Encoding(false, true);
        if (b is [0x00, 0x00, 0xFE, 0xFF, ..]) return new UTF32Encoding(true, true);
        if (b is [0xEF, 0xBB, 0xBF, ..]) return new UTF8Encoding(true);
        if (b is [0xFF, 0xFE, ..]) return new UnicodeEncoding(false, true);
        if (b is [0xFE, 0xFF, ..]) return new UnicodeEncoding(true, true);
        try
        {
            _ = new UTF8Encoding(false, true).GetCharCount(b);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(LegacyCodePage);
        }
    }
}
