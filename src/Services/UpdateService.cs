using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoVia.Models;

namespace ElnoVia.Services;

/// <summary>
/// Checks the update manifest, downloads the installer over HTTPS and verifies its
/// SHA-256 against the manifest.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _downloadDir;

    public UpdateService(string dataDir)
    {
        _downloadDir = Path.Combine(dataDir, "updates");
        Directory.CreateDirectory(_downloadDir);
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any parsed manifest version counts
    /// as newer.
    /// </summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Returns the manifest if a newer version exists, otherwise null.</summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        // Each URL is tried in order; any failure, a missing url or an unparsable version moves on
        // to the next.
        foreach (string url in Endpoints.UpdateUrls)
        {
            try
            {
                string json = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Json);
                if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url)) continue;
                if (!Version.TryParse(manifest.Version, out Version? v)) continue;
                // The first manifest that parses decides the result; a version that is not newer
                // returns null without trying the rest.
                return v > CurrentVersion ? manifest : null;
            }
            catch // try the mirror
            {
            }
        }
        return null;
    }

    /// <summary>Downloads the installer and verifies SHA-256. Returns the local path on success.</summary>
    public async Task<string?> DownloadAsync(
        UpdateManifest m,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The file name comes from the manifest version, so a repeated download of the same
        // version overwrites the earlier file.
        string dest = Path.Combine(_downloadDir, $"ElnoVia-{m.Version}.exe");
        try
        {
            // ResponseHeadersRead lets the body stream in chunks, so progress can be reported and
            // the whole installer is never held in memory.
            using (HttpResponseMessage resp = await Http.GetAsync(
                m.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();

                long total = resp.Content.Headers.ContentLength ?? -1;
                await using Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using Stream dst = File.Create(dest);

                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    // Progress is reported only when the server sends a Content-Length; e.g. 40960
                    // of 81920 bytes reports 0.5.
                    if (total > 0) progress?.Report((double)done / total);
                }
            }

            // SHA-256
            if (!string.IsNullOrWhiteSpace(m.Sha256))
            {
                await using Stream f = File.OpenRead(dest);
                byte[] hash = await SHA256.HashDataAsync(f, ct).ConfigureAwait(false);
                string got = Convert.ToHexString(hash).ToLowerInvariant();
                // Both sides are lowercased hex, so a manifest hash in upper case or with
                // surrounding spaces still matches.
                if (!string.Equals(got, m.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    TryDelete(dest);
                    return null; // tampered or corrupted download — never run it
                }
            }
            else
            {
                TryDelete(dest);
                return null; // no hash in the manifest → refuse by default
            }

            return dest;
        }
        catch
        {
            TryDelete(dest);
            return null;
        }
    }

    /// <summary>
    /// Launches the downloaded installer silently.
    /// </summary>
    public static bool Apply(string installerPath)
    {
        try
        {
            // Flags follow the Inno convention: /SILENT keeps the progress UI without
            // prompts; /SUPPRESSMSGBOXES auto-picks the default answer on any dialog.
            var psi = new System.Diagnostics.ProcessStartInfo(
                installerPath, "/SILENT /SUPPRESSMSGBOXES /NORESTART")
            {
                UseShellExecute = true 
            };
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string p)
    {
        try
        {
            if (File.Exists(p)) File.Delete(p);
        }
        catch
        {
        }
    }
}

/// <summary>
/// The version.json manifest: the installer's version, its download URL and its SHA-256 in hex.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
