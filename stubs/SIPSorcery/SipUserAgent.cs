// Stand-in for SIPSorcery (SIPSorcery.SIP.App user agents): written from its callers in this
// repository, not from SIPSorcery's own code. One call at a time per agent, as client (Call) or
// server (AcceptCall/Answer), with the dialog's BYE, CANCEL and hold re-INVITEs.
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public enum SdpType { offer, answer }
public delegate void SIPCallResponseDelegate(SIPUserAgent uac, SIPResponse sipResponse);

/// <summary>The INVITE server transaction; LocalTag is the To tag of every response to it.</summary>
public class UASInviteTransaction
{
    public string LocalTag { get; } = SIPUserAgent.NewId();
}

/// <summary>An accepted incoming INVITE, before and after its final response.</summary>
public class SIPServerUserAgent
{
    internal readonly SIPUserAgent Agent;
    internal bool Final;

    internal SIPServerUserAgent(SIPUserAgent agent, SIPRequest invite)
    {
        Agent = agent;
        CallRequest = invite;
    }

    public bool IsCancelled { get; internal set; }
    public SIPRequest CallRequest { get; }
    public UASInviteTransaction ClientTransaction { get; } = new();

    public void Reject(SIPResponseStatusCodesEnum status, string? reason) => Agent.SendFinal(this, status, reason);
}

public class SIPCallDescriptor
{
    internal readonly string Uri;
    public SIPCallDescriptor(string uri, string? content) => Uri = uri;
    public string? To { get; set; }
    public string? From { get; set; }
    public List<string> CustomHeaders { get; set; } = new();
}

/// <summary>
/// A SIP user agent on a shared transport. The transport hands it the responses to its own
/// requests and the requests of its dialog (Call-ID and its local tag) or of the INVITE it accepted.
/// </summary>
public class SIPUserAgent
{
    private const int T1 = 500, T2 = 4000, TimerB = 64 * T1;
    private readonly SIPTransport _transport;
    private VoIPMediaSession? _media;
    private SIPRequest? _invite;
    private string? _inviteKey;
    private byte[]? _ack;
    private volatile bool _remoteHeld;
    // Dialog: our identity (From of our requests), theirs (To), where to send, our CSeq.
    private string? _callId, _localTag;
    private SIPFromHeader? _local;
    private SIPToHeader? _remote;
    private SIPURI? _target;
    private IPEndPoint? _targetEP;
    private int _cseq;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy) => _transport = transport;

    private event Action<SIPUserAgent, SIPRequest>? IncomingCall;
    /// <summary>Raised for each new INVITE on the transport (not retransmissions or in-dialog requests).</summary>
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall
    {
        add { IncomingCall += value; lock (_transport.CallListeners) if (!_transport.CallListeners.Contains(this)) _transport.CallListeners.Add(this); }
        remove { IncomingCall -= value; if (IncomingCall is null) lock (_transport.CallListeners) _transport.CallListeners.Remove(this); }
    }
    public event SIPCallResponseDelegate? ClientCallRinging;
    public event SIPCallResponseDelegate? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;
    public event Action<SIPServerUserAgent, SIPRequest?>? ServerCallCancelled;

    public bool IsCallActive { get; private set; }
    public bool IsCalling { get; private set; }
    public bool IsRinging { get; private set; }

    internal static string NewId() => Guid.NewGuid().ToString("N")[..12];

    internal void RaiseIncomingCall(SIPRequest invite) => IncomingCall?.Invoke(this, invite);

    /// <summary>Takes the INVITE's server transaction and dialog: its CANCEL, ACK and in-dialog requests come to this agent.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest invite)
    {
        var uas = new SIPServerUserAgent(this, invite);
        _callId = invite.Header.CallId;
        _localTag = uas.ClientTransaction.LocalTag;
        _transport.ServerInvites[invite.Header.Branch] = uas;
        _transport.Dialogs[_callId + " " + _localTag] = this;
        return uas;
    }

    private SIPResponse Response(SIPServerUserAgent uas, SIPResponseStatusCodesEnum status, string? reason)
    {
        var response = SIPResponse.GetResponse(uas.CallRequest, status, reason);
        response.Header.To!.ToTag = uas.ClientTransaction.LocalTag;
        return response;
    }

    internal void SendFinal(SIPServerUserAgent uas, SIPResponseStatusCodesEnum status, string? reason)
    {
        Finish(uas);
        _transport.SendResponseAsync(Response(uas, status, reason));
        _transport.Dialogs.TryRemove(uas.CallRequest.Header.CallId + " " + uas.ClientTransaction.LocalTag, out _);
    }

    /// <summary>After the final response a CANCEL no longer finds the INVITE.</summary>
    private void Finish(SIPServerUserAgent uas)
    {
        uas.Final = true;
        _transport.ServerInvites.TryRemove(uas.CallRequest.Header.Branch, out _);
    }

    /// <summary>CANCEL of an accepted INVITE: 200 to the CANCEL, 487 to the INVITE if it has no final response yet.</summary>
    internal void OnCancel(SIPServerUserAgent uas, SIPRequest cancel)
    {
        _transport.SendResponseAsync(SIPResponse.GetResponse(cancel, SIPResponseStatusCodesEnum.Ok, null));
        if (uas.Final) return;
        uas.IsCancelled = true;
        SendFinal(uas, SIPResponseStatusCodesEnum.RequestTerminated, null);
        ServerCallCancelled?.Invoke(uas, cancel);
    }

    /// <summary>Answers with 200 and the media session's SDP answer to the INVITE's offer, then starts the media.</summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession media, string[]? customHeaders, object? extra)
    {
        if (uas.IsCancelled || uas.Final) return false;
        _media = media;
        var invite = uas.CallRequest;
        media.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(invite.Body!));
        var ok = Response(uas, SIPResponseStatusCodesEnum.Ok, null);
        ok.Body = media.CreateAnswer(null).ToString();
        ok.Header.ContentType = "application/sdp";
        if (customHeaders is not null) ok.Header.UnknownHeaders.AddRange(customHeaders);
        _local = SIPNameAddrHeader.Parse<SIPFromHeader>(ok.Header.To!.ToString());
        _remote = SIPNameAddrHeader.Parse<SIPToHeader>(invite.Header.From!.ToString());
        _target = invite.Header.Contact.FirstOrDefault()?.ContactURI ?? invite.Header.From.FromURI;
        _targetEP = invite.Header.Contact.Count > 0 ? _target!.ToEndPoint() : invite.RemoteEndPoint;
        ok.Header.Contact.Add(Contact(_targetEP!));
        Finish(uas);
        IsCallActive = true;
        await _transport.SendResponseAsync(ok);
        await media.Start();
        return true;
    }

    /// <summary>Sends the INVITE with the media session's offer; true once answered (2xx ACKed, media started).</summary>
    public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession media, int ringTimeout = 0)
    {
        _media = media;
        _target = SIPURI.Parse(descriptor.Uri);
        _targetEP = _target.ToEndPoint();
        _callId = NewId() + "@" + _transport.LocalEndPointFor(_targetEP).Address;
        _local = SIPNameAddrHeader.Parse<SIPFromHeader>(descriptor.From ?? "<sip:anonymous@anonymous.invalid>");
        _local.FromTag = _localTag = NewId();
        _remote = SIPNameAddrHeader.Parse<SIPToHeader>(descriptor.To ?? $"<{_target}>");
        _cseq = 1;
        var invite = Request(SIPMethodsEnum.INVITE);
        invite.Header.UnknownHeaders.AddRange(descriptor.CustomHeaders);
        invite.Body = media.CreateOffer().ToString();
        invite.Header.ContentType = "application/sdp";
        _invite = invite;
        _inviteKey = invite.Header.Branch + " INVITE";
        _ack = null;
        IsCalling = true;
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Send(invite, response => OnInviteResponse(response, result));
        if (ringTimeout > 0)
        {
            _ = Task.Delay(TimeSpan.FromSeconds(ringTimeout)).ContinueWith(_ =>
            {
                if (!result.Task.IsCompleted && IsCalling)
                {
                    Cancel();
                    result.TrySetResult(false);
                }
            });
        }
        return await result.Task;
    }

    private void OnInviteResponse(SIPResponse? response, TaskCompletionSource<bool> result)
    {
        if (response is null)
        {
            // Timer B: no response at all.
            if (!IsCalling) return;
            IsCalling = IsRinging = false;
            _transport.ClientTransactions.TryRemove(_inviteKey!, out _);
            ClientCallFailed?.Invoke(this, "Timeout, no response", null);
            result.TrySetResult(false);
            return;
        }
        if (response.StatusCode < 200)
        {
            if (response.StatusCode > 100 && IsCalling)
            {
                IsRinging = true;
                ClientCallRinging?.Invoke(this, response);
            }
            return;
        }
        if (response.StatusCode >= 300)
        {
            // The ACK of a non-2xx final is part of the INVITE transaction: same branch and Request-URI.
            var ack = Request(SIPMethodsEnum.ACK, _invite!.Header.Vias[0], response.Header.To, _invite.URI, _invite.RemoteEndPoint);
            ack.Header.CSeq = _invite.Header.CSeq;
            _transport.SendRequest(ack);
            if (!IsCalling) return;
            IsCalling = IsRinging = false;
            EndDialog();
            ClientCallFailed?.Invoke(this, $"{response.StatusCode} {response.ReasonPhrase}", response);
            result.TrySetResult(false);
            return;
        }
        if (_ack is not null)
        {
            // A retransmitted 2xx: its ACK was lost.
            _transport.SendRaw(_ack, _targetEP!);
            return;
        }
        _remote = response.Header.To;
        if (response.Header.Contact.Count > 0)
        {
            _target = response.Header.Contact[0].ContactURI!;
            _targetEP = _target.ToEndPoint();
        }
        var ok = Request(SIPMethodsEnum.ACK);
        ok.Header.CSeq = _invite!.Header.CSeq;
        _ack = _transport.SendRequest(ok);
        _transport.Dialogs[_callId + " " + _localTag] = this;
        IsCalling = IsRinging = false;
        IsCallActive = true;
        if (result.Task.IsCompleted)
        {
            // Answered after the ring timeout gave up: end it.
            Hangup();
            return;
        }
        if (!string.IsNullOrEmpty(response.Body)) _media!.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(response.Body));
        _media!.Start().Wait();
        ClientCallAnswered?.Invoke(this, response);
        result.TrySetResult(true);
    }

    /// <summary>Sends CANCEL for the INVITE while it has no final response.</summary>
    public void Cancel()
    {
        if (!IsCalling || _invite is null) return;
        var cancel = Request(SIPMethodsEnum.CANCEL, _invite.Header.Vias[0], _invite.Header.To, _invite.URI, _invite.RemoteEndPoint);
        cancel.Header.CSeq = _invite.Header.CSeq;
        Send(cancel, null);
    }

    /// <summary>Sends BYE in the dialog and, as the call ends, raises OnCallHungup.</summary>
    public void Hangup()
    {
        if (!IsCallActive) return;
        IsCallActive = false;
        _cseq++;
        Send(Request(SIPMethodsEnum.BYE), null);
        EndDialog();
        OnCallHungup?.Invoke(new SIPDialogue { CallId = _callId });
    }

    public void PutOnHold() => ReInvite("sendonly");

    public void TakeOffHold() => ReInvite("sendrecv");

    private void ReInvite(string direction)
    {
        if (!IsCallActive || _media is null) return;
        _cseq++;
        _media.LocalDirection = direction;
        var invite = Request(SIPMethodsEnum.INVITE);
        invite.Body = _media.CreateOffer().ToString();
        invite.Header.ContentType = "application/sdp";
        SIPRequest? ack = null;
        Send(invite, response =>
        {
            if (response is null || response.StatusCode < 200) return;
            if (ack is null)
            {
                ack = response.StatusCode < 300
                    ? Request(SIPMethodsEnum.ACK)
                    : Request(SIPMethodsEnum.ACK, invite.Header.Vias[0], response.Header.To, invite.URI, invite.RemoteEndPoint);
                ack.Header.CSeq = invite.Header.CSeq;
                if (response.StatusCode < 300 && !string.IsNullOrEmpty(response.Body))
                    _media.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(response.Body));
            }
            _transport.SendRequest(ack);
        });
    }

    /// <summary>An in-dialog request the transport routed to this agent.</summary>
    internal void OnRequest(SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.ACK) return;
        var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        switch (request.Method)
        {
            case SIPMethodsEnum.BYE:
                _transport.SendResponseAsync(ok);
                if (!IsCallActive) return;
                IsCallActive = false;
                EndDialog();
                OnCallHungup?.Invoke(new SIPDialogue { CallId = _callId });
                return;
            case SIPMethodsEnum.INVITE when _media is not null && !string.IsNullOrEmpty(request.Body):
                // A re-INVITE: answer its offer; sendonly or inactive puts this side on hold.
                var offer = SDP.ParseSDPDescription(request.Body);
                _media.SetRemoteDescription(SdpType.offer, offer);
                ok.Body = _media.CreateAnswer(null).ToString();
                ok.Header.ContentType = "application/sdp";
                ok.Header.Contact.Add(Contact(_targetEP!));
                _transport.SendResponseAsync(ok);
                var held = offer.Media.FirstOrDefault()?.Direction is "sendonly" or "inactive";
                if (held == _remoteHeld) return;
                _remoteHeld = held;
                (held ? RemotePutOnHold : RemoteTookOffHold)?.Invoke();
                return;
            default:
                _transport.SendResponseAsync(ok);
                return;
        }
    }

    /// <summary>Leaves the transport's routing tables and closes the media.</summary>
    private void EndDialog()
    {
        _transport.Dialogs.TryRemove(_callId + " " + _localTag, out _);
        if (_inviteKey is not null) _transport.ClientTransactions.TryRemove(_inviteKey, out _);
        if (!IsCallActive) _media?.Close("call ended");
    }

    private SIPContactHeader Contact(IPEndPoint towards) =>
        SIPNameAddrHeader.Parse<SIPContactHeader>($"<sip:{_transport.LocalEndPointFor(towards)}>");

    /// <summary>A request in the dialog: new branch unless given, our From, their To, to the remote target.</summary>
    private SIPRequest Request(SIPMethodsEnum method, string? via = null, SIPToHeader? to = null, SIPURI? uri = null, IPEndPoint? destination = null)
    {
        destination ??= _targetEP!;
        var request = new SIPRequest { Method = method, URI = uri ?? _target, RemoteEndPoint = destination };
        var h = request.Header;
        h.Vias.Add(via ?? $"SIP/2.0/UDP {_transport.LocalEndPointFor(destination)};branch=z9hG4bK{NewId()};rport");
        h.From = _local;
        h.To = to ?? _remote;
        h.CallId = _callId;
        h.CSeq = _cseq;
        h.CSeqMethod = method;
        if (method == SIPMethodsEnum.INVITE) h.Contact.Add(Contact(destination));
        return request;
    }

    /// <summary>
    /// Sends a request as a client transaction: its responses go to onResponse, and it is sent again
    /// (T1 doubling, at most T2 apart) until the first response; after Timer B onResponse gets null.
    /// </summary>
    private void Send(SIPRequest request, Action<SIPResponse?>? onResponse)
    {
        var key = request.Header.Branch + " " + request.Method;
        var answered = false;
        _transport.ClientTransactions[key] = response =>
        {
            answered = true;
            if (response.StatusCode >= 200 && key != _inviteKey) _transport.ClientTransactions.TryRemove(key, out _);
            onResponse?.Invoke(response);
        };
        var data = _transport.SendRequest(request);
        _ = Task.Run(async () =>
        {
            for (int wait = T1, elapsed = 0; elapsed < TimerB; elapsed += wait, wait = Math.Min(wait * 2, T2))
            {
                await Task.Delay(wait);
                if (answered) return;
                _transport.SendRaw(data, request.RemoteEndPoint!);
            }
            if (answered) return;
            _transport.ClientTransactions.TryRemove(key, out _);
            onResponse?.Invoke(null);
        });
    }
}
