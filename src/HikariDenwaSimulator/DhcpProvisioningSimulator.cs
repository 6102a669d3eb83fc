using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator;

/// <summary>
/// The DHCPv4 server that provisions the PBX's main unit: its address, the SIP server (option 120),
/// routes (option 121) and the numbers, SIP domain and HGW management URL (option 125).
/// </summary>
public sealed class DhcpProvisioningSimulator : IDisposable
{
    // Replies go to the client port, or to the server port of a relay agent (RFC 2131 4.1).
    private const int ClientPort = 68;
    private const int RelayAgentPort = 67;
    private const int LeaseSeconds = 86400;
    private const byte BootRequest = 1;
    private const byte BootReply = 2;
    private const byte Discover = 1;
    private const byte Offer = 2;
    private const byte Request = 3;
    private const byte Ack = 5;
    private const byte Nak = 6;
    private static readonly byte[] MagicCookie = { 99, 130, 83, 99 };

    private readonly SimulatorConfig _config;
    private Socket? _socket;
    private CancellationTokenSource? _cts;

    public event Action<string>? OnLog;

    public DhcpProvisioningSimulator(SimulatorConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Listens on DhcpListenPort on all IPv4 addresses. A failed bind throws, so that
    /// SimulatorNetworkLifecycle rolls every service back and retries.
    /// </summary>
    public void Start()
    {
        // Calling Start again while the socket is up does nothing.
        if (_socket is not null) return;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // No ReuseAddress: a port already taken must make Bind throw.
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, _config.DhcpListenPort));
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        _socket = socket;
        _cts = new CancellationTokenSource();
        _ = ReceiveLoopAsync(socket, _cts.Token);
        OnLog?.Invoke($"[DHCP] ポート{_config.DhcpListenPort}で待受を開始しました。");
    }

    public void Stop()
    {
        // Cancel first, then dispose the socket, so a pending receive exits through the
        // OperationCanceled or ObjectDisposed branch.
        _cts?.Cancel();
        _socket?.Dispose();
        _socket = null;
        _cts?.Dispose();
        _cts = null;
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken token)
    {
        var buffer = new byte[1500];
        while (!token.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // The bytes are copied out because the buffer is reused by the next receive.
            try { HandlePacket(socket, buffer[..received.ReceivedBytes]); }
            catch (Exception ex) { OnLog?.Invoke($"[DHCP] 要求の処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    private void HandlePacket(Socket socket, byte[] data)
    {
        // 236 bytes of BOOTP fields and the 4-byte magic cookie come before the options. Shorter
        // packets, BOOTREPLYs and packets without the cookie are dropped.
        if (data.Length < 240 || data[0] != BootRequest || !data.AsSpan(236, 4).SequenceEqual(MagicCookie)) return;
        var options = ParseOptions(data);
        if (options is null || !options.TryGetValue(53, out var messageType) || messageType.Length != 1) return;

        var mac = BitConverter.ToString(data, 28, Math.Min((int)data[2], 16));
        var ciaddr = new IPAddress(data.AsSpan(12, 4));
        var giaddr = new IPAddress(data.AsSpan(24, 4));
        var offered = IPAddress.Parse(_config.DhcpOfferedClientAddress);
        var serverAddress = IPAddress.Parse(_config.DhcpSimulatorAddress);

        byte replyType;
        switch (messageType[0])
        {
            case Discover:
                replyType = Offer;
                OnLog?.Invoke($"[DHCP] {mac}からDHCPDISCOVERを受信しました。{offered}を提示します(DHCPOFFER)。");
                break;
            case Request:
                // SELECTING and INIT-REBOOT clients name the address in option 50; RENEWING and
                // REBINDING clients hold it in ciaddr.
                var requested = options.TryGetValue(50, out var requestedBytes) ? new IPAddress(requestedBytes) : ciaddr;
                var otherServer = options.TryGetValue(54, out var serverId) && !new IPAddress(serverId).Equals(serverAddress);
                if (otherServer || !requested.Equals(offered))
                {
                    replyType = Nak;
                    OnLog?.Invoke($"[DHCP] {mac}からの{requested}の要求を拒否しました(DHCPNAK)。" +
                        (otherServer ? $"サーバー{new IPAddress(serverId!)}宛ての要求です。" : $"払い出せるのは{offered}です。"));
                }
                else
                {
                    replyType = Ack;
                    OnLog?.Invoke($"[DHCP] {mac}へ{offered}を払い出しました(DHCPACK)。SIPサーバー: {_config.EffectiveSipServerAddress}、" +
                        $"契約番号: {_config.DhcpContractedNumber}、追加番号: {string.Join(", ", _config.DhcpAdditionalNumbers)}、" +
                        $"SIPドメイン: {_config.DhcpSipDomain}。");
                }
                break;
            default:
                var name = messageType[0] switch { 4 => "DHCPDECLINE", 7 => "DHCPRELEASE", 8 => "DHCPINFORM", _ => $"種別{messageType[0]}" };
                OnLog?.Invoke($"[DHCP] {mac}から{name}を受信しました。応答しません。");
                return;
        }

        var reply = BuildReply(data, replyType, offered, serverAddress);
        IPEndPoint destination;
        if (!giaddr.Equals(IPAddress.Any))
        {
            // The relay agent broadcasts a DHCPNAK on the client's subnet only when asked to.
            if (replyType == Nak) reply[10] |= 0x80;
            destination = new IPEndPoint(giaddr, RelayAgentPort);
        }
        // A DHCPNAK without a relay is always broadcast.
        else if (replyType != Nak && !ciaddr.Equals(IPAddress.Any))
            destination = new IPEndPoint(ciaddr, ClientPort);
        // Unicast to an address the client does not hold yet needs an ARP entry a socket cannot
        // add, so the remaining cases are broadcast.
        else
            destination = new IPEndPoint(IPAddress.Broadcast, ClientPort);
        socket.SendTo(reply, destination);
    }

    /// <summary>Reads the options; null when an option runs past the end of the packet.</summary>
    private static Dictionary<byte, byte[]>? ParseOptions(byte[] data)
    {
        var options = new Dictionary<byte, byte[]>();
        var i = 240;
        while (i < data.Length && data[i] != 255)
        {
            // Code 0 is a one-byte pad.
            if (data[i] == 0) { i++; continue; }
            if (i + 1 >= data.Length || i + 2 + data[i + 1] > data.Length) return null;
            options[data[i]] = data[(i + 2)..(i + 2 + data[i + 1])];
            i += 2 + data[i + 1];
        }
        return options;
    }

    private byte[] BuildReply(byte[] request, byte replyType, IPAddress offered, IPAddress serverAddress)
    {
        var header = new byte[240];
        header[0] = BootReply;
        // htype and hlen, xid and flags are copied from the request; hops and secs stay zero.
        Array.Copy(request, 1, header, 1, 2);
        Array.Copy(request, 4, header, 4, 4);
        Array.Copy(request, 10, header, 10, 2);
        // ciaddr is echoed only in a DHCPACK; a DHCPNAK carries no yiaddr.
        if (replyType == Ack) Array.Copy(request, 12, header, 12, 4);
        if (replyType != Nak) offered.GetAddressBytes().CopyTo(header, 16);
        // giaddr and chaddr are adjacent, so one copy takes both.
        Array.Copy(request, 24, header, 24, 20);
        MagicCookie.CopyTo(header, 236);

        var packet = new List<byte>(header);
        var server = serverAddress.GetAddressBytes();
        AddOption(packet, 53, new[] { replyType });
        AddOption(packet, 54, server);
        if (replyType != Nak)
        {
            AddOption(packet, 51, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(LeaseSeconds)));
            AddOption(packet, 1, IPAddress.Parse(_config.DhcpSubnetMask).GetAddressBytes());
            AddOption(packet, 3, server);
            AddOption(packet, 6, server);
            // 先頭の1は「IPv4アドレスの並び」の符号化(RFC 3361)。
            AddOption(packet, 120, new byte[] { 1 }.Concat(IPAddress.Parse(_config.EffectiveSipServerAddress).GetAddressBytes()).ToArray());

            // 経路は「宛先/プレフィックス長 ゲートウェイ」の形。宛先は意味のあるオクテットだけを載せる(RFC 3442)。
            var routes = new List<byte>();
            foreach (var entry in _config.DhcpClasslessStaticRoutes)
            {
                var parts = entry.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                var prefixLength = int.Parse(parts[1]);
                routes.Add((byte)prefixLength);
                routes.AddRange(IPAddress.Parse(parts[0]).GetAddressBytes()[..((prefixLength + 7) / 8)]);
                routes.AddRange(IPAddress.Parse(parts[2]).GetAddressBytes());
            }
            AddOption(packet, 121, routes.ToArray());

            // Option 125はNTTの企業番号210。契約番号、追加番号を順に202で、SIPドメインを204、HGW管理URLを210で渡す。
            var subOptions = new List<byte>();
            foreach (var number in _config.DhcpAdditionalNumbers.Prepend(_config.DhcpContractedNumber))
                AddOption(subOptions, 202, Encoding.ASCII.GetBytes(number));
            AddOption(subOptions, 204, Encoding.ASCII.GetBytes(_config.DhcpSipDomain));
            AddOption(subOptions, 210, Encoding.ASCII.GetBytes(_config.DhcpHgwManagementUrl));
            AddOption(packet, 125, new byte[] { 0, 0, 0, 210, (byte)subOptions.Count }.Concat(subOptions).ToArray());
        }
        packet.Add(255);
        // BOOTP relays and older clients expect at least 300 bytes.
        while (packet.Count < 300) packet.Add(0);
        return packet.ToArray();
    }

    /// <summary>Appends code, length and value; an empty value is left out.</summary>
    private static void AddOption(List<byte> target, byte code, byte[] value)
    {
        if (value.Length == 0) return;
        target.Add(code);
        target.Add((byte)value.Length);
        target.AddRange(value);
    }

    public void Dispose() => Stop();
}
