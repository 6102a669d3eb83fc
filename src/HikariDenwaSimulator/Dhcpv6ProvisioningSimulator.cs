// TEMPORARY SKELETON (issue 6)
using System.Net;

namespace HikariDenwaSimulator;

public sealed class Dhcpv6ProvisioningSimulator
{
    public event Action<string>? OnLog;
    public event Action<IPAddress>? OnClientLinkLocalObserved;
    public Dhcpv6ProvisioningSimulator(SimulatorConfig config) { }
    public void Start() => throw new NotImplementedException();
    public void Stop() { }
}
