/*
 * Lists the account states, each pinned to an explicit integer value.
 */
namespace ElnoVia.Services;

public enum AccountState
{
    NotActivated = 0,
    Active = 1,
    Locked = 2,
    Offline = 3,
}
