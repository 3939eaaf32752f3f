using System.Windows;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Keeps a window's designed size inside the screen's work area.</summary>
public static class WindowFit
{
    /// <summary>Clamps Width and Height to 90 % of the work area; call it after the size is set.</summary>
    public static void Apply(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, area.Width * 0.9);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, area.Height * 0.9);
    }
}
