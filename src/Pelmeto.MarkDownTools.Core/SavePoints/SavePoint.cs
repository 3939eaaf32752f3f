/*
 * Holds one save point's index, file path, timestamp, legacy-name flag and optional comment.
 */
using System;
using System.IO;

namespace Pelmeto.MarkDownTools.Core.SavePoints;

public sealed record SavePoint(int Index, string FilePath, DateTime Timestamp, bool IsLegacyName, string? Comment)
{
    /// <summary>
    /// Computed from FilePath on each read, dropping any directory part.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
