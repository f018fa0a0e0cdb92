/*
 * Tests that deserialize a camelCase JSON server config into AppConfig and check what is derived
 * from it. Validate returns a list of messages in a fixed order, and an empty list for a sound
 * config. ResolveExit picks an exit by id, falling back to the default and then the first exit.
 * The relay, download-block and download-bypass blocks report IsUsable and build addresses or
 * engine arguments from their fields.
 */
using System.Text.Json;
using ElnoVia.Models;
using Xunit;

namespace ElnoVia.Tests;

public class AppConfigTests
{
    /// <summary>
    /// defaultExitId points at an exit whose enabled flag is false, and the bypass block holds one
    /// name with a space and one keep entry with a colon, yet Validate still reports no problems.
    /// </summary>
    private const string Json = """
        {
          "configVersion": 4,
          "defaultExitId": "de",
          "exits": [
            { "id": "tr", "name": "Istanbul", "country": "TR", "expectedIp": "203.0.113.95", "enabled": true },
            { "id": "de", "name": "Frankfurt", "country": "DE", "expectedIp": "203.0.113.96", "enabled": false }
          ],
          "entry": { "host": "entry.example", "port": 8443, "fallbackIp": "203.0.113.1" },
          "relay": { "enabled": true, "host": "relay.example", "key": "k" },
          "downloadBlock": { "enabled": true, "names": ["store.example"] },
          "downloadBypass": { "enabled": true, "names": ["cdn.example", "bad name"], "keep": ["patch.example", "a:b"] },
          "update": {}
        }
        """;

    [Fact]
    public void ReadsAndChecksTheServerConfig()
    {
        var config = JsonSerializer.Deserialize<AppConfig>(Json)!;

        Assert.Empty(config.Validate());
        var exit = config.ResolveExit()!;
        // The default exit is returned even though it is not enabled.
        Assert.Equal(("Frankfurt", "DE", "203.0.113.96", false), (exit.Name, exit.Country, exit.ExpectedIp, exit.Enabled));
        Assert.Equal("entry.example:8443", config.Entry.Address);
        Assert.False(config.Entry.AllowInsecure);
        Assert.True(config.Relay!.IsUsable);
        // The relay JSON gives no port, so the address ends in 443.
        Assert.Equal("relay.example:443", config.Relay.Address);
        Assert.True(config.DownloadBlock!.IsUsable);
        Assert.True(config.DownloadBypass!.IsUsable);
        // Entries with a space or a colon are dropped, keep entries get a "keep:" prefix, and the
        // rest are joined with commas.
        Assert.Equal("cdn.example,keep:patch.example", config.DownloadBypass.ToEngineArgument());
        Assert.NotNull(config.Update);
    }

    [Fact]
    public void ResolveExitFallsBackToTheFirstExitAndGivesNullWithNone()
    {
        var config = JsonSerializer.Deserialize<AppConfig>(Json)!;

        Assert.Equal("tr", config.ResolveExit("tr")!.Id);
        // An unknown id falls back to the first exit, "tr"; a blank id falls back to
        // defaultExitId, "de".
        Assert.Equal("tr", config.ResolveExit("nowhere")!.Id);
        Assert.Equal("de", config.ResolveExit("  ")!.Id);
        config.Exits.Clear();
        // With no exits left there is nothing to fall back to, so null comes back.
        Assert.Null(config.ResolveExit());
    }

    [Fact]
    public void ValidateListsEveryProblemAndTheDefaultPasses()
    {
        Assert.Empty(AppConfig.Default().Validate());

        // Each field is broken in one way, so the expected list shows one message per field, in
        // the order Validate checks them.
        var config = new AppConfig
        {
            ConfigVersion = 0,
            Entry = new EntryServer { Host = "a b", Port = 70000, FallbackIp = "1.2.3" },
            Exits = { new ExitServer { Id = "", ExpectedIp = "" }, new ExitServer { Id = "x", ExpectedIp = "nope" } },
            PingProbe = ":53",
            ConsoleDns = "6.6.6",
            DnsUpstream = "::1",
            Relay = new RelayConfig { Enabled = true, Host = "relay.example" },
        };

        // The "exit in use ''" message comes from the exit ResolveExit falls back to, the first
        // one, whose id is empty.
        Assert.Equal(new[]
        {
            "configVersion 0 < 1",
            "entry.host 'a b' is empty or has spaces",
            "entry.port 70000 out of range",
            "entry.fallbackIp '1.2.3' is not an IPv4 address",
            "an exit has no id",
            "exit 'x' expectedIp 'nope' is not an IPv4 address",
            "exit in use '' has no valid expectedIp",
            "pingProbe ':53' is not host:port",
            "consoleDns '6.6.6' is not an IPv4 address",
            "dnsUpstream '::1' is not an IPv4 address",
            "relay is enabled but incomplete",
        }, config.Validate());
        // A bare AppConfig has no exits and reports this.
        Assert.Contains("no exits", new AppConfig().Validate());
    }

    [Fact]
    public void UsableBlocksNeedToBeEnabledAndFilledIn()
    {
        // IsUsable needs Enabled plus content: a relay needs a nonzero local port, a download
        // block needs names, and keep entries alone do not make a bypass block usable.
        Assert.False(new RelayConfig { Enabled = false, Host = "h", Key = "k" }.IsUsable);
        Assert.False(new RelayConfig { Enabled = true, Host = "h", Key = "k", LocalPort = 0 }.IsUsable);
        // A disabled, empty relay block produces no relay message.
        Assert.DoesNotContain(new AppConfig { Relay = new RelayConfig() }.Validate(), e => e.StartsWith("relay"));
        Assert.False(new DownloadBlockConfig { Enabled = true }.IsUsable);
        Assert.False(new DownloadBlockConfig { Names = { "store.example" } }.IsUsable);
        Assert.False(new DownloadBypassConfig { Enabled = true, Keep = { "patch.example" } }.IsUsable);
    }
}
