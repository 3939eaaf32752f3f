namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>A palette colour for coloured text: <see cref="Key"/> names it (the app's <c>Color_&lt;Key&gt;</c> text), <see cref="Css"/> is the value written into the span.</summary>
public sealed record TextColor(string Key, string Css);

/// <summary>The text-colour palette of the formatting menu.</summary>
public static class TextColors
{
    /// <summary>The palette in menu order; each value is a hex colour that <see cref="InlineFormat"/> accepts.</summary>
    public static IReadOnlyList<TextColor> Common { get; } =
    [
        new("Red", "#c0392b"),
        new("Orange", "#d35400"),
        new("Green", "#27ae60"),
        new("Blue", "#2980b9"),
        new("Purple", "#8e44ad"),
        new("Gray", "#7f8c8d")
    ];

    /// <summary>The colour used until another one is picked.</summary>
    public static TextColor Default => Common[0];

    /// <summary>The palette colour with this value (case ignored), or null for a colour outside the palette.</summary>
    public static TextColor? Find(string css) =>
        Common.FirstOrDefault(c => c.Css.Equals(css.Trim(), StringComparison.OrdinalIgnoreCase));
}
