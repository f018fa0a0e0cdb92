/*
 * Models the client configuration read from JSON: each property maps to a camelCase key through
 * JsonPropertyName, and property initializers supply the value used when a key is absent. Validate
 * checks a loaded object and returns readable error strings rather than throwing, using
 * ResolveExit to find the exit that will be used. Nested types carry the entry server, exit, relay
 * and download filter settings, and Endpoints holds the URL lists.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoVia.Models;

/// <summary>
/// Server list fetched from the static endpoint.
/// </summary>
public sealed class AppConfig
{
    [JsonPropertyName("configVersion")]
    public int ConfigVersion { get; set; } = 1;

    [JsonPropertyName("exits")]
    public List<ExitServer> Exits { get; set; } = new();

    [JsonPropertyName("defaultExitId")]
    public string DefaultExitId { get; set; } = "";

    [JsonPropertyName("entry")]
    public EntryServer Entry { get; set; } = new();

    [JsonPropertyName("consoleDns")]
    public string ConsoleDns { get; set; } = "6.6.6.6";

    [JsonPropertyName("pingProbe")]
    public string PingProbe { get; set; } = "1.1.1.1:53";

    [JsonPropertyName("dnsUpstream")]
    public string DnsUpstream { get; set; } = "";

    [JsonPropertyName("udpTrace")]
    public bool UdpTrace { get; set; }

    [JsonPropertyName("relay")]
    public RelayConfig? Relay { get; set; }

    [JsonPropertyName("downloadBlock")]
    public DownloadBlockConfig? DownloadBlock { get; set; }

    [JsonPropertyName("downloadBypass")]
    public DownloadBypassConfig? DownloadBypass { get; set; }

    [JsonPropertyName("update")]
    public UpdateInfo? Update { get; set; }

    [JsonPropertyName("minClientVersion")]
    public string MinClientVersion { get; set; } = "0.0.0";

    [JsonPropertyName("supportUrl")]
    public string SupportUrl { get; set; } = "";

    [JsonPropertyName("statusUrl")]
    public string StatusUrl { get; set; } = "";

    /// <summary>
    /// Returns the exit whose Id equals the given id, or DefaultExitId when id is null or blank. If
    /// nothing matches, it falls back to the first exit, and it returns null only when Exits is
    /// empty. Example: DefaultExitId "turkey" with a single exit "de" yields the "de" exit.
    /// </summary>
    public ExitServer? ResolveExit(string? id = null)
    {
        string wanted = string.IsNullOrWhiteSpace(id) ? DefaultExitId : id;
        return Exits.FirstOrDefault(e => e.Id == wanted)
               ?? Exits.FirstOrDefault();
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so an empty list means the config
    /// passed. Optional addresses are checked only when they are non-empty.
    /// </summary>
    public List<string> Validate()
    {
        var errs = new List<string>();
        if (ConfigVersion < 1) errs.Add($"configVersion {ConfigVersion} < 1");

        // Any whitespace anywhere in the host is rejected, not just a blank host.
        if (string.IsNullOrWhiteSpace(Entry.Host) || Entry.Host.Any(char.IsWhiteSpace))
            errs.Add($"entry.host '{Entry.Host}' is empty or has spaces");
        if (Entry.Port is < 1 or > 65535) errs.Add($"entry.port {Entry.Port} out of range");
        if (Entry.FallbackIp.Length > 0 && !IsIPv4(Entry.FallbackIp))
            errs.Add($"entry.fallbackIp '{Entry.FallbackIp}' is not an IPv4 address");

        if (Exits.Count == 0) errs.Add("no exits");
        foreach (ExitServer x in Exits)
        {
            if (string.IsNullOrWhiteSpace(x.Id)) errs.Add("an exit has no id");
            // Empty is allowed here; anything typed must still parse.
            if (x.ExpectedIp.Length > 0 && !IsIPv4(x.ExpectedIp))
                errs.Add($"exit '{x.Id}' expectedIp '{x.ExpectedIp}' is not an IPv4 address");
        }
        // Resolves with no id, the same way a caller without an id would, so the fallback exit is
        // checked when DefaultExitId matches nothing. An empty expectedIp passes the loop above
        // but fails here.
        ExitServer? chosen = ResolveExit();
        // Only the exit in use needs a usable expectedIp.
        if (chosen is not null && !IsIPv4(chosen.ExpectedIp))
            errs.Add($"exit in use '{chosen.Id}' has no valid expectedIp");

        if (PingProbe.Length > 0 && !IsHostPort(PingProbe))
            errs.Add($"pingProbe '{PingProbe}' is not host:port");
        if (ConsoleDns.Length > 0 && !IsIPv4(ConsoleDns))
            errs.Add($"consoleDns '{ConsoleDns}' is not an IPv4 address");
        if (DnsUpstream.Length > 0 && !IsIPv4(DnsUpstream))
            errs.Add($"dnsUpstream '{DnsUpstream}' is not an IPv4 address");

        // A null relay or a disabled one is not checked; only an enabled relay that is missing a
        // host or key, or that has a port out of range, is reported.
        if (Relay is { Enabled: true, IsUsable: false })
            errs.Add("relay is enabled but incomplete");

        return errs;
    }

    /// <summary>
    /// IPAddress.TryParse also accepts shortened forms such as "10.1", so requiring exactly three
    /// dots limits this to the full dotted-quad form.
    /// </summary>
    private static bool IsIPv4(string s) =>
        IPAddress.TryParse(s, out IPAddress? a)
        && a.AddressFamily == AddressFamily.InterNetwork
        && s.Count(c => c == '.') == 3;

    private static bool IsHostPort(string s)
    {
        int i = s.LastIndexOf(':');
        return i > 0
               && !s[..i].Any(char.IsWhiteSpace)
               && int.TryParse(s[(i + 1)..], out int p)
               && p is > 0 and <= 65535;
    }

    /// <summary>
    /// Builds a config in code rather than from JSON. The Exits block is a collection initializer,
    /// so it adds to the list created by the property initializer instead of replacing it.
    /// </summary>
    public static AppConfig Default() => new()
    {
        ConfigVersion = 3,
        DefaultExitId = "turkey",
        ConsoleDns = "6.6.6.6",
        PingProbe = "1.1.1.1:53",
        Entry = new EntryServer
        {
            Host = "app.service.example",
            Port = 443,
            Sni = "app.service.example",
            AllowInsecure = false,
            User = "testuser",
            Pass = "CHANGE_ME",
            FallbackIp = "203.0.113.148",
        },
        Exits =
        {
            new ExitServer
            {
                Id = "turkey", Name = "Istanbul", Country = "TR",
                ExpectedIp = "203.0.113.95", Enabled = true,
            },
        },
    };
}

public sealed class RelayConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 443;

    [JsonPropertyName("key")]
    public string Key { get; set; } = "";

    [JsonPropertyName("localPort")]
    public int LocalPort { get; set; } = 19443;

    /// <summary>
    /// All five conditions must hold, so a disabled relay is never usable, and both ports must be
    /// within 1–65535.
    /// </summary>
    public bool IsUsable =>
        Enabled
        && !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(Key)
        && Port is > 0 and <= 65535
        && LocalPort is > 0 and <= 65535;

    public string Address => $"{Host}:{Port}";
}

public sealed class DownloadBlockConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("names")]
    public List<string> Names { get; set; } = new();

    /// <summary>
    /// Enabled with an empty name list counts as not usable.
    /// </summary>
    public bool IsUsable => Enabled && Names.Count > 0;
}

public sealed class DownloadBypassConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("names")]
    public List<string> Names { get; set; } = new();

    [JsonPropertyName("keep")]
    public List<string> Keep { get; set; } = new();

    public bool IsUsable => Enabled && Names.Count > 0;

    /// <summary>Wire form: names, then "keep:" entries, comma-joined.</summary>
    public string ToEngineArgument() => string.Join(",",
        Names.Where(Valid).Concat(Keep.Where(Valid).Select(k => "keep:" + k)));

    /// <summary>
    /// Drops blank entries and any entry holding a comma, space or colon, since those characters
    /// separate items in the joined string. Example: Names "a" and "b c" with Keep "x" give
    /// "a,keep:x".
    /// </summary>
    private static bool Valid(string s) =>
        !string.IsNullOrWhiteSpace(s)
        && s.IndexOfAny(new[] { ',', ' ', ':' }) < 0;
}

public sealed class ExitServer
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("country")]
    public string Country { get; set; } = "";

    [JsonPropertyName("expectedIp")]
    public string ExpectedIp { get; set; } = "";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}

/// <summary>
/// The config's "update" block. No line reads a field of it, so it holds none.
/// </summary>
public sealed class UpdateInfo
{
}

public sealed class EntryServer
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = 443;

    [JsonPropertyName("sni")]
    public string Sni { get; set; } = "test";

    [JsonPropertyName("allowInsecure")]
    public bool AllowInsecure { get; set; }

    [JsonPropertyName("user")]
    public string User { get; set; } = "";

    [JsonPropertyName("pass")]
    public string Pass { get; set; } = "";

    [JsonPropertyName("fallbackIp")]
    public string FallbackIp { get; set; } = "";

    /// <summary>
    /// Joins host and port with a colon. Validate checks Port for the 1–65535 range; this property
    /// does not.
    /// </summary>
    public string Address => $"{Host}:{Port}";
}

/// <summary>
/// ConfigUrl and UpdateUrl return element zero of their arrays, read on each access.
/// </summary>
public static class Endpoints
{
    public static string ConfigUrl => ConfigUrls[0];
    public static string UpdateUrl => UpdateUrls[0];

    public static readonly string[] ConfigUrls =
    {
        "https://app.service.example/client/config.json",
        "https://dl.service.example/client/config.json",
    };

    public static readonly string[] SignedConfigUrls =
    {
        "https://app.service.example/client/v1/config",
        "https://api.service.example/v1/config",
    };

    public static readonly string[] UpdateUrls =
    {
        "https://app.service.example/client/version.json",
        "https://dl.service.example/client/version.json",
    };

    public static readonly string[] ApiBases =
    {
        "https://app.service.example/client/v1",
        "https://api.service.example/v1",
    };
}
