/*
 * Read-only values that VpnManager.GetStatus builds, carrying byte counts and elapsed time for the
 * current session.
 */
namespace VelvoLor.Services.Vpn;

public sealed class VpnStatusSnapshot
{
    public bool Connected { get; init; }
    public VpnServer? ActiveServer { get; init; }
    public long SessionBytesDown { get; init; }
    public long SessionBytesUp { get; init; }
    public TimeSpan SessionDuration { get; init; }
    public string Detail { get; init; } = "";
}
