using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.Windows.Edge;

/// <summary>
/// The desired state of the viewer's web-storage (localStorage), expressed as
/// a pure function of the settings, and the comparison that tells which keys
/// still have to be written.
///
/// <para>
/// Stored values are compared by containment rather than equality: the viewer
/// may add its own properties to a stored object, and that does not count as
/// a difference.
/// </para>
/// </summary>
public static class MarkdownViewerState
{
    /// <summary>
    /// URL pattern that makes the viewer handle local markdown files. Without
    /// it .md files are unknown to the viewer.
    /// </summary>
    public const string Match =
        @"\.(?:markdown|mdown|mkdn|md|mkd|mdwn|mdtxt|mdtext|text)(?:#.*|\?.*)?$";

    // Compact rendering without indentation.
    private static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    /// <summary>
    /// The keys as the viewer expects them, in write order: values are the
    /// compactly rendered JSON texts.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Build(ViewerSettings viewer)
    {
        var md = viewer.MarkdownIt;
        var content = viewer.Content;
        // The list order is the write order the caller receives, and each value is rendered once
        // here so Differences compares the same text that gets written.
        return new List<KeyValuePair<string, JsonNode>>
        {
            new("theme", JsonValue.Create(viewer.Theme)),
            // Rendered with markdown-it.
            new("compiler", JsonValue.Create("markdown-it")),
            new("raw", JsonValue.Create(false)),
            // Allow-list: without it .md files are unknown to the viewer.
            new("match", JsonValue.Create(Match)),
            new("themes", new JsonObject { ["width"] = viewer.Width }),
            new("content", new JsonObject
            {
                ["autoreload"] = content.Autoreload,
                ["emoji"] = content.Emoji,
                ["mathjax"] = content.Mathjax,
                ["mermaid"] = content.Mermaid,
                ["syntax"] = content.Syntax,
                ["toc"] = content.Toc
            }),
            new("origins", new JsonObject
            {
                ["file://"] = new JsonObject
                {
                    ["header"] = true,
                    ["path"] = true,
                    ["match"] = Match
                }
            }),
            new("settings", new JsonObject
            {
                ["icon"] = "default", // default icon
                ["theme"] = "light"   // fixed, not system default
            }),
            new("custom", new JsonObject { ["theme"] = string.Empty, ["color"] = "auto" }),
            new("markdown-it", new JsonObject
            {
                ["breaks"] = md.Breaks,
                ["html"] = md.Html,
                ["linkify"] = md.Linkify,
                ["typographer"] = md.Typographer,
                ["xhtmlOut"] = md.XhtmlOut,
                ["langPrefix"] = md.LangPrefix,
                ["quotes"] = md.Quotes,
                ["abbr"] = md.Abbr,
                ["attrs"] = md.Attrs,
                ["cjk"] = md.Cjk,
                ["deflist"] = md.Deflist,
                ["footnote"] = md.Footnote,
                ["ins"] = md.Ins,
                ["mark"] = md.Mark,
                ["sub"] = md.Sub,
                ["sup"] = md.Sup,
                ["tasklists"] = md.Tasklists
            })
        }.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.ToJsonString(Compact))).ToList();
    }

    /// <summary>
    /// The desired keys whose stored value is missing, unreadable or does not
    /// contain the desired one (empty: everything is provisioned).
    ///
    /// Containment instead of equality: properties the viewer adds to a stored
    /// object are not a difference, so such values are not overwritten.
    /// </summary>
    public static IReadOnlyList<string> Differences(
        IReadOnlyList<KeyValuePair<string, string>> desired,
        IReadOnlyDictionary<string, string?> stored)
    {
        // Keys come out in the same order as desired, so a caller can write them in that order.
        var differences = new List<string>();
        foreach (var (key, value) in desired)
        {
            // A key absent from the store, stored as null, or holding text that fails to parse
            // counts as a difference; an empty result means nothing needs writing.
            if (!stored.TryGetValue(key, out var current) || current is null
                || !Contains(Parse(current), Parse(value)))
            {
                differences.Add(key);
            }
        }
        return differences;
    }

    private static JsonNode? Parse(string json)
    {
        try
        {
            // Parse can return null for the literal text "null"; Contains then compares it with
            // DeepEquals like any other scalar.
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; the null it returns makes the key count as changed
            // instead of aborting the whole comparison.
            return null; // a broken store value is a difference too
        }
    }

    /// <summary>
    /// Expected is a subset of actual: objects recursively, so additional
    /// properties are allowed; scalars, arrays and type mismatches must be
    /// deeply equal.
    /// </summary>
    private static bool Contains(JsonNode? actual, JsonNode? expected)
    {
        // Only objects are compared by subset, so stored {"width":"wide","extra":1} still contains
        // desired {"width":"wide"}, while arrays and scalars must match exactly.
        if (expected is JsonObject expectedObject)
        {
            return actual is JsonObject actualObject
                && expectedObject.All(p => actualObject.TryGetPropertyValue(p.Key, out var value) && Contains(value, p.Value));
        }
        // Also covers a null actual from an unparsable store value, which differs from any
        // non-null expected value.
        return JsonNode.DeepEquals(actual, expected);
    }
}
