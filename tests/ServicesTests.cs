/*
 * Tests for several services. ConsoleProfile is saved to and loaded from a JSON file under the XDG
 * data directory. RedirectorStatus reads traffic counters from status lines in redirector output.
 * TunnelDiagnosis maps engine log lines to a diagnosis with a code, and TunnelStatus totals
 * traffic in gigabytes.
 */
using ElnoVia.Services;
using Xunit;

namespace ElnoVia.Tests;

public class ServicesTests
{
    [Fact]
    public void RemembersTheConsoleAndRefusesUnusableFiles()
    {
        string data = Directory.CreateTempSubdirectory().FullName;
        // Pointing XDG_DATA_HOME at a fresh temp directory fixes the profile path and keeps the
        // test away from real data; Load gives null before any Save.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        string file = Path.Combine(data, "ElnoVia", "console.json");

        Assert.Null(ConsoleProfile.Load());
        new ConsoleProfile { ConsoleIp = "10.0.0.50", ConsoleMac = "AA-BB-CC-DD-EE-FF", SubnetMask = "255.255.255.0", GatewayIp = "10.0.0.5" }.Save();
        var loaded = ConsoleProfile.Load()!;
        Assert.Equal(("10.0.0.50", "AA-BB-CC-DD-EE-FF", "255.255.255.0", "10.0.0.5"),
            (loaded.ConsoleIp, loaded.ConsoleMac, loaded.SubnetMask, loaded.GatewayIp));
        // The file stores camelCase property names.
        Assert.Contains("\"consoleIp\"", File.ReadAllText(file));

        // Malformed JSON and a blank consoleIp both make Load return null instead of a profile.
        File.WriteAllText(file, "{ not json");
        Assert.Null(ConsoleProfile.Load());
        File.WriteAllText(file, """{ "consoleIp": " ", "consoleMac": "AA-BB-CC-DD-EE-FF" }""");
        Assert.Null(ConsoleProfile.Load());
    }

    [Fact]
    public void ReadsTheNewestCompleteRedirectorSnapshot()
    {
        // The newest complete line wins, so the cut-off last line and the noise are ignored;
        // bypass is 5 + 7 = 12.
        const string tail = "status-json: {\"conns\":1,\"up\":10,\"down\":20}\n"
            + "noise\nstatus-json: {\"conns\":3,\"up\":300,\"down\":400,\"bypassUp\":5,\"bypassDown\":7}\n"
            + "status-json: {\"conns\":4,\"up\":";
        int conns = 0;
        long up = 0, down = 0, bypass = 0;

        Assert.True(RedirectorStatus.TryRead(tail, ref conns, ref up, ref down, ref bypass));
        Assert.Equal((3, 300L, 400L, 12L), (conns, up, down, bypass));

        // Fields absent from a snapshot keep their earlier values, so up stays 300, while bypass
        // becomes 9 from bypassUp alone.
        Assert.True(RedirectorStatus.TryRead("status-json: {\"conns\":2,\"bypassUp\":9}", ref conns, ref up, ref down, ref bypass));
        Assert.Equal((2, 300L, 9L), (conns, up, bypass));
        Assert.True(RedirectorStatus.TryRead("status-json: {\"conns\":5}", ref conns, ref up, ref down, ref bypass));
        Assert.Equal((5, 9L), (conns, bypass));
        // A non-object payload and an empty one are both rejected, and conns keeps its earlier 5.
        Assert.False(RedirectorStatus.TryRead("status-json: [1]\nstatus-json: \n", ref conns, ref up, ref down));
        Assert.False(RedirectorStatus.TryRead("", ref conns, ref up, ref down));
        Assert.Equal(5, conns);
    }

    [Fact]
    public void ExplainsAnEngineFailure()
    {
        var lines = new[] { "authentication failed for user", "dial tcp: connection refused", "MISSING: engine.dll" };
        // The authentication line wins over the missing-files line even though both appear, and
        // the fallback code is not used.
        var diagnosis = TunnelDiagnosis.Explain(lines, "timeout");
        Assert.Equal(new Diagnosis("نام کاربری یا رمز شما پذیرفته نشد",
            "اشتراک شما ممکن است تمام شده باشد. از برنامه خارج شوید و دوباره وارد شوید.", "auth_rejected"), diagnosis);

        Assert.Equal("files_missing", TunnelDiagnosis.Explain(lines[1..], "timeout").Code);
        // When no line matches, the fallback code is returned, and an unrecognised fallback turns
        // into "unknown".
        Assert.Equal("timeout", TunnelDiagnosis.Explain(new[] { "all good", " " }, "timeout").Code);
        Assert.Equal("unknown", TunnelDiagnosis.Explain(Array.Empty<string>(), "no_such_code").Code);
    }

    [Fact]
    public void CountsGigabytesOverBothDirections()
    {
        // (2^30 + 2^29) / 2^30 = 1.5, so BypassBytes is not counted.
        var status = new TunnelStatus { BytesUp = 1L << 30, BytesDown = 1L << 29, BypassBytes = 1L << 30 };
        Assert.Equal(1.5, status.GigabytesUsed);
    }
}
