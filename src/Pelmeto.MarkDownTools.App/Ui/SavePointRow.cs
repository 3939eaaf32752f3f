/*
 * Presents a save point as a display row, formatting its time, file size and comment as text and
 * marking the current one with a dot.
 */
using System.Globalization;
using System.IO;
using Pelmeto.MarkDownTools.Core.SavePoints;

namespace Pelmeto.MarkDownTools.App.Ui;

public sealed record SavePointRow(SavePoint SavePoint, bool IsCurrent)
{
    public int Index => SavePoint.Index;

    public string Time => SavePoint.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public string Size
    {
        get
        {
            try
            {
                // Bytes become kilobytes with one decimal (2048 bytes gives "2.0 KB"); a missing
                // file throws an IOException, which yields an empty string.
                return (new FileInfo(SavePoint.FilePath).Length / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB";
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }

    public string Comment => SavePoint.Comment ?? string.Empty;

    public string Marker => IsCurrent ? "●" : string.Empty;
}
