/*
 * Tests that feed NetworkDetector hand-built AdapterReading values, so adapters are ranked and
 * rejected without depending on the host's network. Only the loopback test reads real adapters.
 * ConsoleHostCandidates filters and orders the adapters and explains each one it skips.
 * ChooseConsoleHost takes a gateway check as a delegate and keeps the first candidate that passes.
 * SuggestConsoleIp turns a LanAdapterInfo into the IP, mask and gateway to enter on the console.
 */
using System.Net;
using Xunit;

namespace ElnoVia.Tests;

public class NetworkDetectorTests
{
    private static readonly IPAddress Mask24 = IPAddress.Parse("255.255.255.0");

    /// <summary>
    /// The name fills both name fields, a null ip or mask becomes a null field, and gateways
    /// default to none.
    /// </summary>
    private static AdapterReading Reading(string name, string? ip, string? mask = "255.255.255.0",
        string[]? gateways = null, bool up = true, bool shared = false, int index = 1) =>
        new(name, name, index, up, ip is null ? null : IPAddress.Parse(ip), mask is null ? null : IPAddress.Parse(mask),
            (gateways ?? Array.Empty<string>()).Select(IPAddress.Parse).ToList(), shared);

    /// <summary>A /24 in the documentation range, which no machine here uses.</summary>
    private static LanAdapterInfo Lan(string pc, string gateway, string mask = "255.255.255.0", int prefix = 24) =>
        new("lan", "test", 1, IPAddress.Parse(pc), IPAddress.Parse(mask), prefix, IPAddress.Parse(gateway), false);

    [Fact]
    public void RanksThePcsAdaptersAsConsoleHosts()
    {
        // The shared adapter ranks first, then the one holding the passed address. 'a' and 'b'
        // both have /24s, while the /29 'small' comes last despite its index of 1.
        var readings = new[]
        {
            Reading("small", "10.3.0.5", "255.255.255.248", new[] { "10.3.0.1" }, index: 1),
            Reading("b", "10.2.0.5", gateways: new[] { "10.2.0.1" }, index: 5),
            Reading("ics", "192.168.137.1", "255.255.255.252", shared: true, index: 9),
            Reading("ethernet", "10.1.0.5", gateways: new[] { "10.1.0.1" }, index: 7),
            Reading("a", "10.4.0.5", gateways: new[] { "10.4.0.1" }, index: 2),
        };

        // The adapter whose IPv4 equals the passed address is the one marked CarriesInternet.
        var ranked = NetworkDetector.ConsoleHostCandidates(readings, IPAddress.Parse("10.1.0.5"), out var reason);

        Assert.Null(reason);
        Assert.Equal(new[] { "ics", "ethernet", "a", "b", "small" }, ranked.Select(a => a.Name));
        Assert.True(ranked[0].PcIsGateway);
        // A shared adapter reports no gateway, so its own address serves as the gateway.
        Assert.Equal(IPAddress.Parse("192.168.137.1"), ranked[0].Gateway);
        Assert.True(ranked[1].CarriesInternet);
        // A /24 has 256 addresses; minus network, broadcast, PC and gateway that leaves 252. A /29
        // has 8 addresses, and 8 minus 4 leaves 4.
        Assert.Equal((24, 252L, 4L), (ranked[2].PrefixLength, ranked[2].SpareAddressCount, ranked[4].SpareAddressCount));
    }

    [Fact]
    public void EverySkippedAdapterIsGivenItsReason()
    {
        // Each reading fails one check. 'offnet' lists one gateway off its subnet and one equal to
        // its own address. A /30 holds 4 addresses, all taken by network, broadcast, PC and
        // gateway. A /32 holds only the PC.
        var readings = new[]
        {
            Reading("down", "10.0.0.5", gateways: new[] { "10.0.0.1" }, up: false),
            Reading("noip", null, null),
            Reading("badmask", "10.0.0.5", "255.0.255.0", new[] { "10.0.0.1" }),
            Reading("offnet", "10.0.0.5", gateways: new[] { "10.9.0.1", "10.0.0.5" }),
            Reading("full", "10.0.0.1", "255.255.255.252", new[] { "10.0.0.2" }),
            Reading("point", "10.0.0.1", "255.255.255.255", shared: true),
        };

        var ranked = NetworkDetector.ConsoleHostCandidates(readings, null, out var reason);

        Assert.Empty(ranked);
        // Skipped adapters appear in input order, with address and prefix shown once they are
        // known; the non-contiguous mask gives no prefix.
        Assert.Equal("no adapter on this PC can host a console ('down': adapter is not up; "
            + "'noip': no usable IPv4 address; 'badmask' (10.0.0.5): no usable subnet mask; "
            + "'offnet' (10.0.0.5/24): no IPv4 gateway on its own subnet; "
            + "'full' (10.0.0.1/30): subnet has no room for another device; "
            + "'point' (10.0.0.1/32): subnet has no room for another device)", reason);
        // An empty reading list gets its own reason.
        NetworkDetector.ConsoleHostCandidates(Array.Empty<AdapterReading>(), null, out reason);
        Assert.Contains("this PC reports no IPv4 adapters", reason);
    }

    [Fact]
    public void ChoosesTheFirstAdapterWhoseGatewayAnswers()
    {
        var readings = new[]
        {
            Reading("best", "10.0.0.5", gateways: new[] { "10.0.0.1" }, index: 1),
            Reading("next", "10.1.0.5", gateways: new[] { "10.1.0.1" }, index: 2),
        };

        // The predicate stands in for the ARP check. 'best' ranks first but fails it, so 'next' is
        // chosen.
        var chosen = NetworkDetector.ChooseConsoleHost(readings, null, lan => lan.Name == "next", out var reason);
        Assert.Equal("next", chosen!.Name);
        Assert.Null(reason);

        Assert.Null(NetworkDetector.ChooseConsoleHost(readings, null, _ => false, out reason));
        // When every gateway fails, the reason names each gateway and its adapter in rank order.
        Assert.Equal("no adapter on this PC can host a console (gateway does not answer ARP: "
            + "10.0.0.1 on 'best'; 10.1.0.1 on 'next')", reason);
    }

    [Fact]
    public void ReadAdaptersListsTheLoopbackAdapter()
    {
        // ReadAdapters reads this host's adapters, and loopback's mask converts to prefix 8.
        var loopback = NetworkDetector.ReadAdapters().Single(r => IPAddress.Loopback.Equals(r.IPv4));
        Assert.Equal(8, NetMath.MaskToPrefix(loopback.SubnetMask!));
    }

    [Fact]
    public void SuggestsTheHighestFreeAddressWhenThePcIsTheGateway()
    {
        // The PC holds .1 and is the gateway, so the suggestion is the highest host address, .254,
        // and nothing is remembered.
        var suggestion = NetworkDetector.SuggestConsoleIp(Lan("198.51.100.1", "198.51.100.1"), null, null, out var reason);

        Assert.Null(reason);
        Assert.Equal(new ConsoleIpSuggestion(IPAddress.Parse("198.51.100.254"), Mask24, IPAddress.Parse("198.51.100.1"), false, null, ""),
            suggestion);
    }

    [Fact]
    public void ReusesOnlyARememberedAddressInsideTheSubnet()
    {
        var lan = Lan("198.51.100.1", "198.51.100.1");

        var reused = NetworkDetector.SuggestConsoleIp(lan, IPAddress.Parse("198.51.100.50"), "aa:bb:cc:dd:ee:ff", out _);
        Assert.Equal(new ConsoleIpSuggestion(IPAddress.Parse("198.51.100.50"), Mask24, lan.IPv4, true, null, "AA-BB-CC-DD-EE-FF"),
            reused);

        // An address outside the subnet and the PC's own address are both refused, giving a fresh
        // .254.
        foreach (var remembered in new[] { "203.0.113.50", "198.51.100.1" })
        {
            var fresh = NetworkDetector.SuggestConsoleIp(lan, IPAddress.Parse(remembered), "aa:bb:cc:dd:ee:ff", out _);
            Assert.False(fresh!.Remembered);
            Assert.Equal(IPAddress.Parse("198.51.100.254"), fresh.Ip);
        }
    }

    [Fact]
    public void GivesTheReasonWhenNoAddressCanBeSuggested()
    {
        // The PC at .10 is not the gateway, so the gateway at .1 must answer ARP; in the
        // documentation range it cannot.
        Assert.Null(NetworkDetector.SuggestConsoleIp(Lan("198.51.100.10", "198.51.100.1"), null, null, out var reason));
        Assert.Equal("gateway 198.51.100.1 does not answer ARP on 'lan'", reason);

        // A /31 holds only two addresses, so nothing is left for the console.
        Assert.Null(NetworkDetector.SuggestConsoleIp(Lan("198.51.100.10", "198.51.100.10", "255.255.255.254", 31), null, null, out reason));
        Assert.Equal("subnet 198.51.100.10/31 has no room for another device", reason);

        Assert.False(NetworkDetector.IsIpInUse(IPAddress.Parse("198.51.100.77"), IPAddress.Parse("198.51.100.10")));
    }
}
