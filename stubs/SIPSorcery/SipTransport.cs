// Stand-in for SIPSorcery (SIPSorcery.SIP transport): written from its callers in this repository,
// not from SIPSorcery's own code. SIP over UDP, server transaction answers kept for retransmissions,
// and routing of each message to the user agent whose transaction or dialog it belongs to.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP.App;

namespace SIPSorcery.SIP;

/// <summary>A UDP socket for SIP; the constructor throws when the address and port can't be bound.</summary>
public class SIPUDPChannel
{
    internal readonly UdpClient Socket;
    internal readonly IPEndPoint LocalEndPoint;

    public SIPUDPChannel(IPAddress address, int port)
    {
        Socket = new UdpClient(new IPEndPoint(address, port));
        LocalEndPoint = (IPEndPoint)Socket.Client.LocalEndPoint!;
    }

    public void Close() => Socket.Dispose();
}

/// <summary>
/// Sends and receives SIP on its channels. Requests are raised through SIPTransportRequestReceived
/// and handed to the user agents: new INVITEs to the agents listening for calls, CANCEL to the agent
/// that accepted the INVITE (same branch), in-dialog requests by Call-ID and To tag (the receiver's
/// local tag). Responses go to the client transaction that sent the request (branch and CSeq method).
/// </summary>
public class SIPTransport
{
    private const int TransactionLifetimeMilliseconds = 32000;
    private readonly List<SIPUDPChannel> _channels = new();
    /// <summary>Received requests by "branch method": the bytes and address of the last response, null until answered.</summary>
    private readonly ConcurrentDictionary<string, (byte[] Data, IPEndPoint To)?> _serverTransactions = new();
    internal readonly ConcurrentDictionary<string, Action<SIPResponse>> ClientTransactions = new();
    /// <summary>Accepted INVITEs without a final response, by branch, so a CANCEL reaches the agent that accepted it.</summary>
    internal readonly ConcurrentDictionary<string, SIPServerUserAgent> ServerInvites = new();
    /// <summary>Dialogs by "Call-ID local-tag".</summary>
    internal readonly ConcurrentDictionary<string, SIPUserAgent> Dialogs = new();
    internal readonly List<SIPUserAgent> CallListeners = new();

    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
    /// <summary>Raised before a request is written; handlers may change its body and headers.</summary>
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    /// <summary>Raised before a response is written; handlers may change its body and headers.</summary>
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        lock (_channels) _channels.Add(channel);
        // A thread of its own, so handlers that wait never hold up SIP on other transports.
        new Thread(() => Receive(channel)) { IsBackground = true, Name = "SIP " + channel.LocalEndPoint }.Start();
    }

    public void RemoveSIPChannel(SIPUDPChannel channel)
    {
        lock (_channels) _channels.Remove(channel);
    }

    public void Shutdown()
    {
        lock (_channels)
        {
            foreach (var channel in _channels) channel.Close();
            _channels.Clear();
        }
    }

    private SIPUDPChannel Channel
    {
        get { lock (_channels) return _channels.FirstOrDefault() ?? throw new InvalidOperationException("SIP channel is not open."); }
    }

    /// <summary>The local address and port to put in Via and Contact toward a destination.</summary>
    internal IPEndPoint LocalEndPointFor(IPEndPoint destination)
    {
        var local = Channel.LocalEndPoint;
        if (!local.Address.Equals(IPAddress.Any)) return local;
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(destination);
        return new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, local.Port);
    }

    /// <summary>Sends a response by the request's Via (RFC 3261 18.2.2, with rport), and keeps it for retransmitted requests.</summary>
    public Task SendResponseAsync(SIPResponse response)
    {
        var via = response.Header.Vias[0];
        var sentBy = new SIPURI { Host = via.Split(' ', 2)[1].Split(';')[0].Trim() };
        var source = response.RemoteEndPoint;
        var to = source is null ? sentBy.ToEndPoint()
            : new IPEndPoint(source.Address, via.Split(';').Any(p => p.Trim().StartsWith("rport", StringComparison.OrdinalIgnoreCase)) ? source.Port : sentBy.HostAndPort().port);
        var channel = Channel;
        SIPResponseOutTraceEvent?.Invoke(new SIPEndPoint(channel.LocalEndPoint), new SIPEndPoint(to), response);
        var data = response.ToBytes();
        var key = response.Header.Branch + " " + response.Header.CSeqMethod;
        if (_serverTransactions.ContainsKey(key)) _serverTransactions[key] = (data, to);
        SendRaw(data, to);
        return Task.CompletedTask;
    }

    /// <summary>Writes a request to its RemoteEndPoint and returns the bytes sent, for retransmission.</summary>
    internal byte[] SendRequest(SIPRequest request)
    {
        var channel = Channel;
        SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(channel.LocalEndPoint), new SIPEndPoint(request.RemoteEndPoint!), request);
        var data = request.ToBytes();
        SendRaw(data, request.RemoteEndPoint!);
        return data;
    }

    internal void SendRaw(byte[] data, IPEndPoint to)
    {
        try { Channel.Socket.Send(data, data.Length, to); }
        catch (SocketException) { }
    }

    private void Receive(SIPUDPChannel channel)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = channel.Socket.Receive(ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception) { return; }
            lock (_channels) if (!_channels.Contains(channel)) return;
            try
            {
                var message = SIPMessage.Parse(data);
                if (message is null) continue;
                message.RemoteEndPoint = from;
                if (message is SIPResponse response) OnResponse(response);
                else OnRequest(channel, (SIPRequest)message);
            }
            catch (Exception)
            {
                // A malformed message or a failing handler does not stop the channel.
            }
        }
    }

    private void OnResponse(SIPResponse response)
    {
        if (ClientTransactions.TryGetValue(response.Header.Branch + " " + response.Header.CSeqMethod, out var handler))
            handler(response);
    }

    private void OnRequest(SIPUDPChannel channel, SIPRequest request)
    {
        var h = request.Header;
        if (request.Method != SIPMethodsEnum.ACK)
        {
            // A retransmission gets the answer already sent (RFC 3261 17.2) and nothing else.
            var key = h.Branch + " " + request.Method;
            if (_serverTransactions.TryGetValue(key, out var sent))
            {
                if (sent is { } s) SendRaw(s.Data, s.To);
                return;
            }
            _serverTransactions[key] = null;
            _ = Task.Delay(TransactionLifetimeMilliseconds).ContinueWith(_ => _serverTransactions.TryRemove(key, out var _));
        }

        SIPTransportRequestReceived?.Invoke(new SIPEndPoint(channel.LocalEndPoint), new SIPEndPoint(request.RemoteEndPoint!), request);

        SIPUserAgent? agent = null;
        if (!string.IsNullOrEmpty(h.To?.ToTag)) Dialogs.TryGetValue(h.CallId + " " + h.To.ToTag, out agent);
        else if (request.Method == SIPMethodsEnum.CANCEL && ServerInvites.TryGetValue(h.Branch, out var uas))
        {
            uas.Agent.OnCancel(uas, request);
            return;
        }
        else if (request.Method == SIPMethodsEnum.INVITE)
        {
            SIPUserAgent[] listeners;
            lock (CallListeners) listeners = CallListeners.ToArray();
            foreach (var listener in listeners) listener.RaiseIncomingCall(request);
            return;
        }

        if (agent is not null) agent.OnRequest(request);
        else if (request.Method is SIPMethodsEnum.BYE or SIPMethodsEnum.CANCEL or SIPMethodsEnum.INVITE)
            SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
    }
}
