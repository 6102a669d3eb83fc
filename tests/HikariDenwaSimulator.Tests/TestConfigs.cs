// The servers bind fixed ports (DNS 53, HTTP 80, DHCP 67/68, DHCPv6 547), so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HikariDenwaSimulator.Tests;

/// <summary>Settings that pass ValidateNetworkSettings with every address on this machine's loopback.</summary>
internal static class TestConfigs
{
    internal static SimulatorConfig Loopback(int sipPort = 5060) => new()
    {
        ListenAddress = "127.0.0.1",
        ListenPort = sipPort,
        DhcpSimulatorAddress = "127.0.0.1",
        DhcpOfferedClientAddress = "127.0.0.2",
        DhcpSubnetMask = "255.255.255.0",
        DhcpSipDomain = "ntt-east.ne.jp",
        DhcpContractedNumber = "0312345678",
        DhcpAdditionalNumbers = new[] { "0312345679" },
        RaLocalAddress = "::1",
        Dhcpv6DelegatedPrefix = "2001:db8:10::",
        NumberInfoHostName = "numinfo.test",
        VersionInfoHostName = "verinfo.test",
    };
}
