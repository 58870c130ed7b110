/*
 * Holds stroke-only icon outlines as SVG path strings keyed by name and turns each into a PathF on
 * first request. Get answers empty or unknown keys with null; otherwise it builds the path once
 * through PathBuilder and keeps it in a lock-guarded cache, so later calls for the same key return
 * the same PathF instance. IconView's drawable scales these 24-unit coordinates to its size and
 * strokes them with round caps, which is what makes the short h.01 segments show as dots.
 */
using Microsoft.Maui.Graphics;

namespace DalroTo.Controls;

/// <summary>
/// Stroke-only SVG path data for line icons (24×24 grid, round caps/joins).
/// Filled elements (dots) are emitted as tiny move+line segments.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Keys use the default case-sensitive ordinal comparer, and this table is only read after
    /// static initialization, so lookups need no lock. A new icon needs a key plus a path on the
    /// same 24 by 24 grid built from stroke-only commands, since the drawable strokes paths and
    /// never fills them.
    /// </summary>
    private static readonly Dictionary<string, string> Data = new()
    {
        ["shield"]        = "M12 22 s8 -4 8 -10 V5 l-8 -3 l-8 3 v7 c0 6 8 10 8 10 z",
        ["shield-check"]  = "M12 22 s8 -4 8 -10 V5 l-8 -3 l-8 3 v7 c0 6 8 10 8 10 z M9 12 l2 2 l4 -4",
        ["server"]        = "M4 2 h16 a2 2 0 0 1 2 2 v4 a2 2 0 0 1 -2 2 H4 a2 2 0 0 1 -2 -2 V4 a2 2 0 0 1 2 -2 z " +
                            "M4 14 h16 a2 2 0 0 1 2 2 v4 a2 2 0 0 1 -2 2 H4 a2 2 0 0 1 -2 -2 v-4 a2 2 0 0 1 2 -2 z " +
                            "M6 6 h.01 M6 18 h.01",
        ["user"]          = "M20 21 v-2 a4 4 0 0 0 -4 -4 H8 a4 4 0 0 0 -4 4 v2 M12 3 a4 4 0 0 0 0 8 a4 4 0 0 0 0 -8 z",
        ["sliders"]       = "M4 21 v-7 M4 10 V3 M12 21 v-9 M12 8 V3 M20 21 v-5 M20 12 V3 M1 14 h6 M9 8 h6 M17 16 h6",
        ["plus"]          = "M12 5 v14 M5 12 h14",
        ["clipboard"]     = "M16 4 h2 a2 2 0 0 1 2 2 v14 a2 2 0 0 1 -2 2 H6 a2 2 0 0 1 -2 -2 V6 a2 2 0 0 1 2 -2 h2 M9 2 h6 a1 1 0 0 1 1 1 v2 a1 1 0 0 1 -1 1 H9 a1 1 0 0 1 -1 -1 V3 a1 1 0 0 1 1 -1 z",
        ["refresh"]       = "M23 4 v6 h-6 M1 20 v-6 h6 M3.51 9 a9 9 0 0 1 14.85 -3.36 L23 10 M1 14 l4.64 4.36 A9 9 0 0 0 20.49 15",
        ["arrow-down"]    = "M12 5 v14 M19 12 l-7 7 l-7 -7",
        ["arrow-up"]      = "M12 19 V5 M5 12 l7 -7 l7 7",
        ["arrow-left"]    = "M19 12 H5 M12 19 l-7 -7 l7 -7",
        ["clock"]         = "M22 12 a10 10 0 0 1 -20 0 a10 10 0 0 1 20 0 z M12 6 v6 l4 2",
        ["activity"]      = "M22 12 h-4 l-3 9 L9 3 l-3 9 H2",
        ["globe"]         = "M22 12 a10 10 0 0 1 -20 0 a10 10 0 0 1 20 0 z M2 12 h20 M12 2 a15.3 15.3 0 0 1 4 10 a15.3 15.3 0 0 1 -4 10 a15.3 15.3 0 0 1 -4 -10 a15.3 15.3 0 0 1 4 -10 z",
        ["lock"]          = "M5 11 h14 a2 2 0 0 1 2 2 v7 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 v-7 a2 2 0 0 1 2 -2 z M7 11 V7 a5 5 0 0 1 10 0 v4",
        ["key"]           = "M21 2 l-2 2 M11.39 11.61 a5.5 5.5 0 1 1 -7.778 7.778 a5.5 5.5 0 0 1 7.777 -7.777 z M11.39 11.61 L15.5 7.5 M15.5 7.5 l3 3 L22 7 l-3 -3 M15.5 7.5 L19 4",
        ["trash"]         = "M3 6 h18 M19 6 v14 a2 2 0 0 1 -2 2 H7 a2 2 0 0 1 -2 -2 V6 m3 0 V4 a2 2 0 0 1 2 -2 h4 a2 2 0 0 1 2 2 v2 M10 11 v6 M14 11 v6",
        ["edit"]          = "M12 20 h9 M16.5 3.5 a2.121 2.121 0 0 1 3 3 L7 19 l-4 1 l1 -4 L16.5 3.5 z",
        ["copy"]          = "M9 9 h11 a2 2 0 0 1 2 2 v9 a2 2 0 0 1 -2 2 H9 a2 2 0 0 1 -2 -2 v-9 a2 2 0 0 1 2 -2 z M5 15 H4 a2 2 0 0 1 -2 -2 V4 a2 2 0 0 1 2 -2 h9 a2 2 0 0 1 2 2 v1",
        ["chevron-right"] = "M9 18 l6 -6 l-6 -6",
        ["chevron-down"]  = "M6 9 l6 6 l6 -6",
        ["chevron-up"]    = "M6 15 l6 -6 l6 6",
        ["check"]         = "M20 6 L9 17 l-5 -5",
        ["x"]             = "M18 6 L6 18 M6 6 l12 12",
        ["log-out"]       = "M9 21 H5 a2 2 0 0 1 -2 -2 V5 a2 2 0 0 1 2 -2 h4 M16 17 l5 -5 l-5 -5 M21 12 H9",
        ["zap"]           = "M13 2 L3 14 h9 l-1 8 l10 -12 h-9 l1 -8 z",
        ["link"]          = "M10 13 a5 5 0 0 0 7.54 .54 l3 -3 a5 5 0 0 0 -7.07 -7.07 l-1.72 1.71 M14 11 a5 5 0 0 0 -7.54 -.54 l-3 3 a5 5 0 0 0 7.07 7.07 l1.71 -1.71",
        ["qr"]            = "M3 3 h7 v7 H3 z M14 3 h7 v7 h-7 z M3 14 h7 v7 H3 z M14 14 h3 v3 h-3 z M20 14 v3 M14 20 h3 M20 20 h1",
        ["info"]          = "M22 12 a10 10 0 0 1 -20 0 a10 10 0 0 1 20 0 z M12 16 v-4 M12 8 h.01",
        ["file-text"]     = "M14 2 H6 a2 2 0 0 0 -2 2 v16 a2 2 0 0 0 2 2 h12 a2 2 0 0 0 2 -2 V8 z M14 2 v6 h6 M16 13 H8 M16 17 H8 M10 9 H8",
        ["smartphone"]    = "M7 2 h10 a2 2 0 0 1 2 2 v16 a2 2 0 0 1 -2 2 H7 a2 2 0 0 1 -2 -2 V4 a2 2 0 0 1 2 -2 z M12 18 h.01",
        ["search"]        = "M19 11 a8 8 0 0 1 -16 0 a8 8 0 0 1 16 0 z M21 21 l-4.35 -4.35",
        ["alert"]         = "M10.29 3.86 L1.82 18 a2 2 0 0 0 1.71 3 h16.94 a2 2 0 0 0 1.71 -3 L13.71 3.86 a2 2 0 0 0 -3.42 0 z M12 9 v4 M12 17 h.01",
        ["power"]         = "M18.36 6.64 a9 9 0 1 1 -12.73 0 M12 2 v10",
        ["more"]          = "M12 5 h.01 M12 12 h.01 M12 19 h.01",
        ["wifi"]          = "M5 12.55 a11 11 0 0 1 14.08 0 M1.42 9 a16 16 0 0 1 21.16 0 M8.53 16.11 a6 6 0 0 1 6.95 0 M12 20 h.01",
        ["bell"]          = "M18 8 A6 6 0 0 0 6 8 c0 7 -3 9 -3 9 h18 s-3 -2 -3 -9 M13.73 21 a2 2 0 0 1 -3.46 0",
        ["gauge"]         = "M12 14 l4 -4 M3.34 19 a10 10 0 1 1 17.32 0",
        ["ban"]           = "M22 12 a10 10 0 0 1 -20 0 a10 10 0 0 1 20 0 z M4.93 4.93 L19.07 19.07",
        ["gift"]          = "M20 12 v10 H4 V12 M2 7 h20 v5 H2 z M12 22 V7 M12 7 H7.5 a2.5 2.5 0 0 1 0 -5 C11 2 12 7 12 7 z M12 7 h4.5 a2.5 2.5 0 0 0 0 -5 C13 2 12 7 12 7 z",
    };

    /// <summary>
    /// Parsed paths are shared by every caller, so a cached PathF must not be mutated, because all
    /// IconView instances with the same key draw that one object.
    /// </summary>
    private static readonly Dictionary<string, PathF> Cache = new();

    public static PathF? Get(string name)
    {
        // Null, empty or unknown names yield null, which IconDrawable treats as nothing to draw.
        if (string.IsNullOrEmpty(name) || !Data.TryGetValue(name, out var d))
            return null;
        // Get may be called from several threads, and the lock turns the check, the build and the
        // insert into one step so callers cannot race on the dictionary.
        lock (Cache)
        {
            if (!Cache.TryGetValue(name, out var p))
            {
                // Parsing happens only on the first request for a key; later calls go straight to
                // the cached path.
                p = PathBuilder.Build(d);
                Cache[name] = p;
            }
            return p;
        }
    }
}
