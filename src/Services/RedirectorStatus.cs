using System;
using System.Text.Json;

namespace ElnoVia.Services;

/// <summary>Parses the management snapshot the redirector emits to its log:
/// `status-json: {"conns":N,"up":B,"down":B}`.</summary>
public static class RedirectorStatus
{
    private const string Marker = "status-json: ";

    /// <summary>Scans the tail from the end and applies the last snapshot line that parses
    /// cleanly. Returns false when the tail holds no valid snapshot.</summary>
    public static bool TryRead(string tail, ref int conns, ref long up, ref long down)
    {
        long discardBypass = 0;
        return TryRead(tail, ref conns, ref up, ref down, ref discardBypass);
    }

    /// <summary>Same contract, plus the bypass byte total (bypassUp + bypassDown), which is
    /// only updated when at least one of those keys is present.</summary>
    public static bool TryRead(string tail, ref int conns, ref long up, ref long down, ref long bypass)
    {
        if (string.IsNullOrEmpty(tail)) return false;
        int searchFrom = tail.Length;
        // The search starts at the last character and moves backwards, so the newest marker is
        // tried first. Each pass looks only before the previous match.
        while ((searchFrom = tail.LastIndexOf(Marker, searchFrom - 1, StringComparison.Ordinal)) >= 0)
        {
            int start = searchFrom + Marker.Length;
            int eol = tail.IndexOf('\n', start);
            // A snapshot runs to the end of its line, or to the end of the tail when the final
            // line has no newline yet.
            string json = (eol >= 0 ? tail[start..eol] : tail[start..]).Trim();
            if (json.Length > 0 && TryApply(json, ref conns, ref up, ref down, ref bypass)) return true;
            // A match at index 0 would make the next start index -1, which LastIndexOf rejects, so
            // the scan stops here.
            if (searchFrom == 0) break;
            // not valid — keep scanning EARLIER (a half-flushed line at the end shouldn't hide
            // the previous complete one)
        }
        return false;
    }

    private static bool TryApply(string json, ref int conns, ref long up, ref long down, ref long bypass)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Non-object JSON is rejected, but an object with none of the expected keys still
            // counts as applied and leaves the values unchanged.
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("conns", out var c) && c.TryGetInt32(out var ci)) conns = ci;
            if (root.TryGetProperty("up", out var u) && u.TryGetInt64(out var ul)) up = ul;
            if (root.TryGetProperty("down", out var d) && d.TryGetInt64(out var dl)) down = dl;
            long bu = 0, bd = 0;
            // The non-short-circuit | evaluates both lookups, so bd is still read when bypassUp is
            // present. A missing key counts as 0, for example bypassUp 10 alone gives 10.
            bool hasBypass = (root.TryGetProperty("bypassUp", out var bup) && bup.TryGetInt64(out bu))
                           | (root.TryGetProperty("bypassDown", out var bdo) && bdo.TryGetInt64(out bd));
            if (hasBypass) bypass = bu + bd;
            return true;
        }
        catch (JsonException) { return false; }
    }
}
