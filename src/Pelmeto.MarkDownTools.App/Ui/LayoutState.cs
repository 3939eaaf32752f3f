using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Laufender (nicht persistierter) Layoutzustand der Toolbar/Menü-Schalter.
/// Initialkonstruktion aus den persistierten <see cref="LayoutSettings"/>.
/// </summary>
public sealed partial class LayoutState : ObservableObject
{
    public LayoutState(LayoutSettings s)
    {
        // The sidebar is never restored from LeftCollapsed; it always opens collapsed, but
        // ToSettings still writes its current state back.
        _showLeft = false; // Seitenleiste: immer eingeklappt starten
        _showStructure = s.ShowStructure;
        _showSavePoints = s.ShowSavePoints;
        _showEditor = s.ShowEditor;
        _showPreview = s.ShowPreview;
        // Scroll sync ignores the stored ScrollSync value and always starts on.
        _scrollSync = true;
        _wordWrap = s.WordWrap;
        _showToc = s.ShowToc;
        // Master-Zoom; auf die stufige Skala geklammert.
        _zoom = ZoomLevels.Clamp(s.Zoom);
    }

    [ObservableProperty] private bool _showLeft;
    [ObservableProperty] private bool _showStructure;
    [ObservableProperty] private bool _showSavePoints;
    [ObservableProperty] private bool _showEditor;
    [ObservableProperty] private bool _showPreview;
    /// <summary>Scroll-Synchronisation; startet immer eingeschaltet und wird beim Rückschreiben
    /// in die Layoutdatei übernommen.</summary>
    [ObservableProperty] private bool _scrollSync;
    [ObservableProperty] private bool _wordWrap;
    [ObservableProperty] private bool _showToc;
    /// <summary>Master-Zoom des Dokuments, stufig über <see cref="ZoomLevels"/> verändert.
    /// <see cref="ZoomText"/> benennt den Prozentwert.</summary>
    [ObservableProperty] private double _zoom;

    /// <summary>
    /// ZoomText depends on Zoom, so OnZoomChanged must raise its change notice or the displayed
    /// percentage goes stale.
    /// </summary>
    public string ZoomText => $"{ZoomLevels.Percent(Zoom)} %";

    [RelayCommand]
    private void ZoomIn() => Zoom = ZoomLevels.Step(Zoom, 1);

    [RelayCommand]
    private void ZoomOut() => Zoom = ZoomLevels.Step(Zoom, -1);

    /// <summary>
    /// Reset jumps straight to 1.0 without passing through ZoomLevels.Step.
    /// </summary>
    [RelayCommand]
    private void ZoomReset() => Zoom = 1.0;

    /// <summary>
    /// Without this, bindings to ZoomText would not refresh after zoom commands.
    /// </summary>
    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(ZoomText));

    /// <summary>Rückschreiben in das persistierbare Modell (Breite/Anteil zusätzlich).</summary>
    public LayoutSettings ToSettings(double leftWidth, double editorShare)
        => new LayoutSettings
        {
            LeftCollapsed = !ShowLeft,
            LeftWidth = leftWidth,
            ShowStructure = ShowStructure,
            ShowSavePoints = ShowSavePoints,
            ShowEditor = ShowEditor,
            ShowPreview = ShowPreview,
            EditorShare = editorShare,
            ScrollSync = ScrollSync,
            WordWrap = WordWrap,
            ShowToc = ShowToc,
            Zoom = Zoom,
        }.Normalized();
}
