/*
 * Checks the conditions a SimulatorConfig must meet before the simulator's listeners start, and
 * how SimulatorNetworkLifecycle and NetworkOperationCoordinator run a start and a stop. Each test
 * builds its settings from TestConfigs.Loopback and changes only the fields under test, so any
 * error it sees comes from that change. ValidateNetworkSettings and StartPreconditions are checked
 * against in-memory NicState lists. The lifecycle tests bind real sockets and then bind the same
 * ports again to prove they were released. The coordinator test holds a start open with events to
 * watch what a stop and a cancel do meanwhile.
 */
using System.Net;
using System.Net.Sockets;
using HikariDenwa.Core.Network;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator.Tests;

/// <summary>What must hold before the listeners start, and how the start and stop go.</summary>
public sealed class StartConditionTests
{
    /// <summary>
    /// The first row changes nothing and expects no error. The DhcpSimulatorAddress row expects two
    /// names, so one bad field can also fail the derived EffectiveSipServerAddress.
    /// </summary>
    [Theory]
    [InlineData(null, null, null)]
    [InlineData(nameof(SimulatorConfig.ListenAddress), "127.0.0.x", "ListenAddress")]
    [InlineData(nameof(SimulatorConfig.DhcpSubnetMask), "::1", "DhcpSubnetMask")]
    [InlineData(nameof(SimulatorConfig.RaLocalAddress), "127.0.0.1", "RaLocalAddress")]
    [InlineData(nameof(SimulatorConfig.DhcpSimulatorAddress), "10.0.0.x", "DhcpSimulatorAddress、EffectiveSipServerAddress")]
    [InlineData(nameof(SimulatorConfig.DhcpSipServerAddress), "::1", "EffectiveSipServerAddress")]
    [InlineData(nameof(SimulatorConfig.DhcpSipDomain), " ", "DhcpSipDomain")]
    public void ValidateNetworkSettingsNamesEachBadField(string? property, string? value, string? named)
    {
        var config = TestConfigs.Loopback();
        // Reflection lets one row set any string property by name; the null row skips it and keeps
        // the valid loopback settings.
        if (property is not null) typeof(SimulatorConfig).GetProperty(property)!.SetValue(config, value);

        var error = config.ValidateNetworkSettings();

        // StartsWith pins the fixed prefix, the field list and its closing mark, but lets any text
        // that follows vary.
        if (named is null) Assert.Null(error);
        else Assert.StartsWith("接続先の設定が未入力、または形式が不正です: " + named + "。", error);
    }

    [Fact]
    public void Dhcpv6OffSkipsTheIpv6Addresses()
    {
        var config = TestConfigs.Loopback();
        config.RaLocalAddress = "";
        config.Dhcpv6DelegatedPrefix = "192.0.2.0";
        // Both fields are named in one message, in this order, joined by the Japanese list comma.
        Assert.Contains(": RaLocalAddress、Dhcpv6DelegatedPrefix。", config.ValidateNetworkSettings());

        config.Dhcpv6Enabled = false;
        Assert.Null(config.ValidateNetworkSettings());
    }

    /// <summary>
    /// Splits addresses only on whether they contain a colon, so the unreadable "not-an-address"
    /// lands in the IPv4 list.
    /// </summary>
    private static NicState Nic(string name, params string[] addresses) => new()
    {
        Name = name,
        Ipv4Addresses = addresses.Where(a => !a.Contains(':')).Select(a => new NicAddress(a)).ToList(),
        Ipv6Addresses = addresses.Where(a => a.Contains(':')).Select(a => new NicAddress(a)).ToList(),
    };

    /// <summary>
    /// An empty name matches any adapter and "ethernet" matches "Ethernet" regardless of case. With
    /// DHCPv6 off, fe80::1 is no longer required, so nothing is missing even though Ethernet lacks
    /// it. An unknown name is reported, yet an adapter is still applied.
    /// </summary>
    [Theory]
    [InlineData("", true, true, null, "Ethernet")]
    [InlineData("ethernet", true, true, null, "Ethernet")]
    [InlineData("", false, true, "アドレスを持つアダプタがありません", null)]
    [InlineData("Ethernet", false, true, "（無いアドレス: fe80::1）", null)]
    // FindAppliedAdapter ignores the chosen name and takes the first adapter holding every address.
    [InlineData("Ethernet", false, false, null, "Wi-Fi")]
    [InlineData("USB-LAN", true, true, "アダプタ「USB-LAN」が見つかりません", "Ethernet")]
    public void NicMustHoldEveryListeningAddress(string nicName, bool ethernetHasIpv6, bool dhcpv6, string? problem, string? applied)
    {
        var config = TestConfigs.Loopback();
        config.ListenAddress = config.DhcpSimulatorAddress = "192.168.10.1";
        config.DhcpOfferedClientAddress = "192.168.10.2";
        config.RaLocalAddress = "fe80::1";
        config.SimulatorContractedNumber = "0312345670";
        config.NetworkInterfaceName = nicName;
        config.Dhcpv6Enabled = dhcpv6;
        // Wi-Fi holds only the IPv4 address; Ethernet's unreadable entry is skipped.
        var adapters = new[]
        {
            Nic("Wi-Fi", "192.168.10.1", "fe80::2"),
            Nic("Ethernet", ethernetHasIpv6 ? new[] { "not-an-address", "192.168.10.1", "fe80::1" } : new[] { "192.168.10.1" }),
        };

        // Assert.Single below shows that each failing row yields exactly one problem, whose text
        // must contain the expected fragment.
        var missing = StartPreconditions.FindMissing(config, adapters);

        if (problem is null) Assert.Empty(missing);
        else Assert.Contains(problem, Assert.Single(missing));
        // In every row IsNicReady is true exactly when FindMissing returns nothing.
        Assert.Equal(problem is null, StartPreconditions.IsNicReady(config, adapters));
        Assert.Equal(applied, StartPreconditions.FindAppliedAdapter(config, adapters));
    }

    [Fact]
    public void MissingNumbersAreListedAndBadSettingsSkipTheNicCheck()
    {
        var config = TestConfigs.Loopback();
        config.ListenAddress = "192.168.10.1";

        // Loopback leaves SimulatorContractedNumber unset, so with otherwise valid settings only
        // that number is reported.
        var missing = StartPreconditions.FindMissing(config, Array.Empty<NicState>());
        Assert.Single(missing, m => m.StartsWith("「Simulator側設定」の契約電話番号が未入力です。"));
        // With no adapters at all the NIC check cannot pass.
        Assert.False(StartPreconditions.IsNicReady(config, Array.Empty<NicState>()));

        // A five-part address and a whitespace-only number are both invalid; whitespace counts as
        // not entered.
        config.ListenAddress = "127.0.0.1.5";
        config.DhcpContractedNumber = " ";
        missing = StartPreconditions.FindMissing(config, Array.Empty<NicState>());
        Assert.Equal(2, missing.Count);
        Assert.StartsWith("「電話番号設定」の契約電話番号が未入力です。", missing[0]);
        // Invalid settings make FindAppliedAdapter return null even though this adapter holds both
        // loopback addresses.
        Assert.Null(StartPreconditions.FindAppliedAdapter(config, new[] { Nic("Ethernet", "127.0.0.1", "::1") }));
    }

    /// <summary>
    /// Builds a lifecycle from one config shared by every service and collects each OnLog line in
    /// order.
    /// </summary>
    private static (SimulatorNetworkLifecycle Lifecycle, List<string> Log) Lifecycle(SimulatorConfig config)
    {
        var lifecycle = new SimulatorNetworkLifecycle(config, new SIPTransport(),
            new DhcpProvisioningSimulator(config), new Dhcpv6ProvisioningSimulator(config),
            new NumberInfoProvisioningSimulator(config));
        var log = new List<string>();
        lifecycle.OnLog += log.Add;
        return (lifecycle, log);
    }

    /// <summary>Binds, without address reuse, every port the lifecycle's services hold while running.</summary>
    private static void AssertPortsFree(int sipPort)
    {
        // SIP on IPv4 loopback, DHCP 67 on any IPv4, DHCPv6 547 on any IPv6, and DNS 53 and HTTP
        // 80 on IPv6 loopback.
        var endPoints = new[]
        {
            (new IPEndPoint(IPAddress.Loopback, sipPort), SocketType.Dgram),
            (new IPEndPoint(IPAddress.Any, 67), SocketType.Dgram),
            (new IPEndPoint(IPAddress.IPv6Any, 547), SocketType.Dgram),
            (new IPEndPoint(IPAddress.IPv6Loopback, 53), SocketType.Dgram),
            (new IPEndPoint(IPAddress.IPv6Loopback, 80), SocketType.Stream),
        };
        foreach (var (endPoint, type) in endPoints)
        {
            using var socket = new Socket(endPoint.AddressFamily, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
            // Bind throws if any socket still holds the port, which fails the calling test; each
            // socket is disposed at once.
            socket.Bind(endPoint);
        }
    }

    [Fact]
    public void SettingsErrorBindsNothing()
    {
        var config = TestConfigs.Loopback(5062);
        config.DhcpSipDomain = "";
        var (lifecycle, log) = Lifecycle(config);

        // A settings error fails Start before any service binds, and the log gets exactly one
        // line: the error with the start prefix.
        Assert.False(lifecycle.Start());

        Assert.False(lifecycle.IsRunning);
        Assert.Contains("DhcpSipDomain", lifecycle.LastError);
        Assert.Equal(new[] { "[開始] " + lifecycle.LastError }, log);
        AssertPortsFree(5062);
    }

    [Fact]
    public void TakenPortRollsEveryServiceBack()
    {
        var (lifecycle, _) = Lifecycle(TestConfigs.Loopback(5062));
        using (var blocker = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp))
        {
            // DHCPv6 starts after the SIP channel and DHCP, so both of those must be undone.
            blocker.Bind(new IPEndPoint(IPAddress.IPv6Any, 547));
            // The blocker is disposed when the using block ends, before the checks, so only the
            // lifecycle's own sockets could still hold a port.
            Assert.False(lifecycle.Start(quietSingleAttempt: true));
        }

        Assert.False(lifecycle.IsRunning);
        Assert.NotNull(lifecycle.LastError);
        AssertPortsFree(5062);
    }

    [Fact]
    public void BlankListenAddressStartsOnEveryAddress()
    {
        var config = TestConfigs.Loopback(5062);
        // A blank listen address passes the preconditions with a loopback adapter, and Start
        // succeeds on it.
        config.ListenAddress = "";
        config.SimulatorContractedNumber = "0312345670";
        Assert.Empty(StartPreconditions.FindMissing(config, new[] { Nic("lo", "127.0.0.1", "::1") }));

        var (lifecycle, _) = Lifecycle(config);
        Assert.True(lifecycle.Start(), lifecycle.LastError);
        lifecycle.Stop();
    }

    [Fact]
    public void StopFreesThePortsAndStartWorksAgain()
    {
        var (lifecycle, log) = Lifecycle(TestConfigs.Loopback(5062));

        Assert.True(lifecycle.Start(), lifecycle.LastError);
        lifecycle.Stop();
        Assert.False(lifecycle.IsRunning);
        AssertPortsFree(5062);

        Assert.True(lifecycle.Start(), lifecycle.LastError);
        Assert.True(lifecycle.IsRunning);
        lifecycle.Stop();
        // The SIP start message is logged once per successful start, so two starts give two lines.
        Assert.Equal(2, log.Count(line => line == "[開始] SIP待受を開始しました。"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StartHoldsTheGateAndACancelledStartIsStoppedAgain(bool cancel)
    {
        var calls = new List<string>();
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The start delegate records its quiet flag, signals that it has entered and then blocks
        // until released.
        var coordinator = new NetworkOperationCoordinator(
            quiet => { lock (calls) calls.Add("start " + quiet); entered.Set(); release.Wait(); return true; },
            () => { lock (calls) calls.Add("stop"); });
        using var cts = new CancellationTokenSource();

        var start = coordinator.StartAsync(true, cts.Token);
        Assert.True(entered.Wait(5000));
        var stop = coordinator.StopAsync();
        if (cancel) cts.Cancel();
        // Gives an ungated stop time to run, so its absence below shows it is waiting.
        await Task.Delay(200);
        // The stop waits for the running start.
        lock (calls) Assert.Equal(new[] { "start True" }, calls);
        release.Set();

        // A start cancelled while running reports false, and the coordinator stops it again, so
        // "stop" appears twice.
        Assert.Equal(!cancel, await start);
        await stop;
        Assert.Equal(cancel ? new[] { "start True", "stop", "stop" } : new[] { "start True", "stop" }, calls);
    }
}
