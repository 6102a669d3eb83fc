using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using HikariDenwa.Core.Network;

namespace HikariDenwaSimulator;

/// <summary>
/// The DHCPv6 server that delegates the prefix (IA_PD) and hands out the DNS and SIP servers and
/// the vendor data to the BRU, and reports the link-local source of its requests.
/// </summary>
public sealed class Dhcpv6ProvisioningSimulator
{
    private const int ServerPort = 547;
    private static readonly IPAddress AllDhcpRelayAgentsAndServers = IPAddress.Parse("ff02::1:2");

    // Message types (RFC 8415).
    private const byte Solicit = 1, Advertise = 2, Request = 3, Renew = 5, Rebind = 6, Reply = 7,
        Release = 8, Decline = 9, InformationRequest = 11;

    // Option codes (RFC 8415, RFC 3319, RFC 3646, RFC 3633).
    private const ushort OptClientId = 1, OptServerId = 2, OptStatusCode = 13, OptRapidCommit = 14,
        OptVendorOpts = 17, OptSipDomains = 21, OptSipAddresses = 22, OptDnsServers = 23,
        OptDomainSearch = 24, OptIaPd = 25, OptIaPrefix = 26;

    // Vendor options for NTT (enterprise 210), with the sub-option numbers of DHCPv4 option 125.
    private const uint NttEnterpriseNumber = 210;
    private const ushort SubOptTelephoneNumber = 202, SubOptSipDomain = 204, SubOptVersionServer = 210;

    // IA_PD renewal times and IAPREFIX lifetimes, in seconds.
    private const uint T1 = 43200, T2 = 69120, PreferredLifetime = 86400, ValidLifetime = 86400;

    private readonly SimulatorConfig _config;
    private readonly byte[] _serverDuid;
    private readonly HashSet<IPAddress> _observedLinkLocals = new();
    private Socket? _socket;
    private CancellationTokenSource? _cts;
    private IPAddress? _localAddress;

    public event Action<string>? OnLog;

    /// <summary>A client's link-local address, without scope id; raised once per address until Stop.</summary>
    public event Action<IPAddress>? OnClientLinkLocalObserved;

    public Dhcpv6ProvisioningSimulator(SimulatorConfig config)
    {
        _config = config;
        // DUID-LL (type 3, hardware type 1) with a random, locally administered MAC, made once so
        // the server identifier stays the same for the life of this object.
        var mac = new byte[6];
        Random.Shared.NextBytes(mac);
        mac[0] = (byte)((mac[0] & 0xfc) | 0x02);
        _serverDuid = new byte[] { 0x00, 0x03, 0x00, 0x01 }.Concat(mac).ToArray();
    }

    public void Start()
    {
        // Calling Start again while the socket is up does nothing.
        if (_socket is not null) return;
        if (!_config.Dhcpv6Enabled)
        {
            OnLog?.Invoke("[DHCPv6] DHCPv6は無効に設定されています。待受を開始しません。");
            return;
        }

        var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _localAddress = IPAddress.Parse(_config.RaLocalAddress);
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, ServerPort));
        }
        catch (Exception ex)
        {
            socket.Dispose();
            OnLog?.Invoke($"[DHCPv6] 待受開始に失敗しました: {ex.GetType().Name}: {ex.Message}");
            throw;
        }
        JoinServerMulticastGroup(socket);

        _socket = socket;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = ReceiveLoopAsync(socket, cts.Token);
        OnLog?.Invoke($"[DHCPv6] ポート{ServerPort}で待受を開始しました。");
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
        lock (_observedLinkLocals) _observedLinkLocals.Clear();
    }

    // BRUのSolicitは ff02::1:2 宛なので、RaLocalAddressを持つアダプタ(無ければNetworkInterfaceName)で参加する。
    // 参加できなくてもユニキャストの要求には答える。
    private void JoinServerMulticastGroup(Socket socket)
    {
        try
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            var nic = nics.FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(_localAddress)))
                ?? (string.IsNullOrWhiteSpace(_config.NetworkInterfaceName) ? null : nics.FirstOrDefault(n =>
                    n.Name.Contains(_config.NetworkInterfaceName, StringComparison.OrdinalIgnoreCase) ||
                    n.Description.Contains(_config.NetworkInterfaceName, StringComparison.OrdinalIgnoreCase)));
            if (nic is null)
            {
                OnLog?.Invoke($"[DHCPv6] {_localAddress}を持つアダプタが見つからないため、{AllDhcpRelayAgentsAndServers}に参加しません(ユニキャストのみ応答)。");
                return;
            }
            var index = nic.GetIPProperties().GetIPv6Properties().Index;
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership,
                new IPv6MulticastOption(AllDhcpRelayAgentsAndServers, index));
            OnLog?.Invoke($"[DHCPv6] {nic.Name}で{AllDhcpRelayAgentsAndServers}に参加しました。");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[DHCPv6] {AllDhcpRelayAgentsAndServers}に参加できませんでした(ユニキャストのみ応答): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken token)
    {
        var buffer = new byte[2048];
        while (!token.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.IPv6Any, 0), token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            try { HandleMessage(socket, buffer[..received.ReceivedBytes], (IPEndPoint)received.RemoteEndPoint); }
            catch (Exception ex) { OnLog?.Invoke($"[DHCPv6] 要求の処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    private void HandleMessage(Socket socket, byte[] data, IPEndPoint sender)
    {
        // 4 bytes are the type and the transaction id; a message whose options overrun is dropped.
        if (data.Length < 4) return;
        var options = ParseOptions(data);
        if (options is null) return;
        var type = data[0];
        if (type is not (Solicit or Request or Renew or Rebind or Release or Decline or InformationRequest)) return;

        if (sender.Address.IsIPv6LinkLocal)
        {
            // The scope id names this PC's interface, so it is dropped from the reported address.
            var linkLocal = new IPAddress(sender.Address.GetAddressBytes());
            bool isNew;
            lock (_observedLinkLocals) isNew = _observedLinkLocals.Add(linkLocal);
            if (isNew) OnClientLinkLocalObserved?.Invoke(linkLocal);
        }

        var rapidCommit = type == Solicit && options.Any(o => o.Code == OptRapidCommit);
        var replyType = type == Solicit && !rapidCommit ? Advertise : Reply;
        var reply = new List<byte> { replyType, data[1], data[2], data[3] };
        AddOption(reply, OptServerId, _serverDuid);
        var clientId = options.FirstOrDefault(o => o.Code == OptClientId);
        if (clientId.Data is not null) AddOption(reply, OptClientId, clientId.Data);

        string given;
        if (type is Release or Decline)
        {
            AddOption(reply, OptStatusCode, new byte[] { 0, 0 }.Concat(Encoding.ASCII.GetBytes("Success")).ToArray());
            given = "Success";
        }
        else
        {
            if (rapidCommit) AddOption(reply, OptRapidCommit, Array.Empty<byte>());
            given = $"DNS・SIPサーバー{_localAddress}";
            // IA_PD answers only the client's IA_PD, and never an INFORMATION-REQUEST.
            var iaPd = options.FirstOrDefault(o => o.Code == OptIaPd);
            if (type != InformationRequest && iaPd.Data is { Length: >= 4 })
            {
                // The same network prefix that the delegated route is set up for.
                var network = NicConfigurator.ComputeNetworkPrefix(_config.Dhcpv6DelegatedPrefix, _config.Dhcpv6DelegatedPrefixLength);
                var iaPrefix = new List<byte>();
                AddUInt32(iaPrefix, PreferredLifetime);
                AddUInt32(iaPrefix, ValidLifetime);
                iaPrefix.Add((byte)_config.Dhcpv6DelegatedPrefixLength);
                iaPrefix.AddRange(IPAddress.Parse(network.Split('/')[0]).GetAddressBytes());
                var ia = new List<byte>(iaPd.Data[..4]);
                AddUInt32(ia, T1);
                AddUInt32(ia, T2);
                AddOption(ia, OptIaPrefix, iaPrefix.ToArray());
                AddOption(reply, OptIaPd, ia.ToArray());
                given = $"委譲プレフィックス{network}・" + given;
            }
            AddOption(reply, OptDnsServers, _localAddress!.GetAddressBytes());
            AddOption(reply, OptSipDomains, EncodeNames(new[] { _config.DhcpSipDomain }));
            AddOption(reply, OptSipAddresses, _localAddress.GetAddressBytes());
            if (_config.Dhcpv6DomainSearchSuffixes.Length > 0)
                AddOption(reply, OptDomainSearch, EncodeNames(_config.Dhcpv6DomainSearchSuffixes));
            AddOption(reply, OptVendorOpts, VendorOptions());
        }

        socket.SendTo(reply.ToArray(), sender);
        OnLog?.Invoke($"[DHCPv6] {sender.Address}から{TypeName(type)}を受信し、{TypeName(replyType)}で{given}を返しました。");
    }

    private static List<(ushort Code, byte[] Data)>? ParseOptions(byte[] data)
    {
        var options = new List<(ushort Code, byte[] Data)>();
        var offset = 4;
        while (offset < data.Length)
        {
            if (offset + 4 > data.Length) return null;
            var code = (ushort)((data[offset] << 8) | data[offset + 1]);
            var length = (data[offset + 2] << 8) | data[offset + 3];
            offset += 4;
            if (offset + length > data.Length) return null;
            options.Add((code, data[offset..(offset + length)]));
            offset += length;
        }
        return options;
    }

    // DHCPv4のオプション125と同じ中身: 契約番号、追加番号を順に202、SIPドメインを204、
    // DhcpHgwManagementUrlを210。空の値は入れない。
    private byte[] VendorOptions()
    {
        var data = new List<byte>();
        AddUInt32(data, NttEnterpriseNumber);
        var values = new[] { _config.DhcpContractedNumber }.Concat(_config.DhcpAdditionalNumbers)
            .Select(n => (SubOptTelephoneNumber, n))
            .Append((SubOptSipDomain, _config.DhcpSipDomain))
            .Append((SubOptVersionServer, _config.DhcpHgwManagementUrl));
        foreach (var (code, value) in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            AddOption(data, code, Encoding.ASCII.GetBytes(value));
        }
        return data.ToArray();
    }

    // RFC 1035のラベル形式(長さ付きラベルの並び、0で終わる)。圧縮はしない。
    private static byte[] EncodeNames(IEnumerable<string> names)
    {
        var data = new List<byte>();
        foreach (var name in names)
        {
            foreach (var label in name.Trim('.').Split('.'))
            {
                data.Add((byte)label.Length);
                data.AddRange(Encoding.ASCII.GetBytes(label));
            }
            data.Add(0);
        }
        return data.ToArray();
    }

    private static void AddOption(List<byte> message, ushort code, byte[] data)
    {
        message.Add((byte)(code >> 8)); message.Add((byte)code);
        message.Add((byte)(data.Length >> 8)); message.Add((byte)data.Length);
        message.AddRange(data);
    }

    private static void AddUInt32(List<byte> message, uint value)
    {
        message.Add((byte)(value >> 24)); message.Add((byte)(value >> 16));
        message.Add((byte)(value >> 8)); message.Add((byte)value);
    }

    private static string TypeName(byte type) => type switch
    {
        Solicit => "SOLICIT",
        Advertise => "ADVERTISE",
        Request => "REQUEST",
        Renew => "RENEW",
        Rebind => "REBIND",
        Reply => "REPLY",
        Release => "RELEASE",
        Decline => "DECLINE",
        _ => "INFORMATION-REQUEST",
    };
}
