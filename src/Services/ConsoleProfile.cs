using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoVia.Services;

/// <summary>Last configured console identity (IP, MAC, subnet mask and gateway)
/// persisted as %LocalAppData%\ElnoVia\console.json.</summary>
public sealed class ConsoleProfile
{
    /// <summary>
    /// The JSON key names are fixed here, so renaming a property leaves existing console.json files
    /// readable.
    /// </summary>
    [JsonPropertyName("consoleIp")] public string ConsoleIp { get; set; } = "";
    [JsonPropertyName("consoleMac")] public string ConsoleMac { get; set; } = "";
    [JsonPropertyName("subnetMask")] public string SubnetMask { get; set; } = "";
    [JsonPropertyName("gatewayIp")] public string GatewayIp { get; set; } = "";

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoVia");

    private static string FilePath => Path.Combine(Dir, "console.json");

    public static ConsoleProfile? Load()
    {
        try
        {
            // Returns null for a missing, unreadable or malformed file, and for a profile whose
            // ConsoleIp is blank, so callers only see a usable profile.
            if (!File.Exists(FilePath)) return null;
            var p = JsonSerializer.Deserialize<ConsoleProfile>(File.ReadAllText(FilePath));
            return p is null || string.IsNullOrWhiteSpace(p.ConsoleIp) ? null : p;
        }
        catch { return null; }
    }

    public void Save()
    {
        try
        {
            // Creates the ElnoVia folder on first save. Any write failure is swallowed, and the
            // previous file, if any, may remain.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best-effort */ }
    }
}
