using System;
using System.Linq;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Zoom clamping + the fixed stepping ladder (50%–300%).</summary>
public static class ZoomLevels
{
    public const double Min = 0.5;
    public const double Max = 3.0;

    /// <summary>Fixed ladder: 50%–300%.</summary>
    public static readonly double[] Steps = { 0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0 };

    public static double Clamp(double zoom)
    {
        // NaN, infinities, zero and negatives all reset to 100% rather than clamping to Min.
        if (!double.IsFinite(zoom) || zoom <= 0) return 1.0;
        return Math.Clamp(zoom, Min, Max);
    }

    /// <summary>The next zoom level up/down from <paramref name="zoom"/>, clamped at the ends of <see cref="Steps"/>.</summary>
    public static double Step(double zoom, int direction)
    {
        double z = Clamp(zoom);
        // The 0.001 tolerance skips a ladder entry equal to the current zoom, so 1.0 steps up to
        // 1.1 rather than staying; an off-ladder 1.3 steps up to 1.5 and down to 1.25.
        return direction switch
        {
            > 0 => Steps.FirstOrDefault(s => s > z + 1e-3, Max),
            < 0 => Steps.LastOrDefault(s => s < z - 1e-3, Min),
            _ => z
        };
    }

    /// <summary>
    /// Example: 0.67 gives 67, and 5.0 clamps to 3.0, giving 300.
    /// </summary>
    public static int Percent(double zoom) => (int)Math.Round(Clamp(zoom) * 100);
}
