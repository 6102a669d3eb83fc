/*
 * PowerShellStandIn puts a powershell stub first on PATH and tells it, through environment
 * variables, what to answer, which exit code to give and where to log its input. The tests call
 * NicConfigurationManager and NicInspector, then check both the returned results and the script
 * text in that log. This verifies the exact commands issued, how the host's answer is read, and
 * that invalid settings start no script.
 */
using HikariDenwa.Core.Network;

namespace HikariDenwaSimulator.Tests;

/// <summary>Puts the PowerShell stand-in (stubs/powershell) on PATH with the answer a test prepares.</summary>
internal sealed class PowerShellStandIn : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory for the answer and log files, and Dispose
    /// deletes it together with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pwsh").FullName;

    internal PowerShellStandIn(string answer = "", int exitCode = 0)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "powershell"))) root = Path.GetDirectoryName(root)!;
        var stub = Path.Combine(root, "stubs", "powershell");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The stub directory is only prepended when it is not already on PATH, so creating many
        // instances in one process does not keep lengthening PATH.
        if (!path.Split(Path.PathSeparator).Contains(stub))
            Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
        File.WriteAllText(Path.Combine(_dir, "answer"), answer);
        Environment.SetEnvironmentVariable("PWSH_STUB_ANSWER", Path.Combine(_dir, "answer"));
        Environment.SetEnvironmentVariable("PWSH_STUB_EXIT", exitCode.ToString());
        Environment.SetEnvironmentVariable("PWSH_STUB_LOG", Path.Combine(_dir, "log"));
    }

    /// <summary>Everything the stand-in was given, the elevated scripts included.</summary>
    internal string Log => File.Exists(Path.Combine(_dir, "log")) ? File.ReadAllText(Path.Combine(_dir, "log")) : "";

    public void Dispose() => Directory.Delete(_dir, true);
}

public sealed class NicConfigurationTests
{
    /// <summary>
    /// Both routes sit on alias lo while the interface is given as LO, and the inspector test shows
    /// that the alias match ignores case.
    /// </summary>
    private const string StrayRouteAnswer =
        """{"Interfaces":[{"Alias":"LO","Advertising":"Enabled"}],"Routes":[{"Alias":"lo","Destination":"2001:db8:99::/56","NextHop":"fe80::1234"},{"Alias":"lo","Destination":"0.0.0.0/0","NextHop":"192.168.10.254"}]}""";

    /// <summary>
    /// The default NIC name carries quotes, so every script must escape it: USB 'LAN' becomes 'USB
    /// ''LAN'''.
    /// </summary>
    private static SimulatorConfig Config(string nic = "USB 'LAN'")
    {
        var config = TestConfigs.Loopback();
        config.NetworkInterfaceName = nic;
        config.ListenAddress = "192.168.10.2";
        config.DhcpSimulatorAddress = "192.168.10.1";
        config.RaLocalAddress = "2001:db8:1:2::5";
        return config;
    }

    [Fact]
    public void Apply_runs_the_configured_profile_elevated()
    {
        using var ps = new PowerShellStandIn();
        var result = NicConfigurationManager.Apply(Config());
        Assert.True(result.Success, result.Message);
        // Expected parts: the listen address as a /32, the DHCP simulator address as a /24, the RA
        // address as a /64, and a published /64 on-link route.
        foreach (var part in new[] { "-Verb RunAs", "$nic = 'USB ''LAN'''", "-IPAddress '192.168.10.2' -PrefixLength 32",
                     "-IPAddress '192.168.10.1' -PrefixLength 24", "-IPAddress '2001:db8:1:2::5' -PrefixLength 64",
                     "-Advertising Enabled -ManagedAddressConfiguration Enabled",
                     "New-NetRoute -InterfaceAlias $nic -DestinationPrefix '2001:db8:1:2::/64' -Publish Yes" })
            Assert.Contains(part, ps.Log);
        // The delegated prefix is routed later, through the BRU.
        Assert.DoesNotContain("2001:db8:10::/56", ps.Log);
    }

    [Fact]
    public void Revert_removes_the_profile_and_a_stray_BRU_route()
    {
        using var ps = new PowerShellStandIn(StrayRouteAnswer);
        var result = NicConfigurationManager.Revert(Config("lo"));
        Assert.True(result.Success, result.Message);
        // The /56 found in the host's answer is reported as a stray BRU route; the IPv4 default
        // route in the same answer is not.
        Assert.EndsWith("別の設定で張られていたBRU経路も消しました: 2001:db8:99::/56。", result.Message);
        foreach (var part in new[] { "'2001:db8:99::/56'", "'2001:db8:10::/56'", "'2001:db8:1:2::/64'" })
            Assert.Contains("Remove-NetRoute -InterfaceAlias $nic -DestinationPrefix " + part, ps.Log);
        Assert.Contains("Remove-NetIPAddress -InterfaceAlias $nic -IPAddress '2001:db8:1:2::5'", ps.Log);
        Assert.Contains("-Advertising Disabled", ps.Log);
    }

    [Fact]
    public void ApplyDelegatedRoute_replaces_the_route_through_the_BRU()
    {
        using var ps = new PowerShellStandIn();
        // The %7 zone index is dropped before the address goes into -NextHop.
        var result = NicConfigurationManager.ApplyDelegatedRoute(Config(), "fe80::1234%7");
        Assert.True(result.Success, result.Message);
        Assert.Contains("Remove-NetRoute -InterfaceAlias $nic -DestinationPrefix '2001:db8:10::/56'", ps.Log);
        Assert.Contains("New-NetRoute -InterfaceAlias $nic -DestinationPrefix '2001:db8:10::/56' -NextHop 'fe80::1234'", ps.Log);
    }

    [Theory]
    [InlineData("True", true)]
    [InlineData("False", false)]
    public void HasDelegatedRoute_reads_the_hosts_answer(string answer, bool expected)
    {
        using var ps = new PowerShellStandIn(answer);
        Assert.Equal(expected, NicConfigurationManager.HasDelegatedRoute(Config()));
        Assert.Contains("-DestinationPrefix '2001:db8:10::/56'", ps.Log);
    }

    [Fact]
    public void A_failing_script_gives_its_message()
    {
        // A nonzero exit with text in the answer makes Apply fail and carry that text in its
        // message.
        using var ps = new PowerShellStandIn("アクセスが拒否されました。", 1);
        var result = NicConfigurationManager.Apply(Config());
        Assert.False(result.Success);
        Assert.Contains("アクセスが拒否されました。", result.Message);
    }

    [Fact]
    public void Invalid_settings_run_nothing()
    {
        using var ps = new PowerShellStandIn();
        var config = Config();
        config.ListenAddress = "x";
        // All three operations check the settings first and return the same failure naming the
        // field, instead of running a script.
        foreach (var result in new[] { NicConfigurationManager.Apply(config), NicConfigurationManager.Revert(config), NicConfigurationManager.ApplyDelegatedRoute(config, "fe80::1") })
        {
            Assert.False(result.Success);
            Assert.StartsWith("接続先の設定が未入力、または形式が不正です: ListenAddress。", result.Message);
        }
        config.ListenAddress = "192.168.10.2";
        config.DhcpSubnetMask = "255.0.255.0";
        // A non-contiguous subnet mask is not reported as a failed result; Apply throws
        // FormatException instead.
        Assert.Throws<FormatException>(() => NicConfigurationManager.Apply(config));
        // Neither the bad address nor the bad mask let any script reach the stub.
        Assert.Equal("", ps.Log);
    }

    [Fact]
    public async Task Inspector_merges_the_answer_into_the_adapters()
    {
        using var ps = new PowerShellStandIn(StrayRouteAnswer);
        // The adapters come from the system's own list, here the loopback adapter, and the stub's
        // answer adds the advertising state and both routes.
        var lo = Assert.Single(await NicInspector.EnumerateAsync(), n => n.Name == "lo");
        Assert.Contains(lo.Ipv4Addresses, a => a.Address == "127.0.0.1");
        Assert.Equal("Enabled", lo.Ipv6Advertising);
        Assert.Equal(2, lo.PersistentRoutes.Count);
    }

    [Theory]
    [InlineData("", 1)]
    [InlineData("garbage", 0)]
    public void Inspector_still_lists_the_adapters_when_the_query_fails(string answer, int exitCode)
    {
        // An exit code of 1, or an answer that is not JSON, leaves the adapter listed without the
        // extra fields rather than failing.
        using var ps = new PowerShellStandIn(answer, exitCode);
        var lo = NicInspector.Find("LO");
        Assert.Contains(lo!.Ipv4Addresses, a => a.Address == "127.0.0.1");
        Assert.Equal("", lo.Ipv6Advertising);
        Assert.Empty(lo.PersistentRoutes);
    }
}
