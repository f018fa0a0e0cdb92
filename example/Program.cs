// Example: the console-setup jobs joined as the client joins them.
// Usage: dotnet run --project example [config.json]
using System.Net;
using System.Text.Json;
using ElnoVia;
using ElnoVia.Models;
using ElnoVia.Services;

// 1. The server config.
AppConfig config = args.Length > 0
    ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(args[0]))!
    : AppConfig.Default();
// Validate returns a list of problem messages, and an empty list means the config passed.
List<string> problems = config.Validate();
foreach (string problem in problems) Console.WriteLine($"config problem: {problem}");
// The exit is resolved only for a valid config; the property pattern skips a null result, such as
// when there are no exits.
if (problems.Count == 0 && config.ResolveExit() is { } exit)
    Console.WriteLine($"exit: {exit.Name} ({exit.Country}), expected IP {exit.ExpectedIp}");

// 2. The console host.
LanAdapterInfo? lan = NetworkDetector.ReadConsoleHostAdapter(out string? reason);
// Every later step needs the adapter, so the example stops here and prints the out reason that
// explains why none qualified.
if (lan is null)
{
    Console.WriteLine($"console host: none, {reason}");
    return;
}
Console.WriteLine($"console host: '{lan.Name}' {lan.IPv4}/{lan.PrefixLength}, gateway {lan.Gateway}");

// 3. The console's settings, then remembered for the next run.
ConsoleProfile? remembered = ConsoleProfile.Load();
// A remembered address is passed only when a profile loaded, and it is reused only when it lies
// inside the adapter's subnet.
ConsoleIpSuggestion? suggestion = NetworkDetector.SuggestConsoleIp(
    lan, remembered is null ? null : IPAddress.Parse(remembered.ConsoleIp), remembered?.ConsoleMac, out reason);
if (suggestion is null)
{
    Console.WriteLine($"console settings: none, {reason}");
    return;
}
Console.WriteLine($"console settings: IP {suggestion.Ip}, subnet mask {suggestion.SubnetMask}, "
    + $"gateway {suggestion.Gateway}, DNS {config.ConsoleDns}{(suggestion.Remembered ? " (remembered)" : "")}");
// Saving the accepted settings lets the next run's Load offer the same IP and MAC back.
new ConsoleProfile
{
    ConsoleIp = suggestion.Ip.ToString(),
    ConsoleMac = suggestion.Mac,
    SubnetMask = suggestion.SubnetMask.ToString(),
    GatewayIp = suggestion.Gateway.ToString(),
}.Save();
