using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Renders a full-color emoji for the snippet lists, drawn from Windows' own color emoji font (Segoe UI Emoji, a COLR/CPAL font). The glyph comes rendered in its colors from the font on this machine, without shipping a single emoji image. On a system without the font, <see cref="Available"/> is false and the caller keeps its monochrome fallback.
/// </summary>
public static class ColorEmoji
{
    /// <summary>
    /// The font is read and parsed once on first use; a failed load is cached too, so later calls
    /// never retry.
    /// </summary>
    static readonly Lazy<(GlyphTypeface?, ColorFontTable?)> Font = new(Load);

    const string FontName = "Segoe UI Emoji";
    const double Em = 64;

    static (GlyphTypeface?, ColorFontTable?) Load()
    {
        try
        {
            if (!new Typeface(new FontFamily(FontName), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var typeface))
                return (null, null);

            // The whole font file is copied into memory because the color table reader takes a
            // byte array.
            using var stream = typeface.GetFontStream();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return (typeface, ColorFontTable.Read(memory.ToArray()));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
        {
            return (null, null);
        }
    }

    /// <summary>Whether a color emoji font and its color table were loadable on this system.</summary>
    public static bool Available => Font.Value.Item2 is not null;

    /// <summary>
    /// The emoji as a WPF element: a full-color image when the font can draw the glyph, the glyph text otherwise (to be colored monochrome).
    /// </summary>
    public static FrameworkElement Create(string glyph, double size)
    {
        if (Drawing(glyph) is { } drawing)
            return new Image { Source = drawing, Width = size, Height = size, Stretch = Stretch.Uniform, ToolTip = null };

        // The 0.9 factor keeps the text glyph slightly smaller than the box the image would fill.
        return new TextBlock { Text = glyph, FontFamily = new FontFamily(FontName), FontSize = size * 0.9 };
    }

    /// <summary>
    /// The frozen color vector drawing of the glyph, or <c>null</c> when the font does not draw it in color or does not carry it.
    /// </summary>
    public static DrawingImage? Drawing(string glyph)
    {
        var (typeface, colorTable) = Font.Value;
        if (typeface is null || colorTable is null)
            return null;

        // Variation selectors are skipped, so text with or without one maps to the same glyph.
        var codepoints = new List<int>();
        // Walks by code point, not by char, so an emoji outside the basic plane counts as one code
        // point.
        for (var i = 0; i < glyph.Length;)
        {
            var codepoint = char.ConvertToUtf32(glyph, i);
            if (codepoint != 0xFE0F)
                codepoints.Add(codepoint);

            i += char.IsSurrogatePair(glyph, i) ? 2 : 1;
        }

        ushort index;
        IReadOnlyList<ColorLayer>? layers;
        // Only a single code point is looked up; sequences such as flags or joined emoji come back
        // null and use the text fallback.
        if (codepoints.Count != 1 || !typeface.CharacterToGlyphMap.TryGetValue(codepoints[0], out index) ||
            (layers = colorTable.Layers(index)) is null)
            return null;

        var group = new DrawingGroup();
        // Font metrics are in em units, so scaling by the 64 em size gives drawing units;
        // Stretch.Uniform scales the image to the requested size later.
        var width = typeface.AdvanceWidths[index] * Em;
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, width, typeface.Height * Em))));   // keeps the drawn image at its full layout size

        // The layers are pieces of the same emoji at the same origin. A layer without a color of its own is drawn black.
        var origin = new Point(0, typeface.Baseline * Em);
        foreach (var layer in layers)
        {
            var run = new GlyphRun(typeface, 0, false, Em, 1f, new ushort[] { layer.Glyph }, origin, new double[] { typeface.AdvanceWidths[layer.Glyph] * Em }, null, null, null, null, null, null);

            var brush = layer.Argb is { } color
                ? new SolidColorBrush(Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color))
                : Brushes.Black;
            brush.Freeze();

            group.Children.Add(new GlyphRunDrawing(brush, run));
        }

        // Freezing makes the image shareable across threads and lets WPF skip change tracking.
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
