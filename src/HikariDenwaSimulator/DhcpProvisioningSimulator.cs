// TEMPORARY SKELETON (issue 5)
namespace HikariDenwaSimulator;

public sealed class DhcpProvisioningSimulator
{
    public event Action<string>? OnLog;
    public DhcpProvisioningSimulator(SimulatorConfig config) { }
    public void Start() => throw new NotImplementedException();
    public void Stop() { }
}
