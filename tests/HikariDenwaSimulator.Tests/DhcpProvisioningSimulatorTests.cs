using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator.Tests;

/// <summary>
/// The test plays a relay agent at 127.0.0.1:67 (giaddr set, so replies come to it) with the server
/// on another port, or, on port 67, a client renewing 127.0.0.2 from port 68 (ciaddr set).
/// </summary>
public sealed class DhcpProvisioningSimulatorTests
{
    private const int ServerPort = 6767;
    // 127.0.0.1 is both the simulator's address (DhcpSimulatorAddress) and the relay agent's.
    private static readonly IPAddress Host = IPAddress.Loopback;
    private static readonly IPAddress Offered = IPAddress.Parse("127.0.0.2");
    private static readonly byte[] Mac = { 0x00, 0x80, 0x11, 0x22, 0x33, 0x44 };

    private static SimulatorConfig HostConfig()
    {
        var config = TestConfigs.Loopback();
        config.DhcpListenPort = ServerPort;
        config.DhcpSipServerAddress = "127.0.0.5";
        config.DhcpHgwManagementUrl = "http://hgw.test/";
        config.DhcpClasslessStaticRoutes = new[] { "10.0.0.0/8 127.0.0.1", "192.168.10.0/23  127.0.0.9" };
        return config;
    }

    private static UdpClient Bind(IPAddress address, int port) =>
        new(new IPEndPoint(address, port)) { Client = { ReceiveTimeout = 3000 } };

    private static byte[] Packet(byte op, uint xid, byte type, IPAddress? ciaddr = null, IPAddress? giaddr = null,
        params (byte Code, string Address)[] options)
    {
        var head = new byte[240];
        head[0] = op; head[1] = 1; head[2] = 6;
        BitConverter.GetBytes(xid).CopyTo(head, 4);
        (ciaddr ?? IPAddress.Any).GetAddressBytes().CopyTo(head, 12);
        (giaddr ?? IPAddress.Any).GetAddressBytes().CopyTo(head, 24);
        Mac.CopyTo(head, 28);
        new byte[] { 99, 130, 83, 99 }.CopyTo(head, 236);
        var tail = new List<byte> { 53, 1, type, 55, 4, 1, 3, 120, 125 };
        foreach (var (code, address) in options)
            tail.AddRange(new byte[] { code, 4 }.Concat(IPAddress.Parse(address).GetAddressBytes()));
        tail.Add(255);
        return head.Concat(tail).ToArray();
    }

    private static (byte[] Head, Dictionary<byte, byte[]> Options) Receive(UdpClient socket)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        var data = socket.Receive(ref from);
        var options = new Dictionary<byte, byte[]>();
        for (var i = 240; data[i] != 255; i += 2 + data[i + 1])
            options[data[i]] = data[(i + 2)..(i + 2 + data[i + 1])];
        return (data[..240], options);
    }

    private static List<(byte, string)> VendorSubOptions(byte[] option125)
    {
        Assert.Equal(new byte[] { 0, 0, 0, 210, (byte)(option125.Length - 5) }, option125[..5]);
        var list = new List<(byte, string)>();
        for (var i = 5; i < option125.Length; i += 2 + option125[i + 1])
            list.Add((option125[i], Encoding.ASCII.GetString(option125, i + 2, option125[i + 1])));
        return list;
    }

    private static void AssertReply((byte[] Head, Dictionary<byte, byte[]> Options) reply, byte type, uint xid)
    {
        Assert.Equal(2, reply.Head[0]);
        Assert.Equal(xid, BitConverter.ToUInt32(reply.Head, 4));
        Assert.Equal(Mac, reply.Head[28..34]);
        Assert.Equal(type, reply.Options[53].Single());
        Assert.Equal(Host.GetAddressBytes(), reply.Options[54]);
    }

    [Fact]
    public void DiscoverAndRequestGetOfferAndAckWithTheConfiguredProvisioning()
    {
        using var server = new DhcpProvisioningSimulator(HostConfig());
        server.Start();
        using var agent = Bind(Host, 67);
        var serverEndPoint = new IPEndPoint(Host, ServerPort);

        agent.Send(Packet(1, 0x1001, 1, giaddr: Host), serverEndPoint);
        var offer = Receive(agent);
        // A SELECTING client names the offered address and this server.
        agent.Send(Packet(1, 0x1002, 3, giaddr: Host, options: new[] { ((byte)50, "127.0.0.2"), ((byte)54, "127.0.0.1") }), serverEndPoint);
        var ack = Receive(agent);

        AssertReply(offer, 2, 0x1001);
        AssertReply(ack, 5, 0x1002);
        foreach (var (head, options) in new[] { offer, ack })
        {
            Assert.Equal(Offered, new IPAddress(head[16..20]));
            Assert.Equal(Host.GetAddressBytes(), head[24..28]);
            Assert.Equal(new byte[] { 0, 1, 0x51, 0x80 }, options[51]);
            Assert.Equal(new byte[] { 255, 255, 255, 0 }, options[1]);
            Assert.Equal(Host.GetAddressBytes(), options[3]);
            Assert.Equal(Host.GetAddressBytes(), options[6]);
            Assert.Equal(new byte[] { 1, 127, 0, 0, 5 }, options[120]);
            Assert.Equal(new byte[] { 8, 10, 127, 0, 0, 1, 23, 192, 168, 10, 127, 0, 0, 9 }, options[121]);
            Assert.Equal(new (byte, string)[]
            {
                (202, "0312345678"), (202, "0312345679"), (204, "ntt-east.ne.jp"), (210, "http://hgw.test/"),
            }, VendorSubOptions(options[125]));
        }
    }

    [Theory]
    [InlineData("127.0.0.9", "127.0.0.1")]
    [InlineData("127.0.0.2", "127.0.0.8")]
    public void RequestForAnotherAddressOrNamingAnotherServerGetsNak(string requested, string serverId)
    {
        using var server = new DhcpProvisioningSimulator(HostConfig());
        server.Start();
        using var agent = Bind(Host, 67);

        agent.Send(Packet(1, 0x2001, 3, giaddr: Host, options: new[] { ((byte)50, requested), ((byte)54, serverId) }),
            new IPEndPoint(Host, ServerPort));
        var nak = Receive(agent);

        AssertReply(nak, 6, 0x2001);
        Assert.Equal(new byte[4], nak.Head[16..20]);
        // The relay is told to broadcast the DHCPNAK to the client.
        Assert.Equal(0x80, nak.Head[10]);
        Assert.False(nak.Options.ContainsKey(51));
    }

    [Fact]
    public void TruncatedPacketsAndBootRepliesGetNothingAndTheLoopGoesOn()
    {
        using var server = new DhcpProvisioningSimulator(HostConfig());
        server.Start();
        using var agent = Bind(Host, 67);
        var serverEndPoint = new IPEndPoint(Host, ServerPort);
        var discover = Packet(1, 0x3001, 1, giaddr: Host);

        // Cut inside the fixed fields, and inside option 55 after an intact option 53.
        agent.Send(discover[..100], serverEndPoint);
        agent.Send(discover[..245], serverEndPoint);
        agent.Send(Packet(2, 0x3002, 1, giaddr: Host), serverEndPoint);
        agent.Send(Packet(1, 0x3003, 1, giaddr: Host), serverEndPoint);

        AssertReply(Receive(agent), 2, 0x3003);
    }

    [Fact]
    public void StartThrowsWhenThePortIsTaken()
    {
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Any, ServerPort));
        using var server = new DhcpProvisioningSimulator(HostConfig());

        Assert.ThrowsAny<SocketException>(server.Start);
    }

    [Fact]
    public void LifecycleStartsEveryServiceAnswersDhcpAndStopFreesThePorts()
    {
        // Built as App builds it; no routes and no HGW management URL are configured.
        var config = TestConfigs.Loopback();
        var numberInfo = new NumberInfoProvisioningSimulator(config);
        var lifecycle = new SimulatorNetworkLifecycle(config, new SIPTransport(),
            new DhcpProvisioningSimulator(config), new Dhcpv6ProvisioningSimulator(config), numberInfo);
        var logs = new List<string>();
        lifecycle.OnLog += logs.Add;
        numberInfo.OnLog += logs.Add;
        using var client = Bind(Offered, 68);

        for (uint round = 1; round <= 2; round++)
        {
            Assert.True(lifecycle.Start(), lifecycle.LastError);
            (byte[] Head, Dictionary<byte, byte[]> Options) ack;
            try
            {
                // A RENEWING client holds the address in ciaddr, and the DHCPACK comes back to it.
                client.Send(Packet(1, round, 3, ciaddr: Offered), new IPEndPoint(Host, 67));
                ack = Receive(client);
            }
            finally { lifecycle.Stop(); }

            AssertReply(ack, 5, round);
            Assert.Equal(Offered.GetAddressBytes(), ack.Head[12..16]);
            Assert.False(ack.Options.ContainsKey(121));
            Assert.DoesNotContain(VendorSubOptions(ack.Options[125]), entry => entry.Item1 == 210);
        }
        Assert.DoesNotContain(logs, line => line.Contains("失敗"));
    }
}
