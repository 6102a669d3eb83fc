/*
 * Acts as the network side of the line toward a PBX. The trace hooks on the shared SIPTransport
 * rewrite every outgoing SIP message. Each incoming INVITE enters OnIncomingCall, which routes it
 * by dialed number: a simulated number is looped back to the PBX as a second call and bridged, a
 * fax receive number is answered by a T.30 receiver, and another simulator number rings for manual
 * answer. Anything else gets 486. Test calls toward the PBX (voice, fax, concurrent capacity) run
 * from the public methods. All paths share a ChannelPool, the inbound call list under _inboundLock
 * and the loopback list under _loopbackLock. Each acquired channel is released exactly once by
 * EndInboundCall, EndLoopbackSession, ReleaseFaxTestChannel or the capacity test's finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HikariDenwa.Core;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaSimulator;

/// <summary>
/// 網側の SIP UA。
/// 模擬番号(DhcpContractedNumber＋追加分)宛の INVITE は、PBXへ折り返し着信として
/// 送り返し、両方の呼が成立したら双方向の音声を中継する。
/// 外線メディア回線の番号宛は手動応答の着信(FAX受信番号はFAX機として自動応答)として扱い、
/// それ以外は 486(話中)を返す。網→PBXの試験発信・同時着信試験も行う。
/// </summary>
public sealed class SipCallSimulator
{
    /// FAX受信TIFFの保存先フォルダー(実行ファイルと同じ場所の配下)。
    public const string FaxReceiveFolderName = "受信FAX";

    // 通話中のRTP無活動による切断までの時間。
    private const int TalkRtpInactivityTimeoutMilliseconds = 600000;

    /// <summary>
    /// From header used for loopback calls whose caller asked to withhold the number; the .invalid
    /// domain is a reserved name that never resolves.
    /// </summary>
    internal const string AnonymousFromUri = "\"Anonymous\" <sip:anonymous@anonymous.invalid>";
    private const int MinimumDigitsForLocalDial = 6;

    /// <summary>
    /// Every user agent in this class is built on this one transport, so the trace hooks registered
    /// in the constructor see every message of every call.
    /// </summary>
    private readonly SIPTransport _sipTransport;
    /// <summary>
    /// Receives new INVITEs only. Rejections are sent through its AcceptCall, but every answered or
    /// bridged call gets its own dedicated SIPUserAgent.
    /// </summary>
    private readonly SIPUserAgent _userAgent;
    /// <summary>
    /// Because this is a single shared agent, only one fax test call can run at a time;
    /// _faxTestCallInProgress enforces that before dialing.
    /// </summary>
    private readonly SIPUserAgent _faxTestUserAgent; // 網→PBX試験発信(FAX)専用
    /// <summary>
    /// True for the whole run of RunConcurrentCallCapacityTestAsync; it feeds IsCallActive.
    /// </summary>
    private volatile bool _concurrentTestRunning;
    /// <summary>
    /// Written from SIP event handlers and read from the UI thread, hence volatile.
    /// </summary>
    private volatile bool _faxTestCallInProgress;
    /// <summary>
    /// Last value pushed through OnCallStateChanged, so the delayed recheck in
    /// NotifyCallStateChanged sends false only when true was the last thing reported.
    /// </summary>
    private bool _lastNotifiedCallState;
    /// <summary>
    /// Incremented only inside _loopbackLock to number loopback sessions.
    /// </summary>
    private int _loopbackSequence;

    /// <summary>
    /// RegisteredContact is the PBX URI used as the target for test calls and for the second leg of
    /// a loopback.
    /// </summary>
    private readonly SipRegistrarServer _registrar;
    /// <summary>
    /// Current is read once per incoming INVITE, so changing the scenario later does not affect
    /// calls already in progress.
    /// </summary>
    private readonly ScenarioState _scenarioState;
    private readonly SimulatorConfig _config;
    /// <summary>
    /// Used only by the outbound voice test call; the inbound manual answer calls
    /// CreateVoiceMediaSession directly so that it can pass a preferred port.
    /// </summary>
    private readonly Func<bool, (VoIPMediaSession session, HoldableAudioEndPoint source)> _createVoiceMedia;
    /// <summary>
    /// Builds the sending T.30 bridge from a TIFF path and an optional local identity; tests can
    /// substitute it through the internal constructor.
    /// </summary>
    private readonly Func<string, string?, T30AudioBridge> _createFaxBridge;
    /// <summary>
    /// Builds the receiving T.30 bridge for incoming faxes; when no factory is supplied the
    /// constructor creates one with faxReceive set.
    /// </summary>
    private readonly Func<string, string?, T30AudioBridge> _createFaxReceiver;

    /// <summary>
    /// Raised from SIP callbacks and Task.Run continuations as well as the caller's thread, so
    /// subscribers must marshal to their UI thread themselves.
    /// </summary>
    public event Action<string>? OnLog;
    /// 通話中か否かの変化通知(true=通話中)。
    public event Action<bool>? OnCallStateChanged;
    /// 呼び出し中の着信があるか否かの変化。
    public event Action<bool>? OnIncomingRingingStateChanged;
    /// 着信・通話の一覧が変わったときの通知。
    public event Action<IReadOnlyList<InboundCallInfo>>? OnInboundCallsChanged;
    /// FAX受信の完了通知(保存先, ページ数, 成否)。
    public event Action<string, int, bool>? OnFaxReceived;
    /// 同時着信試験の結果(受理本数。開始時は null)。
    public event Action<int?>? OnConcurrentTestResult;

    /// <summary>
    /// Ringing-only inbound calls do not count, but a call on hold does, because HasInboundTalking
    /// tests for any state other than Ringing.
    /// </summary>
    public bool IsCallActive => HasInboundTalking || _faxTestUserAgent.IsCallActive || _concurrentTestRunning || LoopbackSessionCount > 0;

    public IReadOnlyList<InboundCallInfo> InboundCalls
    {
        get
        {
            lock (_inboundLock)
            {
                // Returns a snapshot copied under the lock, so callers can enumerate it while
                // calls are being added or removed.
                return _inboundCalls.Select(c => c.ToInfo()).ToList();
            }
        }
    }

    private bool HasInboundTalking
    {
        get
        {
            lock (_inboundLock)
            {
                // Any call past Ringing counts, so OnHold calls keep IsCallActive true.
                return _inboundCalls.Any(c => c.State != InboundCallState.Ringing);
            }
        }
    }

    private int LoopbackSessionCount
    {
        get
        {
            lock (_loopbackLock)
            {
                return _loopbackSessions.Count;
            }
        }
    }

    /// <summary>
    /// Builds a media session on the default Windows audio devices. Formats are restricted to
    /// PbxVoiceMedia.VoiceCodec, so negotiation can only settle on that codec. disableSource is
    /// passed through to stop sending captured audio.
    /// </summary>
    private static VoIPMediaSession CreateMediaSession(bool disableSource, IPAddress bindAddress, int bindPort = 0)
    {
        var winEndPoint = new WindowsAudioEndPoint(new AudioEncoder(includeOpus: false), -1, -1, disableSource, false);
        // Without this restriction the endpoint would offer every codec the encoder supports.
        winEndPoint.RestrictFormats(format => format.Codec == PbxVoiceMedia.VoiceCodec);
        return new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = winEndPoint.ToMediaEndPoints(),
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
    }

    /// FAXの通話。T30AudioBridge を音声の代わりに載せる。WindowsAudioEndPoint をメディア端点として使わないのは
    /// マイク/スピーカーを開かせず、T.30信号だけで進行させるため。
    private static VoIPMediaSession CreateFaxMediaSession(T30AudioBridge bridge, IPAddress bindAddress) =>
        new(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints
            {
                AudioSource = bridge,
                AudioSink = bridge,
            },
            BindAddress = bindAddress,
        });

    /// 両呼が成立した折り返し試験の通話。LoopbackSession を参照。
    private static VoIPMediaSession CreateBridgeMediaSession(RtpAudioBridge bridge, IPAddress bindAddress, int bindPort = 0) =>
        new(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints
            {
                AudioSource = bridge,
                AudioSink = bridge,
            },
            BindAddress = bindAddress,
            BindPort = bindPort,
        });

    /// <summary>
    /// The Windows endpoint is wrapped in a HoldableAudioEndPoint that serves as both source and
    /// sink. Hold can then swap the microphone for a generated hold tone while playback continues.
    /// The wrapper is returned with the session so callers can later call PutOnHoldAsync and
    /// TakeOffHoldAsync and dispose it.
    /// </summary>
    private static (VoIPMediaSession session, HoldableAudioEndPoint source) CreateVoiceMediaSession(bool disableSource, IPAddress bindAddress, int bindPort)
    {
        // 保留中は保留音を送る。
        var winEndPoint = new WindowsAudioEndPoint(new AudioEncoder(includeOpus: false), -1, -1, disableSource, false);
        winEndPoint.RestrictFormats(format => format.Codec == PbxVoiceMedia.VoiceCodec);
        // The hold tone cycle is generated at LocalToneSampleRate, the same 8 kHz rate as the
        // other local tones.
        var source = new HoldableAudioEndPoint(winEndPoint, winEndPoint, HoldTone.BuildCycleSamples(LocalToneSampleRate, 8000));
        var session = new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = source, AudioSink = source },
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
        return (session, source);
    }

    /// <summary>
    /// Checked before channels are acquired, so a rejection at this limit holds no channel.
    /// </summary>
    private const int MaxConcurrentLoopbacks = 8; // 同時折り返し着信の上限(念のため)

    /// <summary>折り返し着信1件を成立させるのに必要となるチャンネル数
    /// (元の発信側と折り返し先への発信側の双方)。</summary>
    private const int LoopbackChannelCost = 2;

    /// <summary>
    /// Used as a set of Call-IDs whose remote SDP lacked telephone-event; the byte value is
    /// ignored. The trace hooks strip telephone-event from every outgoing message carrying one of
    /// these Call-IDs, and EndInboundCall removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _dtmfLessCallIds = new();
    /// <summary>
    /// Guarded by _loopbackLock; LoopbackSessionCount reads it for the limit check and
    /// IsCallActive.
    /// </summary>
    private readonly List<LoopbackSession> _loopbackSessions = [];
    private readonly object _loopbackLock = new();
    /// <summary>
    /// Shared by manual inbound calls, fax receive, fax and voice test calls, loopbacks (2 each)
    /// and the capacity test.
    /// </summary>
    private readonly ChannelPool _channels;
    /// <summary>
    /// One sequence serves manual inbound calls, fax receive and outbound voice test calls, so
    /// every id in InboundCalls is unique; it is incremented with Interlocked because INVITEs
    /// arrive on SIP threads.
    /// </summary>
    private int _inboundSequence;
    private readonly List<InboundCall> _inboundCalls = [];
    private readonly object _inboundLock = new();
    /// <summary>
    /// Set right after the fax test acquires its channel and cleared by ReleaseFaxTestChannel. This
    /// lets the failure handler, the hangup handler and the finally all call release while only the
    /// first one returns the channel.
    /// </summary>
    private bool _faxTestChannelHeld;

    /// <summary>
    /// Production wiring. Voice media binds to RtpBindAddress on an ephemeral port, and passing
    /// null for the receiver factory makes the other constructor build a receiving bridge.
    /// </summary>
    public SipCallSimulator(SIPTransport sipTransport, ScenarioState scenarioState, SimulatorConfig config, SipRegistrarServer registrar)
        : this(
            sipTransport,
            scenarioState,
            config,
            registrar,
            disableSource => CreateVoiceMediaSession(disableSource, RtpBindAddress(config), 0),
            (path, ident) => new T30AudioBridge(path, ident),
            null)
    {
    }

    /// <summary>
    /// Accepts media and fax factories so the call flows can run with substitute media.
    /// </summary>
    internal SipCallSimulator(
        SIPTransport sipTransport,
        ScenarioState scenarioState,
        SimulatorConfig config,
        SipRegistrarServer registrar,
        Func<bool, (VoIPMediaSession session, HoldableAudioEndPoint source)> createVoiceMedia,
        Func<string, string?, T30AudioBridge> createFaxBridge,
        Func<string, string?, T30AudioBridge>? createFaxReceiver = null)
    {
        _createVoiceMedia = createVoiceMedia;
        _createFaxBridge = createFaxBridge;
        _createFaxReceiver = createFaxReceiver ?? ((path, ident) => new T30AudioBridge(path, ident, faxReceive: true));
        _sipTransport = sipTransport;
        _scenarioState = scenarioState;
        _config = config;
        _registrar = registrar;
        // Capacity is read through a delegate, so the pool follows the current
        // ContractedChannelCount value rather than one copied at construction.
        _channels = new ChannelPool(() => _config.ContractedChannelCount);
        // 網→PBX FAX試験専用のUA。通常の試験発信と状態・終了ハンドラを共用しないよう分ける。
        _faxTestUserAgent = new SIPUserAgent(sipTransport, null);
        // 着信を受けるUA。
        _userAgent = new SIPUserAgent(sipTransport, null);

        // Rewrites each request just before it is sent, in this order: SDP normalization (only
        // when DhcpSimulatorAddress parses as an IP), telephone-event stripping, tel-to-sip
        // Contact, Content-Type, and the INVITE Allow list. Stripping runs after normalization so
        // that its Content-Length recount sees the final body.
        sipTransport.SIPRequestOutTraceEvent += (localEP, remoteEP, req) =>
        {
            if (IPAddress.TryParse(_config.DhcpSimulatorAddress, out var simulatedIp))
            {
                req.Body = NormalizeOutboundSdp(req.Body, req.Header, simulatedIp);
            }
            // 相手のSDPにtelephone-eventが無い呼では、こちらのSDPからも外す。
            if (req.Header.CallId != null && _dtmfLessCallIds.ContainsKey(req.Header.CallId))
            {
                req.Body = StripTelephoneEvent(req.Body, req.Header);
            }
            FixTelContact(req.Header);
            EnsureSdpContentType(req.Body, req.Header);
            if (req.Method == SIPMethodsEnum.INVITE)
            {
                // Overwrites the Allow header on every INVITE, including re-INVITEs sent for hold.
                req.Header.Allow = "INVITE, ACK, BYE, CANCEL, PRACK, UPDATE";
            }
        };
        // Responses get the same SDP, Contact and Content-Type treatment as requests, but no Allow
        // header.
        sipTransport.SIPResponseOutTraceEvent += (localEP, remoteEP, resp) =>
        {
            if (IPAddress.TryParse(_config.DhcpSimulatorAddress, out var simulatedIp))
            {
                resp.Body = NormalizeOutboundSdp(resp.Body, resp.Header, simulatedIp);
            }
            if (resp.Header.CallId != null && _dtmfLessCallIds.ContainsKey(resp.Header.CallId))
            {
                resp.Body = StripTelephoneEvent(resp.Body, resp.Header);
            }
            FixTelContact(resp.Header);
            EnsureSdpContentType(resp.Body, resp.Header);
        };
        // OnIncomingCall is async void, so each INVITE is handled independently of the transport's
        // callback.
        _userAgent.OnIncomingCall += OnIncomingCall;
        // This handler only logs and notifies; the FAX transfer itself is driven by
        // PlaceTestFaxCallToPbxAsync once Call returns true.
        _faxTestUserAgent.ClientCallAnswered += (_, _) =>
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXが応答しました。FAX送信を開始します。");
            NotifyCallStateChanged();
        };
        _faxTestUserAgent.ClientCallFailed += (_, err, _) =>
        {
            OnLog?.Invoke($"[網→PBX試験発信(FAX)] 失敗しました: {err}");
            // Failure and hangup can each arrive while the finally block of
            // PlaceTestFaxCallToPbxAsync also releases; ReleaseFaxTestChannel makes every call
            // after the first do nothing.
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        };
        _faxTestUserAgent.OnCallHungup += (_) =>
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話終了");
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        };
    }

    /// 網→PBX試験発信(音声)が進行中か。
    public bool IsVoiceTestCallInProgress
    {
        get
        {
            lock (_inboundLock)
            {
                // Outbound voice test calls are kept in _inboundCalls with the Outbound flag from
                // before dialing until EndInboundCall removes them.
                return _inboundCalls.Any(c => c.Outbound);
            }
        }
    }

    /// 網→PBX試験発信(FAX)が進行中か。
    public bool IsFaxTestCallInProgress => _faxTestCallInProgress;

    /// <summary>
    /// True only for 1 to 5 characters not starting with '1'. For example, "5555" is true and is
    /// rejected with 486, while "117" and the empty string are false and pass on to number
    /// matching.
    /// </summary>
    private static bool IsTooShortForLocalDial(string dialedNumber)
        => dialedNumber.Length > 0 && dialedNumber.Length < MinimumDigitsForLocalDial && dialedNumber[0] != '1';

    /// 模擬番号の一覧。DhcpContractedNumberを最初の1件として、DhcpAdditionalNumbers
    /// (追加番号)をつなげて返す。
    public IReadOnlyList<string> GetSimulatedNumbers()
    {
        // A new list is built on every call, so configuration edits apply to the next INVITE. The
        // contracted number goes first because MatchBySuffix returns the first number that
        // matches.
        var numbers = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.DhcpContractedNumber))
        {
            numbers.Add(_config.DhcpContractedNumber!);
        }
        numbers.AddRange(_config.DhcpAdditionalNumbers);
        return numbers;
    }

    /// <summary>外線メディア回線(SimulatorContractedNumber/SimulatorAdditionalNumbers)として
    /// 待ち受けている番号。</summary>
    public IReadOnlyList<string> GetSimulatorNumbers()
    {
        var numbers = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.SimulatorContractedNumber))
        {
            numbers.Add(_config.SimulatorContractedNumber!);
        }
        numbers.AddRange(_config.SimulatorAdditionalNumbers);
        return numbers;
    }

    /// <summary>相手の番号が、外線メディア回線として待ち受けている番号と末尾で
    /// 一致するかを返す(一致していれば、その番号を返す)。</summary>
    private string? MatchNetworkSideNumber(string? dialedNumber) => MatchBySuffix(GetSimulatorNumbers(), dialedNumber);

    /// <summary>模擬番号が、相手の番号(市外局番省略の可能性がある)と末尾で
    /// 一致するかを返す(一致していれば、その番号を返す)。</summary>
    private string? MatchPbxContractNumber(string? dialedNumber) => MatchBySuffix(GetSimulatedNumbers(), dialedNumber);

    /// <summary>
    /// Ordinal suffix match against the configured numbers. For example, with ["0312345678"] the
    /// dialed "12345678" returns "0312345678"; when several numbers share the suffix, the earliest
    /// in the list wins. A null or empty dialed number returns null.
    /// </summary>
    private static string? MatchBySuffix(IReadOnlyList<string> numbers, string? dialedNumber)
    {
        if (string.IsNullOrEmpty(dialedNumber))
        {
            return null;
        }
        return numbers.FirstOrDefault(n => n.EndsWith(dialedNumber, StringComparison.Ordinal));
    }

    public Task<bool> PlaceTestCallToPbxAsync(string calledNumber, string callerNumber)
        => PlaceTestCallToPbxAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify));

    /// <summary>網→PBXの試験発信(音声)。PBXが応答すれば true。</summary>
    public async Task<bool> PlaceTestCallToPbxAsync(string calledNumber, OutboundCallerId caller)
    {
        // Target resolution: the registered contact if present, otherwise the DHCP-offered client
        // address on port 5060 with the contracted number (or the called number) as user part,
        // otherwise give up before any channel is taken.
        var registeredContact = _registrar.RegisteredContact;
        string remoteUri;
        if (registeredContact is not null)
        {
            remoteUri = registeredContact.ToString()!;
        }
        else if (!string.IsNullOrWhiteSpace(_config.DhcpOfferedClientAddress))
        {
            var user = string.IsNullOrWhiteSpace(_config.DhcpContractedNumber) ? calledNumber : _config.DhcpContractedNumber;
            remoteUri = $"sip:{user}@{_config.DhcpOfferedClientAddress}:5060";
            OnLog?.Invoke("[網→PBX試験発信] PBXは未REGISTERですが、固定アドレスへの発信を試みます（静的トランク想定）。");
        }
        else
        {
            OnLog?.Invoke("[網→PBX試験発信] PBXがまだREGISTERしていないため発信できません。");
            return false;
        }

        // The channel is acquired before the agent and list entry exist. ChannelHeld then makes
        // EndInboundCall the single place that returns it.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[網→PBX試験発信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため発信できません" +
                $"（使用中: {_channels.InUse}ch）。");
            return false;
        }

        // Silences any BT left from an earlier rejected attempt before a new one starts.
        StopBusyTone();
        // Each voice test call has its own agent, so several outbound test calls can coexist in
        // the call list.
        var agent = new SIPUserAgent(_sipTransport, null);
        var call = InboundCall.CreateOutbound(
            Interlocked.Increment(ref _inboundSequence), agent, calledNumber, caller.Anonymous ? "非通知" : caller.Number);
        call.ChannelHeld = true;
        LogChannelUsage();

        // RingbackStarted lets NotifyInboundCallsChanged start the local pseudo ringback only
        // after the PBX has actually sent an 18x.
        agent.ClientCallRinging += (_, _) =>
        {
            call.RingbackStarted = true;
            NotifyInboundCallsChanged();
        };
        agent.ClientCallAnswered += (_, resp) =>
        {
            // The Call-ID is recorded only at answer time, so the initial INVITE still carried
            // telephone-event. Later re-INVITEs in a dialog without it are stripped by the trace
            // hook.
            NoteRemoteSdp(call, resp.Header.CallId, resp.Body);
            OnOutboundAnswered(call);
        };
        // Kept so that, after Call returns false, the method can decide between a busy tone and a
        // plain no-answer log.
        agent.ClientCallFailed += (_, _, resp) => call.FailureResponse = resp;
        agent.OnCallHungup += _ => EndInboundCall(call, "通話終了(相手が切断)。", sendTermination: false);
        agent.RemotePutOnHold += () =>
        {
            call.RemoteHeld = true;
            OnLog?.Invoke($"{call.Label} 相手(PBX側)が保留しました(sendonlyの再INVITE)。");
            NotifyInboundCallsChanged();
        };
        agent.RemoteTookOffHold += () =>
        {
            call.RemoteHeld = false;
            OnLog?.Invoke($"{call.Label} 相手(PBX側)が保留を解除しました。");
            NotifyInboundCallsChanged();
        };
        // The call is listed before dialing, so the operator can see it and cancel it through
        // HangupInboundCall while it rings.
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }
        NotifyInboundCallsChanged();

        var answered = false;
        try
        {
            var domain = _config.DhcpSipDomain;
            var toHeader = $"<sip:{calledNumber}@{domain}>";
            OnLog?.Invoke($"{call.Label} {calledNumber} 宛の着信を模擬してPBX({remoteUri})へ発信します（発番号: {caller}）...");
            // false keeps the microphone source enabled for the test call.
            var (media, source) = _createVoiceMedia(false);
            RelaxRtpInactivityTimeout(media);
            call.TalkMedia = media;
            call.AudioSource = source;
            var (callerIdentity, callerHeaders) = BuildCallerIdentity(caller, domain);
            var callDescriptor = new SIPCallDescriptor(remoteUri, null)
            {
                To = toHeader,
                From = callerIdentity,
                CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {toHeader}", .. callerHeaders]),
            };
            // Passes 0 as the ring timeout argument, unlike the fax test (30) and the loopback leg
            // (60).
            answered = await agent.Call(callDescriptor, media, 0);
            if (!answered)
            {
                // A BT is played only for a real rejection; for example 486 plays BT, while the
                // 487 produced when the operator cancels the call just ends it quietly.
                if (IsRejectionByPbx(call.FailureResponse))
                {
                    StartBusyTone(call.FailureResponse!);
                }
                else
                {
                    OnLog?.Invoke($"{call.Label} PBXが応答しませんでした。");
                }
            }
            return answered;
        }
        finally
        {
            // On any non-answer or exception the call is removed and its channel freed here. An
            // answered call stays listed until a hangup handler or the operator ends it.
            if (!answered)
            {
                EndInboundCall(call, null, sendTermination: false);
            }
        }
    }

    /// <summary>
    /// Moves an answered outbound test call either to Talking or, when hold was reserved during
    /// ringing, straight into OnHold.
    /// </summary>
    private void OnOutboundAnswered(InboundCall call)
    {
        OnLog?.Invoke($"{call.Label} PBXが応答しました。通話を開始します。");
        if (call.HoldPending)
        {
            // 呼び出し中に予約された保留を、応答直後に実行する。
            call.HoldPending = false;
            // The state changes to OnHold before the re-INVITE is sent, so the list never shows
            // the reserved call as talking.
            call.State = InboundCallState.OnHold;
            NotifyInboundCallsChanged();
            _ = Task.Run(async () =>
            {
                // Waits 300 ms after the answer before holding; the Closed check then covers a
                // call ended during that wait.
                await Task.Delay(300);
                try
                {
                    if (call.Closed != 0)
                    {
                        return;
                    }
                    if (call.AudioSource is not null)
                    {
                        // The hold tone replaces the microphone before the sendonly re-INVITE goes
                        // out.
                        await call.AudioSource.PutOnHoldAsync();
                    }
                    // The re-INVITE is sent only while the dialog is still active.
                    if (call.Agent.IsCallActive)
                    {
                        call.Agent.PutOnHold();
                        OnLog?.Invoke($"{call.Label} 予約していた保留に入れました(a=sendonlyの再INVITE、保留音)。");
                    }
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"{call.Label} 予約していた保留に入れられませんでした: {ex.GetType().Name}: {ex.Message}");
                }
            });
            return;
        }
        call.State = InboundCallState.Talking;
        NotifyInboundCallsChanged();
    }

    public Task<bool> PlaceTestFaxCallToPbxAsync(string calledNumber, string callerNumber, string tiffPath, int pageCount = 1)
        => PlaceTestFaxCallToPbxAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify), tiffPath, pageCount);

    /// <summary>網→PBXの試験発信(FAX)。TIFF原稿をT.30で送信する。</summary>
    public async Task<bool> PlaceTestFaxCallToPbxAsync(string calledNumber, OutboundCallerId caller, string tiffPath, int pageCount = 1)
    {
        // Bounds the page count because it also sizes the transfer timeout at 3 minutes per page;
        // for example, 4 pages allow 12 minutes.
        if (pageCount < 1 || pageCount > FaxDocumentConverter.MaximumPages)
        {
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        }

        var registeredContact = _registrar.RegisteredContact;
        string remoteUri;
        if (registeredContact is not null)
        {
            remoteUri = registeredContact.ToString()!;
        }
        else if (!string.IsNullOrWhiteSpace(_config.DhcpOfferedClientAddress))
        {
            var user = string.IsNullOrWhiteSpace(_config.DhcpContractedNumber) ? calledNumber : _config.DhcpContractedNumber;
            remoteUri = $"sip:{user}@{_config.DhcpOfferedClientAddress}:5060";
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXは未REGISTERですが、固定アドレスへの発信を試みます（静的トランク想定）。");
        }
        else
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXがまだREGISTERしていないため発信できません。");
            return false;
        }

        // Checked after target resolution but before any channel is acquired or file is opened.
        if (IsFaxTestCallInProgress)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 既に発信中/通話中です。先に「切断」で終了してください。");
            return false;
        }
        // Validated before acquiring a channel, so a missing TIFF does not leave a channel held.
        if (!File.Exists(tiffPath))
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 送信原稿が見つかりません。原稿を選び直してください。");
            return false;
        }
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[網→PBX試験発信(FAX)] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため発信できません" +
                $"（使用中: {_channels.InUse}ch）。");
            return false;
        }

        // Both flags are set together; _faxTestChannelHeld is what ReleaseFaxTestChannel clears.
        _faxTestCallInProgress = true;
        _faxTestChannelHeld = true;
        LogChannelUsage();
        var domain = _config.DhcpSipDomain;
        var toHeader = $"<sip:{calledNumber}@{domain}>";
        OnLog?.Invoke($"[網→PBX試験発信(FAX)] {calledNumber} 宛のFAX着信を模擬してPBX({remoteUri})へ発信します...");

        T30AudioBridge bridge;
        try
        {
            // The caller number becomes the bridge's local identity; an empty number is passed as
            // null.
            bridge = _createFaxBridge(tiffPath, string.IsNullOrEmpty(caller.Number) ? null : caller.Number);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] FAXエンジンの初期化に失敗しました: " + ex.Message);
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
            return false;
        }

        bridge.OnDiagnostic += msg => OnLog?.Invoke("[網→PBX試験発信(FAX)] " + msg);
        // Only the first completion report is kept, because TrySetResult ignores any later ones.
        var completed = new TaskCompletionSource<(bool success, int completionCode, int pages, int bitRate)>();
        bridge.OnFaxCompleted += (success, code, pages, bitRate) =>
            completed.TrySetResult((success, code, pages, bitRate));
        // The bridge plays ringback while the PBX is ringing. The handler is removed in the
        // finally block so it does not carry over to the next fax test on this shared agent.
        SIPCallResponseDelegate onRinging = (_, _) => bridge.StartRingbackAsync();
        _faxTestUserAgent.ClientCallRinging += onRinging;

        try
        {
            var media = CreateFaxMediaSession(bridge, RtpBindAddress(_config));
            var (callerIdentity, callerHeaders) = BuildCallerIdentity(caller, domain);
            var callDescriptor = new SIPCallDescriptor(remoteUri, null)
            {
                To = toHeader,
                From = callerIdentity,
                CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {toHeader}", .. callerHeaders]),
            };

            // A ring timeout of 30 is passed; a failure or no-answer returns through the finally
            // block, which releases the channel.
            var answered = await _faxTestUserAgent.Call(callDescriptor, media, 30);
            // Stops ringback whether or not the PBX answered.
            bridge.StopRingback();
            if (!answered)
            {
                OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXが応答しませんでした。");
                return false;
            }

            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話を確立しました。FAX送信中...");
            // A local hangup signal; it is unsubscribed after the race so repeated fax tests do
            // not pile up handlers.
            var hungupByPeer = new TaskCompletionSource();
            Action<SIPDialogue> onHungup = _ => hungupByPeer.TrySetResult();
            _faxTestUserAgent.OnCallHungup += onHungup;
            try
            {
                // Races FAX completion, a timeout of 3 minutes per page and a hangup by the PBX;
                // whichever finishes first decides the log message.
                var winner = await Task.WhenAny(
                    completed.Task,
                    Task.Delay(TimeSpan.FromMinutes(3 * pageCount)),
                    hungupByPeer.Task);
                if (winner == completed.Task)
                {
                    var (success, code, pages, bitRate) = completed.Task.Result;
                    OnLog?.Invoke(success
                        ? $"[網→PBX試験発信(FAX)] 送信完了。{pages}ページ送信（{bitRate}bps）。"
                        : $"[網→PBX試験発信(FAX)] 送信失敗(completion_code={code})。");
                }
                else if (winner == hungupByPeer.Task)
                {
                    OnLog?.Invoke("[網→PBX試験発信(FAX)] 送信中に相手が切断しました。FAX送信を中断します。");
                }
                else
                {
                    OnLog?.Invoke("[網→PBX試験発信(FAX)] タイムアウトしました。");
                }
            }
            finally
            {
                _faxTestUserAgent.OnCallHungup -= onHungup;
            }

            // After completion or timeout the simulator ends the call itself; after a peer hangup
            // the agent is no longer active and nothing is sent.
            if (_faxTestUserAgent.IsCallActive)
            {
                _faxTestUserAgent.Hangup();
            }
            // Returns true whenever the PBX answered, even if the transfer failed or timed out;
            // the outcome is reported only through OnLog.
            return true;
        }
        finally
        {
            // Runs on every exit after the bridge exists: unsubscribe ringback, dispose the
            // bridge, clear the in-progress flag and return the channel (a no-op if a handler
            // already did).
            _faxTestUserAgent.ClientCallRinging -= onRinging;
            bridge.Dispose();
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        }
    }

    /// <summary>
    /// Routing order: a too-short number gets 486, a simulated number is looped back, a number not
    /// listed as a simulator number gets 486, the fax receive number is auto-answered, the
    /// InviteBusy/NoAnswer scenarios apply, then a channel is required and the call rings for
    /// manual answer.
    /// </summary>
    private async void OnIncomingCall(SIPUserAgent userAgent, SIPRequest inviteRequest)
    {
        var scenario = _scenarioState.Current;
        OnLog?.Invoke($"[着信] {inviteRequest.Header.From?.FromURI} から着信（シナリオ: {scenario}）");
        // The user part of the Request-URI is parsed so that any special prefix is removed and a
        // caller-ID request is extracted before matching.
        var dialed = DialedNumber.Parse(ExtractDialedNumber(inviteRequest.URI));
        var dialedNumber = dialed.Number;
        if (dialed.HasPrefix)
        {
            // 特番付きの発信は、網と同じく特番部分を取り除いた番号として扱う。
            OnLog?.Invoke($"[着信] 発信番号の先頭に {dialed.PrefixDescription} が付いています。網と同様に取り除き、{dialedNumber} 宛として扱います。");
        }
        var fromUri = inviteRequest.Header.From?.FromURI?.ToString() ?? "(不明)";
        // P-Preferred-Identity is preferred over P-Asserted-Identity; both are matched
        // case-insensitively by header name prefix.
        var identityHeader = inviteRequest.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("P-Preferred-Identity", StringComparison.OrdinalIgnoreCase))
            ?? inviteRequest.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("P-Asserted-Identity", StringComparison.OrdinalIgnoreCase));
        var callerSummary = "From: " + fromUri
            + (identityHeader != null ? " / " + identityHeader.Trim() : "")
            + (dialed.HasPrefix ? " / 特番 " + dialed.PrefixDescription : "");
        // A withhold request shows "非通知" regardless of any number in From or the identity headers.
        var callerHeader = dialed.CallerId == CallerIdRequest.Withhold
            ? "非通知"
            : ExtractCallerNumber(fromUri, identityHeader);
        var dialedLabel = dialed.HasPrefix ? $"{dialedNumber}（{dialed.Prefix}付き）" : dialedNumber;

        // Raised before any routing decision, so even calls that are rejected next are shown to
        // the operator.
        OnIncomingCallInfo?.Invoke(dialedLabel, callerHeader, callerSummary);

        if (IsTooShortForLocalDial(dialedNumber))
        {
            OnLog?.Invoke($"[着信] {dialedNumber} は市内局番省略とみなすには短すぎるため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (dial too short)");
            return;
        }

        // 模擬番号宛はPBXへの折り返し着信として扱う。
        var loopbackMatch = MatchPbxContractNumber(dialedNumber);
        if (loopbackMatch is not null)
        {
            // Logs only when a suffix match changed the number; for example, dialed "12345678"
            // treated as "0312345678".
            if (loopbackMatch != dialedNumber)
            {
                OnLog?.Invoke($"[折り返し試験] {dialedNumber}（市外局番省略）を{loopbackMatch}とみなします。");
            }
            await HandleSelfDialLoopbackAsync(inviteRequest, loopbackMatch, fromUri, identityHeader, dialed.CallerId);
            return;
        }

        // Only numbers configured as simulator (external media line) numbers can ring here;
        // everything else is refused with 486.
        var networkSideMatch = MatchNetworkSideNumber(dialedNumber);
        if (networkSideMatch is null)
        {
            OnLog?.Invoke($"[着信] {dialedNumber} はSimulator側に登録されていない番号のため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (unregistered number)");
            return;
        }

        if (networkSideMatch != dialedNumber)
        {
            OnLog?.Invoke($"[着信] {dialedNumber}（市外局番省略）を{networkSideMatch}とみなします。");
        }

        // FAX受信番号宛の発信はFAX機として応答し、受け取ったFAXをTIFFに保存する。
        if (IsFaxReceiveNumber(networkSideMatch)
            && scenario is not (FaultScenario.InviteBusy or FaultScenario.InviteNoAnswer))
        {
            // The InviteBusy and InviteNoAnswer scenarios take precedence even over the fax
            // number, so under those scenarios a fax call gets 486 or rings without answer.
            await AnswerAsFaxReceiverAsync(inviteRequest, callerHeader, networkSideMatch);
            return;
        }

        // These scenario responses go through _userAgent and acquire no channel.
        if (scenario is FaultScenario.InviteBusy or FaultScenario.InviteNoAnswer)
        {
            var serverUserAgent = _userAgent.AcceptCall(inviteRequest);
            if (scenario == FaultScenario.InviteNoAnswer)
            {
                // 呼び出し中のまま応答しない
                await SendRingingAsync(serverUserAgent, null);
                OnLog?.Invoke("[着信] InviteNoAnswerシナリオのため、呼び出し中のまま応答しません。");
            }
            else
            {
                OnLog?.Invoke("[着信] 486 Busy Hereを返します（InviteBusyシナリオ）。");
                serverUserAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (simulated)");
            }
            return;
        }

        // The channel is taken only after scenario handling, so simulated busy or no-answer calls
        // never consume one.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[着信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため話中(BT)を返します" +
                $"（使用中: {_channels.InUse}ch）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        // 着信ごとに専用のUAで受ける。
        var agent = new SIPUserAgent(_sipTransport, null);
        // ChannelHeld is set at creation, so every later exit through EndInboundCall returns the
        // channel.
        var call = new InboundCall(
            Interlocked.Increment(ref _inboundSequence), agent, agent.AcceptCall(inviteRequest),
            inviteRequest, scenario, callerHeader, dialedNumber)
        { ChannelHeld = true };
        // Records the INVITE's Call-ID before the 180 is sent, so the early media SDP and the
        // final answer already omit telephone-event when the offer lacked it.
        NoteRemoteSdp(call, inviteRequest.Header.CallId, inviteRequest.Body);
        LogChannelUsage();

        try
        {
            // Any failure while setting up ringing sends 500 and frees the call and its channel.
            await StartRingingForManualAnswerAsync(call);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 呼び出し処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent!, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, sendTermination: false);
        }
    }

    /// <summary>180 Ringing を送る(SDPがあれば早期メディアのSDPを載せる)。</summary>
    private Task SendRingingAsync(SIPServerUserAgent serverUserAgent, string? sdpBody)
    {
        var ringing = SIPResponse.GetResponse(serverUserAgent.CallRequest!, SIPResponseStatusCodesEnum.Ringing, null);
        // The To tag is taken from the transaction's LocalTag so the 180 carries a dialog tag.
        ringing.Header.To!.ToTag = serverUserAgent.ClientTransaction.LocalTag;
        if (!string.IsNullOrEmpty(sdpBody))
        {
            ringing.Header.ContentType = "application/sdp";
            ringing.Body = sdpBody;
        }
        return _sipTransport.SendResponseAsync(ringing);
    }

    /// <summary>早期メディア(RBT)をRTPで送りながら180を返し、手動応答を待つ。</summary>
    private async Task StartRingingForManualAnswerAsync(InboundCall call)
    {
        // A ringback-only session answers the INVITE's offer; its port is remembered so the real
        // answer can reuse it.
        // The offer is parsed first, so an INVITE without SDP fails before any RTP socket exists.
        var offer = SDP.ParseSDPDescription(call.Invite!.Body!);
        var earlyMedia = CreateEarlyMediaSession(RtpBindAddress(_config));
        earlyMedia.SetRemoteDescription(SdpType.offer, offer);
        var earlyAnswerSdp = earlyMedia.CreateAnswer(null);
        // If a CANCEL arrived while the answer SDP was being built, the early session is closed
        // and nothing is listed.
        if (call.ServerAgent!.IsCancelled)
        {
            earlyMedia.Close("cancelled-before-ringing");
            EndInboundCall(call, "応答前に発信元が呼を取り消しました。", sendTermination: false);
            return;
        }

        call.EarlyMedia = earlyMedia;
        call.EarlyMediaPort = AudioPort(earlyAnswerSdp);
        // Acts only while the call is still Ringing, so a late CANCEL cannot end a call that has
        // already been answered.
        call.Agent.ServerCallCancelled += (_, _) =>
        {
            if (call.State == InboundCallState.Ringing)
            {
                EndInboundCall(call, "応答前に発信元が呼を取り消しました。", sendTermination: false);
            }
        };
        // The remote hold handlers only track RemoteHeld for display; this side's media keeps
        // running.
        call.Agent.OnCallHungup += _ => EndInboundCall(call, "通話終了(相手が切断)。", sendTermination: false);
        call.Agent.RemotePutOnHold += () =>
        {
            call.RemoteHeld = true;
            OnLog?.Invoke($"{call.Label} 相手(PBX側)が保留しました(sendonlyの再INVITE)。");
            NotifyInboundCallsChanged();
        };
        call.Agent.RemoteTookOffHold += () =>
        {
            call.RemoteHeld = false;
            OnLog?.Invoke($"{call.Label} 相手(PBX側)が保留を解除しました。");
            NotifyInboundCallsChanged();
        };
        // The call is listed before media starts and before the 180, so the local ringtone and the
        // list update together.
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }
        NotifyInboundCallsChanged();
        // Early media is started before the 180 goes out, so ringback RTP is already flowing when
        // the caller sees the SDP.
        await earlyMedia.Start();
        await SendRingingAsync(call.ServerAgent, earlyAnswerSdp.ToString());
        OnLog?.Invoke($"{call.Label} 早期メディア(本物のRBT相当)をRTPで送信しながら呼び出し中です。「応答」ボタンで応答してください。");
    }

    private InboundCall? FindInboundCall(int id)
    {
        lock (_inboundLock)
        {
            return _inboundCalls.FirstOrDefault(c => c.Id == id);
        }
    }

    private string? FindOtherTalkingLabel(int exceptId)
    {
        lock (_inboundLock)
        {
            return _inboundCalls.FirstOrDefault(c => c.Id != exceptId && c.State == InboundCallState.Talking)?.Label;
        }
    }

    /// <summary>
    /// Each change is published as a snapshot. The same pass starts or stops the local ringtone and
    /// the outbound pseudo ringback, and then republishes the overall call state.
    /// </summary>
    private void NotifyInboundCallsChanged()
    {
        var calls = InboundCalls;
        OnInboundCallsChanged?.Invoke(calls);
        var anyRinging = calls.Any(c => c.State == InboundCallState.Ringing);
        lock (_ringtoneLock)
        {
            // 鳴っている電話が1件でもあればPC内で鳴らし続け、全て応答・切断されたら止める。
            if (anyRinging && _ringtonePlayer is null)
            {
                StartLocalRingtone();
            }
            else if (!anyRinging)
            {
                StopLocalRingtone();
            }
        }
        // 試験発信の呼のRBTを、相手の呼び出し中の間だけ鳴らす。
        bool ringback;
        lock (_inboundLock)
        {
            // Pseudo ringback plays only for outbound test calls that are ringing, have received
            // an 18x and have no reserved hold.
            ringback = _inboundCalls.Any(c =>
                c.Outbound && c.State == InboundCallState.Ringing && c.RingbackStarted && !c.HoldPending);
        }
        lock (_ringtoneLock)
        {
            if (ringback)
            {
                if (_outboundTestRingbackPlayer is null)
                {
                    StartOutboundTestRingback();
                }
            }
            else
            {
                StopOutboundTestRingback();
            }
        }
        OnIncomingRingingStateChanged?.Invoke(anyRinging);
        NotifyCallStateChanged();
    }

    /// <summary>呼び出し中の着信のうち最も早いものに応答する。</summary>
    public Task AnswerPendingIncomingCallAsync()
    {
        InboundCall? call;
        lock (_inboundLock)
        {
            // The list keeps insertion order, so the first Ringing entry is the earliest arrival.
            // Outbound test calls ringing at the PBX are not answered here.
            call = _inboundCalls.FirstOrDefault(c => c.State == InboundCallState.Ringing && !c.Outbound);
        }
        return call is not null ? AnswerInboundCallAsync(call.Id) : Task.CompletedTask;
    }

    /// <summary>着信 #<paramref name="id"/> に応答する。</summary>
    public async Task AnswerInboundCallAsync(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }
        if (call.Outbound)
        {
            OnLog?.Invoke($"{call.Label} こちらから掛けている呼なので応答の操作はありません。");
            return;
        }
        if (call.State != InboundCallState.Ringing)
        {
            OnLog?.Invoke($"{call.Label} 呼び出し中ではないため応答できません。");
            return;
        }
        // At most one call may be Talking; another call must be put on hold before this one can be
        // answered.
        var other = FindOtherTalkingLabel(id);
        if (other is not null)
        {
            OnLog?.Invoke($"{call.Label} 通話中の{other}を先に［保留］してから応答してください。");
            return;
        }
        // Set once and never reset, so a second press is ignored; a failed answer ends the call
        // anyway.
        if (Interlocked.Exchange(ref call.Answering, 1) != 0)
        {
            return; // 応答処理中(二重押し抑止)
        }

        // The port advertised in the 180 is read before the early session closes, which frees that
        // port for the talk session. For example, with 10000 advertised, the answer first tries to
        // bind 10000.
        var previousPort = call.EarlyMediaPort;
        // Closed before the CANCEL check so that the early media stops in both outcomes.
        call.EarlyMedia?.Close("answered");
        call.EarlyMedia = null;
        if (call.ServerAgent!.IsCancelled)
        {
            OnLog?.Invoke($"{call.Label} 応答しようとしましたが、既に発信元が呼を取り消していました。");
            EndInboundCall(call, null, sendTermination: false);
            return;
        }

        try
        {
            // AudioSource is assigned inside the factory so that it matches whichever session the
            // port fallback ends up keeping.
            var mediaSession = CreateWithPortFallback(port =>
            {
                var (session, source) = CreateVoiceMediaSession(
                    call.Scenario == FaultScenario.CallOneWayAudio,
                    RtpBindAddress(_config),
                    port);
                RelaxRtpInactivityTimeout(session);
                call.AudioSource = source;
                return session;
            }, previousPort, call.Label);
            // The cancellation check is repeated after the media exists, because a CANCEL may
            // arrive during creation.
            if (IsCancelledBeforeAnswer(call.ServerAgent, mediaSession))
            {
                EndInboundCall(call, null, sendTermination: false);
                return;
            }
            call.TalkMedia = mediaSession;
            // The session timer headers echo the INVITE's Session-Expires when it has one.
            if (!await call.Agent.Answer(call.ServerAgent, mediaSession, BuildSessionTimerAnswerHeaders(call.Invite!), null))
            {
                EndInboundCall(call, "応答できませんでした。", sendTermination: false);
                return;
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 応答処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, sendTermination: false);
            // Rethrows after sending 500 and cleaning up, so the caller of the answer action sees
            // the failure.
            throw;
        }
        call.State = InboundCallState.Talking;
        OnLog?.Invoke(call.Scenario == FaultScenario.CallOneWayAudio
            ? $"{call.Label} 応答しました。こちらからは音声を送信しません（CallOneWayAudio）。"
            : $"{call.Label} 応答しました。");
        NotifyInboundCallsChanged();

        // CallDropAfterAnswer(応答後に通話が切れるシナリオの模擬)。
        if (call.Scenario == FaultScenario.CallDropAfterAnswer)
        {
            // The delay can be cancelled through DropCts, which EndInboundCall cancels, so a call
            // ended earlier is not dropped a second time.
            var seconds = _config.CallDropAfterAnswerSeconds;
            OnLog?.Invoke($"{call.Label} {seconds}秒後に切断します（CallDropAfterAnswer）。");
            var cts = new CancellationTokenSource();
            call.DropCts = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return; // 切断で通話が終わった
                }
                // Checks again after the delay, because the call may have ended without the token
                // being observed.
                if (call.Closed == 0 && call.Agent.IsCallActive)
                {
                    OnLog?.Invoke($"{call.Label} CallDropAfterAnswerシナリオにより切断しました。");
                    EndInboundCall(call, null, sendTermination: true);
                }
            });
        }
    }

    /// <summary>着信 #<paramref name="id"/> の呼の保留・保留解除。
    /// 呼び出し中の試験発信では保留を予約する。</summary>
    public async Task ToggleHoldInboundCallAsync(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }
        // FAX calls cannot be held, because hold would replace the T.30 media with a hold tone.
        if (call.IsFax)
        {
            OnLog?.Invoke($"{call.Label} FAX受信中は保留できません(中断するなら［切断］)。");
            return;
        }
        switch (call.State)
        {
            case InboundCallState.Ringing when call.Outbound:
                call.HoldPending = !call.HoldPending;
                OnLog?.Invoke(call.HoldPending
                    ? $"{call.Label} 呼び出し中なので、相手が応答したらすぐ保留に入れます(予約)。"
                    : $"{call.Label} 保留の予約を取り消しました。");
                break;
            case InboundCallState.Talking:
                if (call.AudioSource is not null)
                {
                    await call.AudioSource.PutOnHoldAsync();
                }
                call.Agent.PutOnHold();
                call.State = InboundCallState.OnHold;
                OnLog?.Invoke($"{call.Label} 保留しました(a=sendonlyの再INVITEを送り、相手へ保留音を送ります)。");
                break;
            case InboundCallState.OnHold:
                var otherTalking = FindOtherTalkingLabel(id);
                if (otherTalking is not null)
                {
                    OnLog?.Invoke($"{call.Label} 通話中の{otherTalking}を先に［保留］してから再開してください。");
                    return;
                }
                call.Agent.TakeOffHold();
                if (call.AudioSource is not null)
                {
                    await call.AudioSource.TakeOffHoldAsync();
                }
                call.State = InboundCallState.Talking;
                OnLog?.Invoke($"{call.Label} 保留を解除しました(a=sendrecvの再INVITE)。");
                break;
            default:
                OnLog?.Invoke($"{call.Label} 通話中ではないため保留できません。");
                return;
        }
        NotifyInboundCallsChanged();
    }

    /// <summary>着信 #<paramref name="id"/> の呼を切断(着信・発信側どちらも)。
    /// 応答前の発信は取消(CANCEL)、応答前の着信は拒否する。</summary>
    public void HangupInboundCall(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }
        OnLog?.Invoke(call.State == InboundCallState.Ringing
            ? call.Outbound
                ? $"{call.Label} 応答前の発信を取り消します(CANCEL)。"
                : $"{call.Label} 応答前の着信を拒否します。"
            : $"{call.Label} 切断します。");
        EndInboundCall(call, null, sendTermination: true);
    }

    /// <summary>
    /// Compares the full matched number with the trimmed configured fax number, ordinally; a blank
    /// setting never matches.
    /// </summary>
    private bool IsFaxReceiveNumber(string number)
    {
        var faxNumber = _config.FaxReceiveNumber?.Trim();
        return !string.IsNullOrEmpty(faxNumber)
            && string.Equals(faxNumber, number, StringComparison.Ordinal);
    }

    /// <summary>FAX受信番号宛の着信をFAX機として応答し、受け取ったFAXをTIFFへ保存する。</summary>
    private async Task AnswerAsFaxReceiverAsync(SIPRequest inviteRequest, string callerNumber, string dialedNumber)
    {
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[FAX受信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため話中(BT)を返します" +
                $"（使用中: {_channels.InUse}ch）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        var agent = new SIPUserAgent(_sipTransport, null);
        var call = new InboundCall(
            Interlocked.Increment(ref _inboundSequence), agent, agent.AcceptCall(inviteRequest),
            inviteRequest, FaultScenario.Normal, callerNumber, dialedNumber)
        { ChannelHeld = true, IsFax = true };
        NoteRemoteSdp(call, inviteRequest.Header.CallId, inviteRequest.Body);
        LogChannelUsage();

        var receiveDir = Path.Combine(AppContext.BaseDirectory, FaxReceiveFolderName);
        // Characters that are invalid in file names are dropped from the caller; for example, a
        // From URI fallback "sip:0312345678@host" becomes "sip0312345678@host" on Windows.
        var safeCaller = new string(callerNumber.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());
        // The file name is local time to the second plus the cleaned caller, such as
        // 20240101-120000_0312345678.tif for that pattern.
        var outputPath = Path.Combine(receiveDir, $"{DateTime.Now:yyyyMMdd-HHmmss}_{safeCaller}.tif");

        T30AudioBridge bridge;
        try
        {
            Directory.CreateDirectory(receiveDir);
            // The receiver announces the simulator contracted number as its identity, or none when
            // it is blank.
            bridge = _createFaxReceiver(outputPath, string.IsNullOrEmpty(_config.SimulatorContractedNumber) ? null : _config.SimulatorContractedNumber);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} FAXエンジンの初期化に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent!, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, sendTermination: false);
            return;
        }

        call.FaxBridge = bridge;
        bridge.OnDiagnostic += msg => OnLog?.Invoke($"{call.Label} {msg}");
        // Continuations run asynchronously so the awaiting code does not run inline on whichever
        // thread reports completion.
        var completed = new TaskCompletionSource<(bool success, int completionCode, int pages, int bitRate)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        bridge.OnFaxCompleted += (success, code, pages, bitRate) =>
            completed.TrySetResult((success, code, pages, bitRate));
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A peer hangup both wakes the wait below and ends the call, including its channel and
        // bridge.
        agent.OnCallHungup += _ =>
        {
            ended.TrySetResult();
            EndInboundCall(call, "通話終了(相手が切断)。", sendTermination: false);
        };
        agent.ServerCallCancelled += (_, _) =>
        {
            ended.TrySetResult();
            EndInboundCall(call, "応答前に発信元が呼を取り消しました。", sendTermination: false);
        };
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }
        NotifyInboundCallsChanged();
        OnLog?.Invoke($"{call.Label} {dialedNumber} はFAX受信番号なので、FAX機として自動応答します（発信者: {callerNumber}）。");
        try
        {
            var mediaSession = CreateFaxMediaSession(bridge, RtpBindAddress(_config));
            call.TalkMedia = mediaSession;
            // The cancellation check follows media creation because a CANCEL may arrive at any
            // point before the answer.
            if (IsCancelledBeforeAnswer(call.ServerAgent!, mediaSession))
            {
                EndInboundCall(call, null, sendTermination: false);
                return;
            }
            if (!await agent.Answer(call.ServerAgent, mediaSession, BuildSessionTimerAnswerHeaders(inviteRequest), null))
            {
                EndInboundCall(call, "応答できませんでした。", sendTermination: false);
                return;
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 応答処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent!, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, sendTermination: false);
            return;
        }
        call.State = InboundCallState.Talking;
        OnLog?.Invoke($"{call.Label} 応答しました。FAX受信中... 保存先: {outputPath}");
        NotifyInboundCallsChanged();

        // 150 minutes is the outer bound for a receive; either of the other two signals normally
        // finishes first.
        var winner = await Task.WhenAny(
            completed.Task,
            ended.Task,
            Task.Delay(TimeSpan.FromMinutes(150)));
        if (winner == completed.Task)
        {
            var (success, code, pages, bitRate) = completed.Task.Result;
            OnLog?.Invoke(success
                ? $"{call.Label} 受信完了。{pages}ページ受信（{bitRate}bps）。保存先: {outputPath}"
                : $"{call.Label} 受信失敗(completion_code={code})。{pages}ページ。保存先: {outputPath}");
            // OnFaxReceived fires only when the bridge reported completion, whether successful or
            // not, and passes the page count it received.
            OnFaxReceived?.Invoke(outputPath, pages, success);
            // Waits 2 seconds after completion before the simulator ends the call itself.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        else if (winner == ended.Task)
        {
            OnLog?.Invoke($"{call.Label} 受信中に相手が切断しました。途中までのページがあれば保存先に残ります: {outputPath}");
        }
        else
        {
            OnLog?.Invoke($"{call.Label} 受信がタイムアウトしました。");
        }
        // A peer hangup has already closed the call, so the BYE is sent only when this side is the
        // one ending it.
        if (call.Closed == 0)
        {
            EndInboundCall(call, "FAX受信の呼を終了します。", sendTermination: true);
        }
    }

    /// <summary>
    /// Idempotent teardown for every listed call. It removes the call, stops the drop timer and
    /// signals the peer if asked, then closes media, disposes sources and the FAX bridge, returns
    /// the channel once, and forgets the Call-ID. Any number of handlers and operator actions may
    /// call it; only the first caller does the work.
    /// </summary>
    private void EndInboundCall(InboundCall call, string? reason, bool sendTermination)
    {
        if (Interlocked.Exchange(ref call.Closed, 1) != 0)
        {
            return; // 二重終了の防止
        }
        lock (_inboundLock)
        {
            _inboundCalls.Remove(call);
        }
        // Cancel failures are ignored so that teardown always continues.
        try { call.DropCts?.Cancel(); } catch { }

        if (sendTermination)
        {
            // Outbound calls and answered inbound calls are ended through their agent (BYE when
            // active, CANCEL while calling). An inbound call still ringing is rejected with 486
            // unless the caller has already cancelled it.
            if (call.Outbound || call.State != InboundCallState.Ringing)
            {
                TerminateAgent(call.Agent);
            }
            else if (!call.ServerAgent!.IsCancelled)
            {
                TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.BusyHere, "Busy Here (rejected by operator)");
            }
        }
        call.EarlyMedia?.Close("inbound-ended");
        call.TalkMedia?.Close("inbound-ended");
        call.AudioSource?.Dispose();
        call.FaxBridge?.Dispose();
        // ChannelHeld is cleared before release, so the channel cannot be returned twice even if
        // the flag were checked again.
        if (call.ChannelHeld)
        {
            call.ChannelHeld = false;
            _channels.Release(1);
            LogChannelUsage();
        }
        if (call.CallId is not null)
        {
            _dtmfLessCallIds.TryRemove(call.CallId, out _);
        }
        if (reason is not null)
        {
            OnLog?.Invoke($"{call.Label} {reason}");
        }
        NotifyInboundCallsChanged();
    }

    /// <remarks>相手のSDPにtelephone-eventが無ければ、その呼ではこちらのSDPからも外す。</remarks>
    private void NoteRemoteSdp(InboundCall call, string? callId, string? remoteSdp)
    {
        // Without a Call-ID nothing is recorded, and the trace hooks leave that dialog's SDP
        // untouched.
        if (string.IsNullOrEmpty(callId))
        {
            return;
        }
        call.CallId = callId;
        if (!SdpHasTelephoneEvent(remoteSdp))
        {
            // The entry is removed again in EndInboundCall, so the set only holds live calls.
            _dtmfLessCallIds[callId] = 0;
            OnLog?.Invoke($"{call.Label} 相手のSDPにtelephone-eventが無いので、こちらのSDPからも外します。");
        }
    }

    /// <summary>通話中のRTCP無活動タイムアウトを延ばす。</summary>
    private static void RelaxRtpInactivityTimeout(VoIPMediaSession session)
    {
        // Applied now if the RTCP session already exists, and again on every OnStarted, so the
        // 600000 ms (10 minute) inactivity limit holds whenever the RTCP session is present.
        void Apply()
        {
            if (session.AudioRtcpSession is not null)
            {
                session.AudioRtcpSession.NoActivityTimeoutMilliseconds = TalkRtpInactivityTimeoutMilliseconds;
            }
        }
        Apply();
        session.OnStarted += Apply;
    }

    /// <summary>
    /// Case-insensitive substring test; a null or empty SDP counts as lacking telephone-event, so
    /// an INVITE without a body also marks its dialog.
    /// </summary>
    internal static bool SdpHasTelephoneEvent(string? sdp) =>
        !string.IsNullOrEmpty(sdp) && sdp.Contains("telephone-event", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// telephone-event (RFC4733) の `rtpmap`/`fmtp` 行と、`m=audio` のペイロード型一覧から
    /// 対応する番号を取り除く。
    /// </summary>
    internal static string? StripTelephoneEvent(string? body, SIPHeader? header = null)
    {
        if (string.IsNullOrEmpty(body) || !body.Contains("telephone-event", StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        // Collects every payload type mapped to telephone-event. For example, "a=rtpmap:101
        // telephone-event/8000" yields "101".
        var payloadTypes = Regex.Matches(body, @"^a=rtpmap:(\d+) telephone-event/", RegexOptions.Multiline | RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();

        var result = body;
        foreach (var pt in payloadTypes)
        {
            // Removes that type's rtpmap and fmtp lines including their line ending.
            result = Regex.Replace(result, $@"^a=(rtpmap|fmtp):{pt} [^\r\n]*\r?\n", string.Empty, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // Removes the type from an RTP/AVP audio m-line; the lookahead stops "101" from
            // matching inside "1010". For example, "m=audio 5000 RTP/AVP 0 101" becomes "m=audio
            // 5000 RTP/AVP 0".
            result = Regex.Replace(result, $@"^(m=audio \d+ RTP/AVP(?: \d+)*) {pt}(?=( |\r|\n|$))", "$1", RegexOptions.Multiline);
        }

        if (header is not null && !string.Equals(result, body, StringComparison.Ordinal))
        {
            // Content-Length is recomputed as a UTF-8 byte count only when something was removed.
            header.ContentLength = System.Text.Encoding.UTF8.GetByteCount(result);
        }
        return result;
    }

    /// <summary>
    /// Contact の tel URI を sip URI に書き換える。
    /// </summary>
    private static void FixTelContact(SIPHeader header)
    {
        if (header.Contact is null)
        {
            return;
        }
        foreach (var contact in header.Contact)
        {
            if (contact.ContactURI is not null && contact.ContactURI.Scheme == SIPSchemesEnum.tel)
            {
                contact.ContactURI.Scheme = SIPSchemesEnum.sip;
            }
        }
    }

    /// <summary>
    /// Safe to call from every end path of a fax test: only the first call after an acquire
    /// releases the channel.
    /// </summary>
    private void ReleaseFaxTestChannel()
    {
        if (!_faxTestChannelHeld)
        {
            return;
        }
        _faxTestChannelHeld = false;
        _channels.Release(1);
        LogChannelUsage();
    }

    /// <summary>網→PBX試験発信(音声)を切断する。発信が無くBTが鳴っていればBTを止める。</summary>
    public void HangupVoiceTestCall()
    {
        InboundCall? call;
        lock (_inboundLock)
        {
            call = _inboundCalls.LastOrDefault(c => c.Outbound);
        }
        if (call is null)
        {
            if (_busyTonePlayer is not null)
            {
                StopBusyTone();
                OnLog?.Invoke("[網→PBX試験発信] BT(話中音)を止めました。");
                return;
            }
            OnLog?.Invoke("[網→PBX試験発信] 進行中の発信はありません。");
            return;
        }
        OnLog?.Invoke(call.State == InboundCallState.Ringing
            ? $"{call.Label} 応答前の発信を取り消します(CANCEL)。"
            : $"{call.Label} 通話を切断します。");
        EndInboundCall(call, null, sendTermination: true);
    }

    /// <summary>網→PBX試験発信(FAX)を切断する。</summary>
    public void HangupFaxTestCall()
    {
        if (!_faxTestCallInProgress)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 進行中の発信はありません。");
            return;
        }
        if (_faxTestUserAgent.IsCallActive)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話を切断します。");
            _faxTestUserAgent.Hangup();
            return;
        }
        OnLog?.Invoke("[網→PBX試験発信(FAX)] 応答前の発信を取り消します(CANCEL)。");
        _faxTestUserAgent.Cancel();
    }

    /// <summary>
    /// Publishes the current state. When the state is active, it rechecks 500 ms later, because a
    /// teardown can notify before its last counter (such as a loopback removal or the fax flag) has
    /// changed.
    /// </summary>
    private void NotifyCallStateChanged()
    {
        var active = IsCallActive;
        _lastNotifiedCallState = active;
        OnCallStateChanged?.Invoke(active);
        if (!active)
        {
            return;
        }
        // 終了処理の途中で通知した場合に備え、少し後に状態を確かめ直す。
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            // Sends false only if true was the last value reported, so an idle state is not
            // announced twice.
            if (!IsCallActive && _lastNotifiedCallState)
            {
                _lastNotifiedCallState = false;
                OnCallStateChanged?.Invoke(false);
            }
        });
    }

    private void LogChannelUsage()
    {
        var capacity = _channels.Capacity;
        // With capacity 0 nothing is logged.
        if (capacity > 0)
        {
            OnLog?.Invoke($"[チャンネル] 使用中 {_channels.InUse}/{capacity}ch");
        }
    }

    /// <summary>
    /// Serializes starting and stopping of the ringtone and the pseudo ringback from
    /// NotifyInboundCallsChanged, which can run on several threads at once.
    /// </summary>
    private readonly object _ringtoneLock = new();
    private SoundPlayer? _ringtonePlayer;
    /// <summary>
    /// The WAV stream is kept alongside its player and disposed together with it in StopLocalTone.
    /// </summary>
    private MemoryStream? _ringtoneStream;

    /// <summary>試験発信で相手を呼び出し中にPC内で鳴らす擬似RBT。</summary>
    private SoundPlayer? _outboundTestRingbackPlayer;
    private MemoryStream? _outboundTestRingbackStream;

    /// <summary>
    /// Every local tone, the WAV header and the hold tone use 8000 samples per second.
    /// </summary>
    private const int LocalToneSampleRate = 8000;

    private void StartLocalRingtone()
        => StartLocalTone(ref _ringtonePlayer, ref _ringtoneStream, "着信音", BuildRingerWarbleSamples());

    private void StopLocalRingtone()
        => StopLocalTone(ref _ringtonePlayer, ref _ringtoneStream);

    /// <summary>
    /// Uses the shared ringback cycle builder at the local sample rate.
    /// </summary>
    private void StartOutboundTestRingback()
        => StartLocalTone(ref _outboundTestRingbackPlayer, ref _outboundTestRingbackStream, "擬似RBT", NttRingbackTone.BuildCycleSamples(LocalToneSampleRate, 8000));

    private void StopOutboundTestRingback()
        => StopLocalTone(ref _outboundTestRingbackPlayer, ref _outboundTestRingbackStream);

    /// <summary>PBXが4xx以上で拒否したか(発信取消の487は除く)。</summary>
    private static bool IsRejectionByPbx(SIPResponse? failureResponse) =>
        failureResponse is not null && failureResponse.Status != SIPResponseStatusCodesEnum.RequestTerminated
        && failureResponse.StatusCode >= 400;

    private SoundPlayer? _busyTonePlayer;
    private MemoryStream? _busyToneStream;
    private CancellationTokenSource? _busyToneCts;
    private const int BusyToneMaxSeconds = 30;

    /// <summary>
    /// Replaces any playing BT, then plays the new one and arms a 30-second auto-stop. The
    /// auto-stop acts only if its own token is still current, so a timer left from an earlier BT
    /// cannot stop a newer one.
    /// </summary>
    private void StartBusyTone(SIPResponse failureResponse)
    {
        StopBusyTone();
        OnLog?.Invoke($"[網→PBX試験発信] PBXが受け付けませんでした({failureResponse.StatusCode} {failureResponse.ReasonPhrase})。" +
            $"実回線ならBT(話中音)になる状況です。主装置側の着信データ(着信先・着信拒否・回線閉塞)を確認してください。" +
            $"BTを最長{BusyToneMaxSeconds}秒鳴らします(［切断］で止まります)。");
        StartLocalTone(ref _busyTonePlayer, ref _busyToneStream, "BT", BuildBusyToneSamples());
        // Playback failed, so there is nothing to stop later and no timer is started.
        if (_busyTonePlayer is null)
        {
            return;
        }
        var cts = new CancellationTokenSource();
        _busyToneCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(BusyToneMaxSeconds), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (ReferenceEquals(_busyToneCts, cts))
            {
                StopBusyTone();
                OnLog?.Invoke($"[網→PBX試験発信] BT(話中音)を{BusyToneMaxSeconds}秒鳴らして止めました。");
            }
        });
    }

    /// <summary>
    /// The field is cleared before cancelling, so a pending timer's ReferenceEquals check fails
    /// even if its delay completes concurrently.
    /// </summary>
    private void StopBusyTone()
    {
        var cts = _busyToneCts;
        _busyToneCts = null;
        try { cts?.Cancel(); } catch { }
        cts?.Dispose();
        StopLocalTone(ref _busyTonePlayer, ref _busyToneStream);
    }

    /// <summary>
    /// One second of PCM that loops: samples 0 to 3999 carry 400 Hz at amplitude 8000, and samples
    /// 4000 to 7999 stay zero (silence). A 40-sample (5 ms) linear fade at both ends of the burst
    /// avoids clicks; for example, i = 20 gives amplitude 0.5 and i = 3990 gives 0.25.
    /// </summary>
    private static short[] BuildBusyToneSamples()
    {
        const int sampleRate = LocalToneSampleRate;
        const double freq = 400.0;
        const int onSamples = sampleRate / 2; // 0.5秒鳴らして0.5秒止める
        const int fadeSamples = 40; // クリック音を避けるフェード
        var samples = new short[sampleRate];
        for (var i = 0; i < onSamples; i++)
        {
            double amplitude = 1.0;
            if (i < fadeSamples) {
                amplitude = (double)i / fadeSamples;
            } else if (i >= onSamples - fadeSamples) {
                amplitude = (double)(onSamples - i) / fadeSamples;
            }
            samples[i] = (short)(Math.Sin(2 * Math.PI * freq * i / sampleRate) * 8000 * amplitude);
        }
        return samples;
    }

    /// <summary>着信音・BTなどの音を、ファイルなしでコードで生成して繰り返し鳴らす。</summary>
    private void StartLocalTone(ref SoundPlayer? player, ref MemoryStream? stream, string logLabel, short[] toneSamples)
    {
        try
        {
            StopLocalTone(ref player, ref stream);
            var wavData = WrapPcmAsWav(toneSamples);
            var wavStream = new MemoryStream(wavData);
            var newPlayer = new SoundPlayer(wavStream);
            newPlayer.Load();
            newPlayer.PlayLooping();
            stream = wavStream;
            player = newPlayer;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[{logLabel}] 再生に失敗しました（呼び出し自体は継続します）: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Stop failures are ignored; the player and stream are always disposed and nulled, so calling
    /// it twice is harmless.
    /// </summary>
    private static void StopLocalTone(ref SoundPlayer? player, ref MemoryStream? stream)
    {
        try { player?.Stop(); } catch { }
        player?.Dispose();
        player = null;
        stream?.Dispose();
        stream = null;
    }

    /// <summary>
    /// 24000 samples make a 3-second loop, but only the first 8000 are filled. The result is 1 s of
    /// warble followed by 2 s of zero samples. The frequency alternates between 527 and 655 Hz
    /// every 200 samples (25 ms), which gives 40 segments in the first second.
    /// </summary>
    private static short[] BuildRingerWarbleSamples()
    {
        const int sampleRate = LocalToneSampleRate;
        const int samplesPerPhase = 200; // 25msごとに周波数を切り替える
        const int totalSamples = 24000; // 3秒で1周期(1秒鳴らして2秒休む)
        var samples = new short[totalSamples];
        double phase = 0;
        for (var i = 0; i < sampleRate; i++)
        {
            var freq = (i / samplesPerPhase) % 2 == 0 ? 527 : 655;
            // The phase accumulates across segments rather than restarting, so each frequency
            // switch continues the waveform without a jump.
            phase += 2 * Math.PI * freq / sampleRate;
            if (phase > 2 * Math.PI)
            {
                phase -= 2 * Math.PI;
            }
            samples[i] = (short)(Math.Sin(phase) * 8000);
        }
        return samples;
    }

    /// <summary>
    /// Builds a 44-byte PCM WAV header followed by the samples in BinaryWriter's little-endian
    /// order. For example, 8000 samples give a data length of 16000, a RIFF size of 16036 and 16044
    /// bytes in all.
    /// </summary>
    private static byte[] WrapPcmAsWav(short[] samples)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            var dataLength = samples.Length * 2;
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataLength);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16); // fmt chunk size
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(LocalToneSampleRate);
            writer.Write(LocalToneSampleRate * 2); // byte rate
            writer.Write((short)2); // block align
            writer.Write((short)16); // bits per sample
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
            foreach (var sample in samples)
            {
                writer.Write(sample);
            }
        }
        return stream.ToArray();
    }

    /// <summary>着信の表示用情報(着番号表示, 発信者番号, 発信者の詳細)。</summary>
    public event Action<string, string, string>? OnIncomingCallInfo;

    /// <summary>模擬番号宛の着信を、PBXへの折り返し着信として送り返し、両呼が成立したら音声を中継する。</summary>
    private async Task HandleSelfDialLoopbackAsync(SIPRequest inviteRequest, string dialedNumber, string callerFromUri, string? callerIdHeader, CallerIdRequest callerIdRequest = CallerIdRequest.Default)
    {
        // A withhold request replaces the caller with the anonymous From and sends Privacy: id
        // instead of the original identity header.
        if (callerIdRequest == CallerIdRequest.Withhold)
        {
            callerFromUri = AnonymousFromUri;
            callerIdHeader = "Privacy: id";
        }

        // The limit and registrar checks run before channel acquisition, so those rejections hold
        // no channels.
        if (LoopbackSessionCount >= MaxConcurrentLoopbacks)
        {
            OnLog?.Invoke($"[折り返し試験] 同時上限({MaxConcurrentLoopbacks}件)に達しているため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (loopback limit)");
            return;
        }

        var registeredContact = _registrar.RegisteredContact;
        if (registeredContact is null)
        {
            OnLog?.Invoke("[折り返し試験] PBXのREGISTER情報が見つからないため折り返しできません。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.ServiceUnavailable, null);
            return;
        }

        // Two channels are taken atomically; EndLoopbackSession releases exactly
        // LoopbackChannelCost, so the pair is always returned together.
        if (!_channels.TryAcquire(LoopbackChannelCost))
        {
            OnLog?.Invoke($"[折り返し試験] 契約チャンネル数({_channels.Capacity}ch)に空きが無いため話中(BT)を返します" +
                $"（使用中: {_channels.InUse}ch、折り返しには{LoopbackChannelCost}ch必要）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        LogChannelUsage();
        var session = new LoopbackSession(
            new SIPUserAgent(_sipTransport, null), // 元の発信側(シミュレーターが着信側)
            new SIPUserAgent(_sipTransport, null)  // 折り返し先(シミュレーターが発信側)
        );
        lock (_loopbackLock)
        {
            // Id assignment and insertion share one lock, so ids are unique and the count seen by
            // the limit check includes this session.
            session.Id = ++_loopbackSequence;
            _loopbackSessions.Add(session);
        }
        OnLog?.Invoke($"{session.Label} {dialedNumber} は自局番号のため、折り返し着信としてPBXへ送り返します。");

        // Each handler ends the whole session; the Closed guard in EndLoopbackSession makes the
        // echo from the other leg's hangup a no-op.
        session.Leg1Agent.ServerCallCancelled += (_, _) =>
            EndLoopbackSession(session, "発信元が応答前に呼を取り消したため、折り返し先の呼び出しも取り消しました。");
        session.Leg1Agent.OnCallHungup += _ =>
            EndLoopbackSession(session, "発信元(PBX発信側)が切断したため、折り返し先も切断しました。");
        session.Leg2Agent.OnCallHungup += _ =>
            EndLoopbackSession(session, "折り返し先(PBX着信側)が切断したため、発信元も切断しました。");
        SIPResponseStatusCodesEnum? leg2FailureStatus = null;
        // Records the failure status of leg 2 so that a 486 from the PBX can be passed back to the
        // original caller.
        session.Leg2Agent.ClientCallFailed += (_, _, resp) => leg2FailureStatus = resp?.Status;

        var serverUserAgent = session.Leg1Agent.AcceptCall(inviteRequest);
        bool established = false;
        try
        {
            // 折り返し先の呼び出し中は、元の発信へ早期メディアで呼び出し音を送る。
            var offer = SDP.ParseSDPDescription(inviteRequest.Body!);
            var earlyMedia = CreateEarlyMediaSession(RtpBindAddress(_config));
            earlyMedia.SetRemoteDescription(SdpType.offer, offer);
            var earlyAnswerSdp = earlyMedia.CreateAnswer(null);
            // A CANCEL before ringing is handled by returning; the finally block then ends the
            // session and frees both channels.
            if (IsCancelledBeforeAnswer(serverUserAgent, earlyMedia))
            {
                return;
            }

            session.EarlyMedia = earlyMedia;
            await earlyMedia.Start();
            await SendRingingAsync(serverUserAgent, earlyAnswerSdp.ToString());
            OnLog?.Invoke($"{session.Label} 折り返し先(PBX着信側)への発信中、呼び出し音を送出します。");

            {
                // The call back is addressed to the matched full number at the SIP domain and also
                // carries it in P-Called-Party-ID.
                var toHeader = $"<sip:{dialedNumber}@{_config.DhcpSipDomain}>";
                var calledPartyHeader = $"P-Called-Party-ID: {toHeader}";
                var customHeaders = BuildOutboundSessionTimerHeaders(calledPartyHeader);
                if (callerIdHeader is not null)
                {
                    customHeaders.Add(callerIdHeader);
                }
                // Each bridge is the other's Peer, so audio received on one leg is sent out on the
                // other.
                var bridgeLeg1 = new RtpAudioBridge();
                var bridgeLeg2 = new RtpAudioBridge();
                bridgeLeg1.Peer = bridgeLeg2;
                bridgeLeg2.Peer = bridgeLeg1;
                // The leg 2 media exists before leg 1's, because leg 1 is answered only after leg
                // 2 succeeds.
                var loopbackMedia = CreateBridgeMediaSession(bridgeLeg2, RtpBindAddress(_config));
                session.Leg2Media = loopbackMedia;
                var leg2Call = new SIPCallDescriptor(registeredContact.ToString()!, null)
                {
                    To = toHeader,
                    From = callerFromUri,
                    CustomHeaders = customHeaders,
                };
                OnLog?.Invoke($"{session.Label} {dialedNumber} 宛でPBXへ折り返し発信します(発信者表示: {callerFromUri})。");
                // A ring timeout of 60 is passed for the call back to the PBX.
                var leg2Accepted = await session.Leg2Agent.Call(leg2Call, loopbackMedia, 60);
                // Early media stops as soon as leg 2 resolves, either way, which frees its port
                // for leg 1's answer.
                earlyMedia.Close("loopback-resolved");
                session.EarlyMedia = null;
                if (IsCancelledBeforeAnswer(serverUserAgent, loopbackMedia))
                {
                    return;
                }
                if (!leg2Accepted)
                {
                    // Only 486 is mirrored; any other failure or no-answer ends the original call
                    // with 487.
                    if (leg2FailureStatus == SIPResponseStatusCodesEnum.BusyHere)
                    {
                        OnLog?.Invoke($"{session.Label} 折り返し先(PBX着信側)が話中(486)のため、元の発信にも話中を返します。");
                        serverUserAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                    }
                    else
                    {
                        OnLog?.Invoke($"{session.Label} 折り返し先(PBX着信側)が応答しなかったため、元の発信を終了します。");
                        serverUserAgent.Reject(SIPResponseStatusCodesEnum.RequestTerminated, null);
                    }
                    return;
                }

                OnLog?.Invoke($"{session.Label} 折り返し先が応答しました。元の発信(PBX発信側)にも応答を返します(音声はRTPレベルで直接中継します)。");
                // Leg 1 answers on the port advertised in its 180 when it can be bound, otherwise
                // on any port.
                var leg1Media = CreateWithPortFallback(port => CreateBridgeMediaSession(bridgeLeg1, RtpBindAddress(_config), port), AudioPort(earlyAnswerSdp), session.Label);
                session.Leg1Media = leg1Media;
                if (IsCancelledBeforeAnswer(serverUserAgent, leg1Media))
                {
                    return;
                }
                if (!await session.Leg1Agent.Answer(serverUserAgent, leg1Media, BuildSessionTimerAnswerHeaders(inviteRequest), null))
                {
                    return;
                }
                // Once established, the session stays in the list and is ended by a leg hangup or
                // by the operator instead of by the finally block.
                established = true;
                OnLog?.Invoke($"{session.Label} 通話が成立しました(進行中の折り返し: {LoopbackSessionCount}件)。");
                NotifyCallStateChanged();
                return;
            }
        }
        catch (Exception ex)
        {
            // A 500 is attempted only when the original call was not yet answered.
            OnLog?.Invoke($"{session.Label} 折り返し処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
            if (!established)
            {
                TryReject(serverUserAgent, SIPResponseStatusCodesEnum.InternalServerError);
            }
            return;
        }
        finally
        {
            if (!established)
            {
                EndLoopbackSession(session, reason: null);
            }
        }
    }

    /// <summary>
    /// Idempotent teardown: the first caller removes the session, returns both channels, ends both
    /// legs and closes all three media sessions. Later calls from the hangup events this triggers
    /// return at once.
    /// </summary>
    private void EndLoopbackSession(LoopbackSession session, string? reason)
    {
        if (Interlocked.Exchange(ref session.Closed, 1) != 0)
        {
            return; // 二重終了の防止
        }
        lock (_loopbackLock)
        {
            _loopbackSessions.Remove(session);
        }
        _channels.Release(LoopbackChannelCost);
        LogChannelUsage();
        TerminateAgent(session.Leg1Agent);
        TerminateAgent(session.Leg2Agent);
        session.EarlyMedia?.Close("loopback-ended");
        session.Leg1Media?.Close("loopback-ended");
        session.Leg2Media?.Close("loopback-ended");
        if (reason is not null)
        {
            OnLog?.Invoke($"{session.Label} {reason}");
        }
        NotifyCallStateChanged();
    }

    /// <summary>
    /// BYE for an active dialog, CANCEL while calling or ringing, otherwise nothing; any exception
    /// is swallowed so that teardown continues.
    /// </summary>
    private static void TerminateAgent(SIPUserAgent agent)
    {
        try
        {
            if (agent.IsCallActive)
            {
                agent.Hangup();
            }
            else if (agent.IsCalling || agent.IsRinging)
            {
                agent.Cancel();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only a ringback source is attached, with no sink, so RTP received during early media is not
    /// played.
    /// </summary>
    internal static VoIPMediaSession CreateEarlyMediaSession(IPAddress bindAddress, int bindPort = 0)
    {
        var endPoint = new MediaEndPoints { AudioSource = new RingbackToneAudioSource() };
        return new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = endPoint,
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
    }

    /// <summary>
    /// Port of the first audio m-line, or 0 when there is none; 0 makes CreateWithPortFallback bind
    /// an ephemeral port.
    /// </summary>
    internal static int AudioPort(SDP sdp)
        => sdp.Media.FirstOrDefault(m => m.Media == SDPMediaTypesEnum.audio)?.Port ?? 0;

    /// <summary>180で名乗ったポートで応答用のメディアを作る。確保できなければ別のポートで作る。</summary>
    private VoIPMediaSession CreateWithPortFallback(Func<int, VoIPMediaSession> create, int preferredPort, string logPrefix)
    {
        if (preferredPort <= 0)
        {
            return create(0);
        }
        try
        {
            return create(preferredPort);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{logPrefix} 180で名乗ったポート{preferredPort}を確保できなかったため、別のポートで応答します" +
                $"（180のSDPを確定扱いする端末では片通話になります）: {ex.GetType().Name}: {ex.Message}");
            return create(0);
        }
    }

    /// <summary>
    /// A failed final response is only logged, so error paths can always continue to their cleanup.
    /// </summary>
    private void TryReject(SIPServerUserAgent serverUserAgent, SIPResponseStatusCodesEnum status, string? reasonPhrase = null)
    {
        try
        {
            serverUserAgent.Reject(status, reasonPhrase);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[着信] 最終応答({(int)status})を返せませんでした: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// When the INVITE has been cancelled this closes the given session itself, so callers only
    /// need to end their call or session.
    /// </summary>
    private bool IsCancelledBeforeAnswer(SIPServerUserAgent serverUserAgent, VoIPMediaSession mediaSession)
    {
        if (!serverUserAgent.IsCancelled)
        {
            return false;
        }
        OnLog?.Invoke("[着信] 応答準備中に相手が発信を取り消したため、応答をキャンセルしました。");
        mediaSession.Close("cancelled");
        return true;
    }

    /// <summary>
    /// Echoes the INVITE's Session-Expires header line verbatim (for example "Session-Expires:
    /// 1800;refresher=uac"). Without one it answers 300 seconds with the UAS as refresher, and
    /// Require: timer is always included.
    /// </summary>
    private static string[] BuildSessionTimerAnswerHeaders(SIPRequest inviteRequest)
    {
        var sessionExpires = inviteRequest.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("Session-Expires", StringComparison.OrdinalIgnoreCase));
        return [sessionExpires ?? "Session-Expires: 300;refresher=uas", "Require: timer", "Min-SE: 300"];
    }

    /// <summary>
    /// Anonymous callers get a From with the presentation's display name and Privacy: id.
    /// Otherwise, for number 0312345678 and domain d, From is &lt;sip:0312345678@d&gt; and
    /// P-Asserted-Identity lists both the sip form and tel:0312345678;phone-context=d, with
    /// Privacy: none.
    /// </summary>
    internal static (string fromHeader, string[] headers) BuildCallerIdentity(OutboundCallerId caller, string domain)
    {
        if (caller.Anonymous)
        {
            return ($"\"{caller.Presentation.DisplayName()}\" <sip:anonymous@anonymous.invalid>", ["Privacy: id"]);
        }
        var number = caller.Number;
        return ($"<sip:{number}@{domain}>",
            [$"P-Asserted-Identity: \"{number}\"<sip:{number}@{domain}>,\"{number}\"<tel:{number};phone-context={domain}>", "Privacy: none"]);
    }

    /// <summary>
    /// Returns a mutable list so the loopback path can append an identity header after the
    /// called-party header.
    /// </summary>
    private static List<string> BuildOutboundSessionTimerHeaders(params string[] additionalHeaders)
    {
        var headers = new List<string> { "Session-Expires: 300;refresher=uac", "Supported: timer", "Min-SE: 300" };
        headers.AddRange(additionalHeaders);
        return headers;
    }

    /// <summary>着信・通話、または折り返し試験をまとめて終了する。</summary>
    public void Hangup()
    {
        var calls = InboundCalls;
        if (calls.Count > 0)
        {
            OnLog?.Invoke($"[切断] 着信・通話{calls.Count}件をまとめて終了します。");
            foreach (var info in calls)
            {
                // Each hangup removes its call from the live list, but iteration runs over the
                // snapshot taken above.
                HangupInboundCall(info.Id);
            }
            return;
        }

        LoopbackSession[] sessions;
        lock (_loopbackLock)
        {
            sessions = _loopbackSessions.ToArray();
        }
        if (sessions.Length != 0)
        {
            OnLog?.Invoke($"[切断] 進行中の折り返し発着信試験{sessions.Length}件を終了します。");
            foreach (var session in sessions)
            {
                EndLoopbackSession(session, "操作者が切断しました。");
            }
            return;
        }

        var running = new List<string>();
        if (IsVoiceTestCallInProgress)
        {
            running.Add("網→PBX試験発信");
        }
        if (IsFaxTestCallInProgress)
        {
            running.Add("網→PBX試験発信(FAX)");
        }
        if (running.Count > 0)
        {
            OnLog?.Invoke("[切断] " + string.Join("・", running) + "が進行中です。それぞれの行にある専用の「切断」ボタンで終了してください。");
            return;
        }
        OnLog?.Invoke("[切断] 通話中ではありません。");
    }

    /// <summary>送出するSDPを整える(o=のループバックアドレス置換、ptime付与、
    /// telephone-eventの範囲を0-15に、a=mid/a=ssrc行の削除)。</summary>
    private static string? NormalizeOutboundSdp(string? body, SIPHeader header, IPAddress localAddress)
    {
        if (string.IsNullOrEmpty(body) || !body.Contains("m=audio", StringComparison.Ordinal))
        {
            return body;
        }
        var result = Regex.Replace(body, @"(?<=^o=.*IN IP4 )127\.0\.0\.1(?=\r?$)", localAddress.ToString(), RegexOptions.Multiline);
        // For example, "m=audio 5000 RTP/AVP 0 101\r\n" becomes "m=audio 5000 RTP/AVP 0
        // 101\r\na=ptime:20\r\n".
        result = Regex.Replace(result, @"^(m=audio [^\r\n]*)\r?\n", m => m.Groups[1].Value + "\r\na=ptime:20\r\n", RegexOptions.Multiline);
        result = Regex.Replace(result, @"(?<=^a=fmtp:101 )0-16(?=\r?$)", "0-15", RegexOptions.Multiline);
        result = Regex.Replace(result, @"^a=mid:[^\r\n]*\r?\n", string.Empty, RegexOptions.Multiline);
        result = Regex.Replace(result, @"^a=ssrc:[^\r\n]*\r?\n", string.Empty, RegexOptions.Multiline);
        if (!string.Equals(result, body, StringComparison.Ordinal))
        {
            // Content-Length is recomputed as a UTF-8 byte count only when the body changed.
            header.ContentLength = System.Text.Encoding.UTF8.GetByteCount(result);
        }
        return result;
    }

    /// <summary>
    /// Any non-empty body without a Content-Type is labelled as SDP.
    /// </summary>
    private static void EnsureSdpContentType(string? body, SIPHeader header)
    {
        if (!string.IsNullOrEmpty(body) && string.IsNullOrEmpty(header.ContentType))
        {
            header.ContentType = "application/sdp";
        }
    }

    /// <summary>
    /// One entry per listed call: a manually answered inbound call, a fax receive, or an outbound
    /// voice test. Fields touched from both SIP callbacks and UI actions are volatile, and Closed
    /// and Answering are ints so Interlocked can flip them once.
    /// </summary>
    private sealed class InboundCall
    {
        public InboundCall(int id, SIPUserAgent agent, SIPServerUserAgent? serverAgent, SIPRequest? invite,
            FaultScenario scenario, string callerNumber, string dialedNumber)
        {
            Id = id;
            Agent = agent;
            ServerAgent = serverAgent;
            Invite = invite;
            Scenario = scenario;
            CallerNumber = callerNumber;
            DialedNumber = dialedNumber;
        }

        public int Id { get; }
        public SIPUserAgent Agent { get; }
        public SIPServerUserAgent? ServerAgent { get; }
        public SIPRequest? Invite { get; }
        /// <summary>
        /// Set only through CreateOutbound.
        /// </summary>
        public bool Outbound { get; private init; }
        public SIPResponse? FailureResponse { get; set; }
        public bool IsFax { get; init; }
        public T30AudioBridge? FaxBridge { get; set; }
        public string? CallId { get; set; }
        public FaultScenario Scenario { get; }
        public string CallerNumber { get; }
        public string DialedNumber { get; }
        public bool ChannelHeld { get; set; } // チャンネルを確保中
        public VoIPMediaSession? EarlyMedia { get; set; }
        /// <summary>
        /// The port the 180 early media SDP advertised, which the answer tries to reuse.
        /// </summary>
        public int EarlyMediaPort { get; set; }
        public VoIPMediaSession? TalkMedia { get; set; }
        public HoldableAudioEndPoint? AudioSource { get; set; }
        /// <summary>
        /// Only created for the CallDropAfterAnswer scenario; EndInboundCall cancels it.
        /// </summary>
        public CancellationTokenSource? DropCts { get; set; }
        public volatile bool HoldPending;   // 試験発信の応答待ちで「保留予約」中
        public volatile bool RingbackStarted; // 試験発信で相手の呼び出しが始まった
        public volatile InboundCallState State;
        public volatile bool RemoteHeld;    // 相手の保留中
        /// <summary>
        /// 0 while live, 1 once EndInboundCall has started; it is exchanged, never reset.
        /// </summary>
        public int Closed;
        public int Answering;

        /// <summary>
        /// Outbound calls have no ServerAgent or Invite. EndInboundCall routes them to
        /// TerminateAgent, and answer actions refuse them before ServerAgent is touched.
        /// </summary>
        public static InboundCall CreateOutbound(int id, SIPUserAgent agent, string calledNumber, string callerNumber)
            => new(id, agent, null, null, FaultScenario.Normal, callerNumber, calledNumber) { Outbound = true };

        /// <summary>
        /// FAX takes precedence over direction in the label, then outbound, then a plain inbound
        /// label.
        /// </summary>
        public string Label => IsFax ? $"[FAX受信#{Id}]" : Outbound ? $"[網→PBX試験発信#{Id}]" : $"[着信#{Id}]";

        public InboundCallInfo ToInfo() =>
            new(Id, CallerNumber, DialedNumber, State, RemoteHeld, Outbound, HoldPending, IsFax);
    }

    /// <summary>
    /// State for one bridged loopback: both agents, the three media sessions that may need closing,
    /// and an id assigned under _loopbackLock.
    /// </summary>
    private sealed class LoopbackSession
    {
        /// <summary>
        /// 0 while live, 1 once EndLoopbackSession has run.
        /// </summary>
        public int Closed;

        public LoopbackSession(SIPUserAgent leg1Agent, SIPUserAgent leg2Agent)
        {
            Leg1Agent = leg1Agent;
            Leg2Agent = leg2Agent;
        }

        public int Id { get; set; }
        public SIPUserAgent Leg1Agent { get; }
        public SIPUserAgent Leg2Agent { get; }
        public VoIPMediaSession? EarlyMedia { get; set; }
        public VoIPMediaSession? Leg1Media { get; set; }
        public VoIPMediaSession? Leg2Media { get; set; }
        public string Label => $"[折り返し試験#{Id}]";
    }

    /// <summary>
    /// Calling is the first member, so a new leg starts in Calling before any handler changes its
    /// state.
    /// </summary>
    private enum ConcurrentCallLegState
    {
        Calling,
        Ringing,
        Answered,
        Busy,
        Failed,
    }

    /// <summary>
    /// Pairs a capacity-test call's agent and media so the final loop can end and close every leg.
    /// </summary>
    private sealed class ConcurrentCallLeg
    {
        public required SIPUserAgent Agent { get; init; }
        public required VoIPMediaSession Media { get; init; }
        public ConcurrentCallLegState State { get; set; }
    }

    public Task RunConcurrentCallCapacityTestAsync(string calledNumber, string callerNumber, TimeSpan holdAfterBusyDuration, CancellationToken cancellationToken)
        => RunConcurrentCallCapacityTestAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify), holdAfterBusyDuration, cancellationToken);

    /// <summary>網→PBX試験発信を約1秒間隔で順次発信し、話中が返るまでに受理された同時着信数を確認する。</summary>
    public async Task RunConcurrentCallCapacityTestAsync(string calledNumber, OutboundCallerId caller, TimeSpan holdAfterBusyDuration, CancellationToken cancellationToken)
    {
        if (IsCallActive)
        {
            OnLog?.Invoke("[同時着信試験] 既に別の通話/試験が進行中のため開始できません。");
            return;
        }

        var registeredContact = _registrar.RegisteredContact;
        if (registeredContact is null)
        {
            OnLog?.Invoke("[同時着信試験] PBXがまだREGISTERしていないため発信できません。");
            return;
        }

        _concurrentTestRunning = true;
        var legs = new List<ConcurrentCallLeg>();
        var busyDetected = false;
        var acquiredChannels = 0;
        // Null tells subscribers a new test has started, before any result exists.
        OnConcurrentTestResult?.Invoke(null);
        OnLog?.Invoke($"[同時着信試験] {calledNumber} 宛へ約1秒間隔で発信を開始します(最大50本)。");

        var remoteUri = registeredContact.ToString()!;
        var domain = _config.DhcpSipDomain;
        var toHeader = $"<sip:{calledNumber}@{domain}>";

        try
        {
            // busyDetected is set by a leg's failure handler and read here once per iteration, so
            // the leg after a 486 may already be dialed before the loop notices.
            while (!busyDetected && legs.Count < 50 && !cancellationToken.IsCancellationRequested)
            {
                if (!_channels.TryAcquire(1))
                {
                    OnLog?.Invoke($"[同時着信試験] 契約チャンネル数({_channels.Capacity}ch)の上限に達したため発信を停止します" +
                        $"（この本数はPBX側の上限ではなく、設定した契約チャンネル数による制限です）。");
                    break;
                }
                acquiredChannels++;

                var agent = new SIPUserAgent(_sipTransport, null);
                var media = CreateConcurrentTestMediaSession(RtpBindAddress(_config));
                var leg = new ConcurrentCallLeg { Agent = agent, Media = media };
                // Numbers are 1-based and fixed when the leg is created, for log messages.
                var legNumber = legs.Count + 1;
                legs.Add(leg);

                agent.ClientCallRinging += (_, _) =>
                {
                    if (leg.State == ConcurrentCallLegState.Calling)
                    {
                        leg.State = ConcurrentCallLegState.Ringing;
                        OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 呼び出し中(RBT)。");
                    }
                };
                agent.ClientCallAnswered += (_, _) =>
                {
                    leg.State = ConcurrentCallLegState.Answered;
                    OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 応答(通話中)。");
                };
                // Only 486 counts as busy and stops new dials; any other failure just marks that
                // leg Failed.
                agent.ClientCallFailed += (_, err, failureResponse) =>
                {
                    if (failureResponse is not null && failureResponse.Status == SIPResponseStatusCodesEnum.BusyHere)
                    {
                        leg.State = ConcurrentCallLegState.Busy;
                        if (!busyDetected)
                        {
                            busyDetected = true;
                            OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 話中(BT)を検出しました。新規発信を停止します。");
                        }
                    }
                    else
                    {
                        leg.State = ConcurrentCallLegState.Failed;
                        OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 失敗({err})。");
                    }
                };

                var (callerIdentity, callerHeaders) = BuildCallerIdentity(caller, domain);
                var callDescriptor = new SIPCallDescriptor(remoteUri, null)
                {
                    To = toHeader,
                    From = callerIdentity,
                    CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {toHeader}", .. callerHeaders]),
                };
                // Not awaited: each leg dials concurrently and reports only through the handlers
                // above.
                _ = PlaceConcurrentTestLegAsync(agent, callDescriptor, media, legNumber);

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Counts are taken when the loop ends. For example, 5 legs with 3 Ringing, 1 Answered
            // and 1 Busy give 4 accepted; legs still in Calling count as not accepted.
            var ringingCount = legs.Count(l => l.State == ConcurrentCallLegState.Ringing);
            var answeredCount = legs.Count(l => l.State == ConcurrentCallLegState.Answered);
            var acceptedCount = ringingCount + answeredCount;
            OnLog?.Invoke($"[同時着信試験] 発信数: {legs.Count}本、うち受理(RBT+通話中): {acceptedCount}本 " +
                $"(RBT: {ringingCount}本、通話中: {answeredCount}本)。");
            OnConcurrentTestResult?.Invoke(acceptedCount);

            if (holdAfterBusyDuration > TimeSpan.Zero)
            {
                OnLog?.Invoke($"[同時着信試験] {holdAfterBusyDuration.TotalSeconds:0}秒間、現在の状態を保持します。");
                try
                {
                    // Cancelling during this hold skips straight to teardown.
                    await Task.Delay(holdAfterBusyDuration, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // 保持待ち中に切断された場合は、すぐ終了処理へ進む
                }
            }
        }
        finally
        {
            OnLog?.Invoke("[同時着信試験] 全レグを切断します。");
            foreach (var leg in legs)
            {
                try
                {
                    // Same choice as TerminateAgent: BYE when active, CANCEL while calling or
                    // ringing.
                    if (leg.Agent.IsCallActive)
                    {
                        leg.Agent.Hangup();
                    }
                    else if (leg.Agent.IsCalling || leg.Agent.IsRinging)
                    {
                        leg.Agent.Cancel();
                    }
                }
                catch
                {
                }
                finally
                {
                    // Media is closed for every leg, even when ending its call threw.
                    leg.Media.Close("concurrent-test-ended");
                }
            }
            // Releases exactly the number acquired in the loop, whatever state each leg reached.
            _channels.Release(acquiredChannels);
            LogChannelUsage();
            _concurrentTestRunning = false;
            OnLog?.Invoke("[同時着信試験] 終了しました。");
        }
    }

    /// <summary>同時着信試験の1本の発信。例外はログに残す。</summary>
    private async Task PlaceConcurrentTestLegAsync(SIPUserAgent agent, SIPCallDescriptor callDescriptor, VoIPMediaSession media, int legNumber)
    {
        try
        {
            await agent.Call(callDescriptor, media, 120);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[同時着信試験] {legNumber}本目の発信中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a generated sine wave with no sink, so each leg carries audio without opening any
    /// device.
    /// </summary>
    private static VoIPMediaSession CreateConcurrentTestMediaSession(IPAddress bindAddress)
    {
        var audioSource = new AudioExtrasSource(new AudioEncoder(includeOpus: false), new AudioSourceOptions
        {
            AudioSource = AudioSourcesEnum.SineWave,
        });
        var endPoint = new MediaEndPoints { AudioSource = audioSource };
        return new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = endPoint,
            BindAddress = bindAddress
        });
    }

    /// <summary>待受けアドレスが特定のアドレスならRTPもそこで待ち受ける(未指定・Anyなら null)。</summary>
    internal static IPAddress? RtpBindAddress(SimulatorConfig config)
        => IPAddress.TryParse(config.ListenAddress, out var address) && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)
            ? address
            : null;

    /// <summary>INVITEのRequest-URIから着番号(ユーザ部分)を返す。tel URI・SIP URIのどちらにも対応する。</summary>
    private static string ExtractDialedNumber(SIPURI? uri)
    {
        if (uri is null)
        {
            return "(不明)";
        }
        var text = uri.ToString();
        var telMatch = Regex.Match(text, @"^(?:tel|sips?):([^@;]+)", RegexOptions.IgnoreCase);
        return telMatch.Success ? telMatch.Groups[1].Value : (uri.User ?? "(不明)");
    }

    /// <summary>発信者番号を P-Preferred-Identity/P-Asserted-Identity ヘッダー(無ければFrom)から取り出す。</summary>
    private static string ExtractCallerNumber(string fromUri, string? callerIdHeader)
    {
        var telMatch = Regex.Match(callerIdHeader ?? fromUri, @"(?:tel|sips?):([^@;>\s]+)", RegexOptions.IgnoreCase);
        return telMatch.Success ? telMatch.Groups[1].Value : fromUri;
    }
}
