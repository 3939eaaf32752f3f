using System.Text.Json;

namespace Pelmeto.MarkDownTools.Core.SavePoints;

public sealed partial class SavePointStore
{
    /// <summary>
    /// Parses the timestamp out of a snapshot file name and tells whether the
    /// name is a legacy 12-hour clock or a pure millisecond suffix.
    /// </summary>
    internal static bool TryParseTimestamp(string path, string name,
        out DateTime timestamp, out bool legacy)
    {
        // The version 2 pattern is tried first, so a name that fits it is never read as legacy.
        var match = NewName().Match(name);
        if (match.Success && DateTime.TryParseExact(match.Groups["ts"].Value, "yyyyMMdd-HHmmssfff",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out timestamp))
        {
            legacy = false;
            return true;
        }

        // From here the name can only be legacy; every later exit reports it that way.
        legacy = true;
        match = LegacyName().Match(name);
        if (!match.Success || !DateTime.TryParseExact(match.Groups["ts"].Value, "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            timestamp = default;
            return false;
        }

        // A legacy name may carry three extra digits of milliseconds after the 14-digit stamp.
        if (match.Groups["ms"].Success)
            parsed = parsed.AddMilliseconds(int.Parse(match.Groups["ms"].Value,
                System.Globalization.CultureInfo.InvariantCulture));

        // The file's own creation or write time decides AM or PM, since the name cannot.
        timestamp = ResolveTwelveHourClock(parsed, ReferenceTime(path));
        return true;
    }

    /// <summary>
    /// A legacy stamp was written on a 12-hour clock without an AM/PM field, so
    /// "09:30" can mean either 09:30 or 21:30. The reading closer to the
    /// reference time wins.
    /// </summary>
    internal static DateTime ResolveTwelveHourClock(DateTime parsed, DateTime? reference)
    {
        // Hours 13 to 23 can only come from a 24-hour reading, so no choice is left.
        if (parsed.Hour > 12)
            return parsed; // already unambiguous

        var morning = parsed.Hour == 12
            ? parsed.AddHours(-12) // "12:30" meant 00:30
            : parsed;
        var evening = morning.AddHours(12);

        if (reference is not { } at)
            return morning;

        // On a tie the morning reading wins. Example: 09:30 against a reference of 15:30 is six
        // hours either way, so 09:30 is kept.
        return (morning - at).Duration() <= (evening - at).Duration() ? morning : evening;
    }

    private static DateTime? ReferenceTime(string path)
    {
        if (!File.Exists(path))
            return null;

        var created = File.GetCreationTime(path);
        var modified = File.GetLastWriteTime(path);
        // Creation time is preferred only when it is not earlier than the last write and within a
        // day of it, as happens when a copy refreshes the creation time.
        return created >= modified && created - modified < TimeSpan.FromDays(1)
            ? created
            : modified;
    }
}
