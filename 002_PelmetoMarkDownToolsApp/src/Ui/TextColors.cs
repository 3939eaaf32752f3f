namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>A palette colour: the key of its name (<c>Color_</c> + Key) and its CSS value.</summary>
public sealed record TextColor(string Key, string Css);

/// <summary>The text colours offered by the colour menu.</summary>
public static class TextColors
{
    public static readonly IReadOnlyList<TextColor> Common =
    [
        new("Red", "#c0392b"),
        new("Orange", "#d35400"),
        new("Green", "#27ae60"),
        new("Blue", "#2980b9"),
        new("Purple", "#8e44ad"),
        new("Gray", "#7f8c8d"),
    ];

    /// <summary>The colour the colour button applies before another is chosen.</summary>
    public static TextColor Default => Common[0];

    /// <summary>The palette colour with this CSS value, compared without regard to case.</summary>
    public static TextColor? Find(string css) =>
        Common.FirstOrDefault(c => string.Equals(c.Css, css.Trim(), StringComparison.OrdinalIgnoreCase));
}
