namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Pane layout state, shared by both hosts and stored in the JSON settings. There is
/// no workspace preset: the persisted visibility of structure, save points, editor and
/// preview is what shows on open, and every action keeps it turned on or changes it.
/// </summary>
public sealed record LayoutSettings
{
    /// <summary>The smallest width of either side panel.</summary>
    public const double MinLeftWidth = 160;

    /// <summary>Whether the left side is collapsed to its rail.</summary>
    public bool LeftCollapsed { get; init; }

    /// <summary>Width of the structure/save-points side.</summary>
    public double LeftWidth { get; init; } = 300;

    /// <summary>Whether the structure pane is shown.</summary>
    public bool ShowStructure { get; init; } = true;

    /// <summary>Whether the save-points pane is shown.</summary>
    public bool ShowSavePoints { get; init; } = true;

    /// <summary>Whether the source editor is shown; if alone, it fills the document area.</summary>
    public bool ShowEditor { get; init; } = true;

    /// <summary>Whether the preview is shown; if alone, it fills the document area.</summary>
    public bool ShowPreview { get; init; } = true;

    /// <summary>Editor's share of the editor/preview split, as a fraction.</summary>
    public double EditorShare { get; init; } = 0.5;

    /// <summary>Whether scrolling the editor moves the preview to the matching position.</summary>
    public bool ScrollSync { get; init; } = true;

    /// <summary>Whether the editor shows long lines wrapped.</summary>
    public bool WordWrap { get; init; } = true;

    /// <summary>Whether the preview shows its table of contents as a third grid column.</summary>
    public bool ShowToc { get; init; } = true;

    /// <summary>
    /// The zoom step, in ZoomLevels.Steps. Values out of range are clamped to the nearest end.
    /// </summary>
    public double Zoom { get; init; } = 1.0;

    /// <summary>
    /// Clamps out-of-range values from a hand-edited file to what the panes can use.
    /// </summary>
    public LayoutSettings Normalized() => this with
    {
        LeftWidth = double.IsFinite(LeftWidth) ? Math.Clamp(LeftWidth, MinLeftWidth, 1200) : 300,
        EditorShare = double.IsFinite(EditorShare) ? Math.Clamp(EditorShare, 0.10, 0.90) : 0.5,
        Zoom = ZoomLevels.Clamp(Zoom),
    };
}
