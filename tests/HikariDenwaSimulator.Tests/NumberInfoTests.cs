/*
 * Starts NumberInfoProvisioningSimulator on the IPv6 loopback and talks to it with raw DNS queries
 * over UDP and HTTP POSTs over TCP. The tests check which names and record types get an AAAA
 * answer and which request bodies get the number list or the version reply. They also check that a
 * failed bind releases what was already bound, so a later Start succeeds.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator.Tests;

/// <summary>The number information responder on RaLocalAddress ::1: DNS on port 53, HTTP on port 80.</summary>
public sealed class NumberInfoTests
{
    private static NumberInfoProvisioningSimulator Started(List<string> log)
    {
        var config = TestConfigs.Loopback();
        config.DhcpAdditionalNumbers = new[] { "0312345679", "0312345680" };
        var simulator = new NumberInfoProvisioningSimulator(config);
        // The lock lets lines be added from whatever thread the simulator raises OnLog on.
        simulator.OnLog += line => { lock (log) log.Add(line); };
        simulator.Start();
        return simulator;
    }

    private static byte[] Query(ushort id, string name, ushort type)
    {
        // Standard DNS header: the 16-bit id in big-endian order, recursion desired, one question
        // and no other records; the labels follow, then the root byte, the query type and class
        // IN.
        var query = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        query.AddRange(new byte[] { 0x00, (byte)(type >> 8), (byte)type, 0x00, 0x01 });
        return query.ToArray();
    }

    [Theory]
    [InlineData("numinfo.test", 28, true)]
    [InlineData("VERINFO.Test", 28, true)]
    [InlineData("numinfo.test", 1, false)]
    [InlineData("other.test", 28, false)]
    public async Task DnsAnswersOnlyAaaaForTheTwoHostNames(string name, ushort type, bool answered)
    {
        using var simulator = Started(new List<string>());
        using var client = new UdpClient(AddressFamily.InterNetworkV6);
        var server = new IPEndPoint(IPAddress.IPv6Loopback, 53);
        await client.SendAsync(Query(1, name, type), server);
        // A query that gets no answer is followed by one that does, so the first reply tells which was answered.
        if (!answered) await client.SendAsync(Query(2, "numinfo.test", 28), server);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var reply = (await client.ReceiveAsync(timeout.Token)).Buffer;

        // reply[1] is the low byte of the id, so 1 means the first query was answered and 2 means
        // it was skipped.
        Assert.Equal(answered ? 1 : 2, reply[1]);
        // The flags mark an authoritative response, carrying one question and one answer record.
        Assert.Equal(new byte[] { 0x84, 0x00, 0x00, 0x01, 0x00, 0x01 }, reply[2..8]);
        // The two bytes before the last 16 are the record's data length, 16, so the reply ends
        // with exactly one IPv6 address, ::1.
        Assert.Equal(new byte[] { 0x00, 0x10 }, reply[^18..^16]);
        Assert.Equal(IPAddress.IPv6Loopback.GetAddressBytes(), reply[^16..]);
    }

    [Theory]
    [InlineData("", "", false)]
    [InlineData("terminal=1&format_id=100", "", false)]
    [InlineData("format_id=101", "", true)]
    // The marker is cut after its 12th character, so only a kept tail of exactly 12 finds it.
    [InlineData("serial=0123456789&format_id=10", "1", true)]
    public async Task PostGetsNumbersOrNoUpdateByFormatId(string body, string bodyLater, bool versionCheck)
    {
        using var simulator = Started(new List<string>());
        using var client = new TcpClient(AddressFamily.InterNetworkV6);
        await client.ConnectAsync(IPAddress.IPv6Loopback, 80);
        var stream = client.GetStream();
        // Content-Length counts both parts, so the server has to wait for the byte sent after the
        // pause before it can read the whole body.
        var length = Encoding.ASCII.GetByteCount(body + bodyLater);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"POST /numinfo HTTP/1.1\r\nHost: numinfo.test\r\nContent-Length: {length}\r\n\r\n{body}"));
        if (bodyLater.Length > 0)
        {
            await Task.Delay(200);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(bodyLater));
        }
        // Reading to the end completes only when the server closes the connection after its
        // response.
        var response = await new StreamReader(stream, Encoding.ASCII).ReadToEndAsync();

        Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
        Assert.EndsWith(versionCheck
            ? "\r\n\r\nformat_id=101\r\nresult_code=0000\r\nver_up=unnecessary\r\n"
            : "\r\n\r\nresult_code=0000\r\nmain_tel_num=0312345678\r\nsub_tel_count=2\r\nsub_tel_num=0312345679,0312345680\r\n",
            response);
    }

    [Fact]
    public void FailedBindIsLoggedAndLeavesNothingRunning()
    {
        var log = new List<string>();
        // Holding port 80 on ::1 makes the simulator's HTTP bind fail during Start.
        var blocker = new TcpListener(IPAddress.IPv6Loopback, 80);
        blocker.Start();
        using var simulator = Started(log);
        blocker.Stop();

        Assert.Contains(log, line => line.StartsWith("[番号情報照会] 待受開始に失敗しました: SocketException"));
        // The DNS socket bound before the HTTP failure is released again.
        using (var dns = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp))
            dns.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 53));
        // Port 80 is free again once the blocker stops, so this second Start binds both sockets
        // and logs success.
        simulator.Start();
        Assert.Contains(log, line => line.EndsWith("待受を開始しました。"));
    }
}
