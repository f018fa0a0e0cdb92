/*
 * Enumerates tunnel states, from idle to failed, with fixed integer values.
 */
namespace ElnoVia.Services;

public enum TunnelState
{
    Idle = 0,
    Starting = 1,
    Connected = 2,
    Reconnecting = 3,
    Stopping = 4,
    Failed = 5,
}
