using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Pelmeto.MarkDownTools.App.Ui;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>The Windows clipboard, for text, images and copied files.</summary>
public static class ClipboardService
{
    public static void SetText(string text) => Clipboard.SetText(text);

    public static bool ContainsImage() => Clipboard.ContainsImage();

    /// <summary>Writes the clipboard image to <paramref name="path"/> as PNG.</summary>
    /// <exception cref="InvalidOperationException">The clipboard holds no image (any more).</exception>
    public static void SaveImageAsPng(string path)
    {
        var image = Clipboard.GetImage() ?? throw new InvalidOperationException(Loc.T("Image_NoImage"));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>The clipboard text, else the text of the first copied file, else empty.</summary>
    public static string GetTextOrFile()
    {
        if (Clipboard.ContainsText())
            return Clipboard.GetText();
        if (CopiedFile() is { } file)
            return File.ReadAllText(file);
        return string.Empty;
    }

    /// <summary>The first file copied in Explorer, when it exists.</summary>
    internal static string? CopiedFile() =>
        Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { Count: > 0 } files && File.Exists(files[0])
            ? files[0]
            : null;
}
