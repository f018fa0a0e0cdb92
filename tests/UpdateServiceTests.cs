/*
 * Tests UpdateService against an HttpListener on a free local port that serves in-memory files.
 * Endpoints.UpdateUrls is pointed at that listener. Publish places an installer and a version
 * manifest, and the tests then run CheckAsync, DownloadAsync and Apply. Each test instance gets
 * its own temp data directory and listener, and Dispose closes the listener, which ends the Serve
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ElnoVia.Models;
using ElnoVia.Services;
using Xunit;

namespace ElnoVia.Tests;

/// <summary>Runs UpdateService against an HTTP listener on 127.0.0.1 that serves the files in <see cref="_files"/>.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _base;
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;

    public UpdateServiceTests()
    {
        // Port 0 lets the OS pick a free port, and the probe is stopped so HttpListener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = Task.Run(Serve);
        // The primary is never served, so every check goes on to the mirror.
        Endpoints.UpdateUrls[0] = _base + "primary/version.json";
        Endpoints.UpdateUrls[1] = _base + "mirror/version.json";
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Any path not in _files, including the primary manifest, gets a 404.
            if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                await ctx.Response.OutputStream.WriteAsync(body);
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    private UpdateManifest Publish(string version, byte[] installer, string? sha256 = null)
    {
        _files["/setup.exe"] = installer;
        // The hash defaults to the installer's real SHA-256 in hex. The served manifest pads it
        // with spaces, yet the first test still downloads successfully.
        sha256 ??= Convert.ToHexString(SHA256.HashData(installer));
        _files["/mirror/version.json"] = Encoding.UTF8.GetBytes(
            $$"""{ "version": "{{version}}", "url": "{{_base}}setup.exe", "sha256": " {{sha256}} " }""");
        // The returned manifest carries the unpadded hash for tests that call DownloadAsync
        // directly.
        return new UpdateManifest { Version = version, Url = _base + "setup.exe", Sha256 = sha256 };
    }

    /// <summary>
    /// The installer is a shell script made executable with Unix file modes, so this test is not
    /// meant for Windows.
    /// </summary>
    [Fact, UnsupportedOSPlatform("windows")]
    public async Task ChecksDownloadsAndStartsANewerInstaller()
    {
        string args = Path.Combine(_data, "args");
        Publish("99.1.0", Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"$@\" > '{args}'\n"));
        var service = new UpdateService(_data);

        var manifest = await service.CheckAsync();
        Assert.Equal("99.1.0", manifest!.Version);
        string? installer = await service.DownloadAsync(manifest);
        Assert.Equal(Path.Combine(_data, "updates", "ElnoVia-99.1.0.exe"), installer);

        File.SetUnixFileMode(installer!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(UpdateService.Apply(installer!));
        // Apply returns before the script runs, so the test polls up to 100 × 50 ms = 5 s for the
        // argument file to be written.
        for (int i = 0; i < 100 && !(File.Exists(args) && new FileInfo(args).Length > 0); i++) await Task.Delay(50);
        Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART\n", File.ReadAllText(args));
    }

    [Fact]
    public async Task IgnoresAVersionThatIsNotNewer()
    {
        // A version that is not newer makes CheckAsync return null.
        Publish("0.9", new byte[] { 1 });
        Assert.Null(await new UpdateService(_data).CheckAsync());
    }

    [Fact]
    public async Task RefusesADownloadWithoutAMatchingHash()
    {
        var service = new UpdateService(_data);
        string installer = Path.Combine(_data, "updates", "ElnoVia-99.2.0.exe");

        // A mismatching hash and a missing hash both make DownloadAsync return null and leave no
        // installer file.
        Assert.Null(await service.DownloadAsync(Publish("99.2.0", new byte[] { 1, 2 }, sha256: new string('0', 64))));
        Assert.False(File.Exists(installer));
        Assert.Null(await service.DownloadAsync(Publish("99.2.0", new byte[] { 1, 2 }, sha256: "")));
        Assert.False(File.Exists(installer));
        // Apply returns false for a file that does not exist.
        Assert.False(UpdateService.Apply(installer));
    }
}
