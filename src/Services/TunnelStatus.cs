namespace ElnoVia.Services;

/// <summary>
/// A view of what the tunnel is doing.
/// </summary>
public sealed record TunnelStatus
{
    /// <summary>
    /// Starts at Idle with empty strings rather than null, so a default instance can be displayed
    /// without null checks.
    /// </summary>
    public TunnelState State      { get; init; } = TunnelState.Idle;
    public string ExitIp  { get; init; } = "";
    public string ExitName{ get; init; } = "";
    /// <summary>
    /// Null means no ping measurement is available, as distinct from a zero-millisecond reading.
    /// </summary>
    public int?   PingMs  { get; init; }
    /// <summary>NAT type of the console, "-" until known.</summary>
    public string NatType { get; init; } = "-";
    public long   BytesUp     { get; init; }
    public long   BytesDown   { get; init; }
    public int    Connections  { get; init; }
    public long   BypassBytes    { get; init; }
    public string Message { get; init; } = "";
    /// <summary>What the customer should do next.</summary>
    public string Action  { get; init; } = "";
    /// <summary>Stable <see cref="TunnelDiagnosis"/> code for whatever is failing.</summary>
    public string Cause   { get; init; } = "";

    /// <summary>
    /// Binary gigabytes over both directions: 1,073,741,824 bytes up plus the same down gives 2.0.
    /// BypassBytes is not counted.
    /// </summary>
    public double GigabytesUsed => (BytesUp + BytesDown) / 1024d / 1024d / 1024d;
}
