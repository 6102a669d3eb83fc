// TEMPORARY COMPILE SKELETON of the SIPSorcery stand-in (issue 3 replaces it with working code).
using System.Net;

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum { PCMU, PCMA, G722, G729, GSM, OPUS, L16, PCM_S16LE }
    public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000 }
    public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
    public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    public delegate void SourceErrorDelegate(string errorMessage);

    public struct AudioFormat
    {
        public AudioCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }
        public int ChannelCount { get; }
        public string? Parameters { get; }
        public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate = 8000, int channelCount = 1, string? parameters = null)
        { Codec = codec; FormatID = formatID; ClockRate = clockRate; ChannelCount = channelCount; Parameters = parameters; }
    }

    public class EncodedAudioFrame
    {
        public int Index { get; }
        public AudioFormat AudioFormat { get; }
        public uint DurationMilliSeconds { get; }
        public byte[] EncodedAudio { get; }
        public EncodedAudioFrame(int index, AudioFormat audioFormat, uint durationMilliSeconds, byte[] encodedAudio)
        { Index = index; AudioFormat = audioFormat; DurationMilliSeconds = durationMilliSeconds; EncodedAudio = encodedAudio; }
    }

    public interface IAudioSource
    {
        event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
        event RawAudioSampleDelegate? OnAudioSourceRawSample;
        event SourceErrorDelegate? OnAudioSourceError;
        List<AudioFormat> GetAudioSourceFormats();
        void SetAudioSourceFormat(AudioFormat audioFormat);
        void RestrictFormats(Func<AudioFormat, bool> filter);
        void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
        bool IsAudioSourcePaused();
        bool HasEncodedAudioSubscribers();
        Task StartAudio();
        Task CloseAudio();
        Task PauseAudio();
        Task ResumeAudio();
    }

    public interface IAudioSink
    {
        event SourceErrorDelegate? OnAudioSinkError;
        List<AudioFormat> GetAudioSinkFormats();
        void SetAudioSinkFormat(AudioFormat audioFormat);
        void RestrictFormats(Func<AudioFormat, bool> filter);
        void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
        void GotEncodedMediaFrame(EncodedAudioFrame frame);
        Task StartAudioSink();
        Task CloseAudioSink();
        Task PauseAudioSink();
        Task ResumeAudioSink();
    }

    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }
}

namespace SIPSorcery.SIP
{
    public enum SIPMethodsEnum { NONE, UNKNOWN, REGISTER, INVITE, BYE, ACK, CANCEL, OPTIONS, INFO, NOTIFY, SUBSCRIBE, PUBLISH, PING, REFER, MESSAGE, PRACK, UPDATE }
    public enum SIPSchemesEnum { sip, sips, tel }
    public enum SIPResponseStatusCodesEnum
    {
        None = 0, Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Unauthorised = 401,
        RequestTerminated = 487, BusyHere = 486, InternalServerError = 500, ServiceUnavailable = 503,
    }
    public class SIPEndPoint { }
    public class SIPURI
    {
        public SIPSchemesEnum Scheme { get; set; }
        public string User { get; set; } = "";
        public string Host { get; set; } = "";
    }
    public class SIPFromHeader { public SIPURI? FromURI { get; set; } public string? FromTag { get; set; } }
    public class SIPToHeader { public SIPURI? ToURI { get; set; } public string? ToTag { get; set; } }
    public class SIPContactHeader { public SIPURI? ContactURI { get; set; } public long Expires { get; set; } = -1; }
    public class SIPHeader
    {
        public SIPFromHeader? From { get; set; }
        public SIPToHeader? To { get; set; }
        public List<SIPContactHeader> Contact { get; set; } = new();
        public long Expires { get; set; } = -1;
        public string? CallId { get; set; }
        public List<string> UnknownHeaders { get; set; } = new();
        public int ContentLength { get; set; }
        public string? ContentType { get; set; }
        public string? Allow { get; set; }
    }
    public class SIPRequest
    {
        public SIPMethodsEnum Method { get; set; }
        public SIPURI? URI { get; set; }
        public SIPHeader Header { get; set; } = new();
        public string? Body { get; set; }
    }
    public class SIPResponse
    {
        public SIPHeader Header { get; set; } = new();
        public string? Body { get; set; }
        public SIPResponseStatusCodesEnum Status { get; set; }
        public int StatusCode { get; set; }
        public string? ReasonPhrase { get; set; }
        public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase) => throw new NotImplementedException();
    }
    public class SIPDialogue { }
    public class SIPUDPChannel
    {
        public SIPUDPChannel(IPAddress address, int port) => throw new NotImplementedException();
        public void Close() { }
    }
    public class SIPTransport
    {
        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
        public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
        public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;
        public void AddSIPChannel(SIPUDPChannel channel) => throw new NotImplementedException();
        public void RemoveSIPChannel(SIPUDPChannel channel) => throw new NotImplementedException();
        public Task SendResponseAsync(SIPResponse response) => throw new NotImplementedException();
        public void Shutdown() { }
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video, application }
    public class SDPMediaAnnouncement { public SDPMediaTypesEnum Media { get; set; } public int Port { get; set; } }
    public class SDP
    {
        public List<SDPMediaAnnouncement> Media { get; set; } = new();
        public static SDP ParseSDPDescription(string sdp) => throw new NotImplementedException();
    }
    public class RTCPSession { public int NoActivityTimeoutMilliseconds { get; set; } }
}

namespace SIPSorcery.SIP.App
{
    using SIPSorcery.Media;
    using SIPSorcery.Net;

    public enum SdpType { offer, answer }
    public delegate void SIPCallResponseDelegate(ISIPClientUserAgent uac, SIPResponse sipResponse);
    public interface ISIPClientUserAgent { }
    public interface ISIPServerUserAgent { }
    public class UASInviteTransaction { public string LocalTag { get; set; } = ""; }
    public class SIPServerUserAgent : ISIPServerUserAgent
    {
        public bool IsCancelled { get; }
        public SIPRequest? CallRequest { get; }
        public UASInviteTransaction ClientTransaction { get; } = new();
        public void Reject(SIPResponseStatusCodesEnum status, string? reason) => throw new NotImplementedException();
    }
    public class SIPCallDescriptor
    {
        public SIPCallDescriptor(string uri, string? content) { }
        public string? To { get; set; }
        public string? From { get; set; }
        public List<string> CustomHeaders { get; set; } = new();
    }
    public class SIPUserAgent
    {
        public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy) { }
        public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
        public event SIPCallResponseDelegate? ClientCallRinging;
        public event SIPCallResponseDelegate? ClientCallAnswered;
        public event Action<ISIPClientUserAgent, string, SIPResponse?>? ClientCallFailed;
        public event Action<SIPDialogue>? OnCallHungup;
        public event Action? RemotePutOnHold;
        public event Action? RemoteTookOffHold;
        public event Action<ISIPServerUserAgent, SIPRequest?>? ServerCallCancelled;
        public bool IsCallActive { get; }
        public bool IsCalling { get; }
        public bool IsRinging { get; }
        public SIPServerUserAgent AcceptCall(SIPRequest invite) => throw new NotImplementedException();
        public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession media, string[]? customHeaders, object? extra) => throw new NotImplementedException();
        public Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession media, int ringTimeout = 0) => throw new NotImplementedException();
        public void Hangup() { }
        public void Cancel() { }
        public void PutOnHold() { }
        public void TakeOffHold() { }
    }
}

namespace SIPSorcery.Media
{
    using SIPSorcery.Net;
    using SIPSorcery.SIP.App;
    using SIPSorceryMedia.Abstractions;

    public class AudioEncoder
    {
        public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false) { }
        public byte[] EncodeAudio(short[] pcm, AudioFormat format) => throw new NotImplementedException();
        public short[] DecodeAudio(byte[] encoded, AudioFormat format) => throw new NotImplementedException();
    }
    public enum AudioSourcesEnum { None, Silence, WhiteNoise, SineWave, PinkNoise, Music }
    public class AudioSourceOptions { public AudioSourcesEnum AudioSource { get; set; } }
    public class AudioExtrasSource : IAudioSource
    {
        public AudioExtrasSource(AudioEncoder encoder, AudioSourceOptions options) { }
        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
        public event RawAudioSampleDelegate? OnAudioSourceRawSample;
        public event SourceErrorDelegate? OnAudioSourceError;
        public List<AudioFormat> GetAudioSourceFormats() => throw new NotImplementedException();
        public void SetAudioSourceFormat(AudioFormat audioFormat) { }
        public void RestrictFormats(Func<AudioFormat, bool> filter) { }
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
        public bool IsAudioSourcePaused() => false;
        public bool HasEncodedAudioSubscribers() => false;
        public Task StartAudio() => Task.CompletedTask;
        public Task CloseAudio() => Task.CompletedTask;
        public Task PauseAudio() => Task.CompletedTask;
        public Task ResumeAudio() => Task.CompletedTask;
    }
    public class VoIPMediaSessionConfig
    {
        public MediaEndPoints? MediaEndPoint { get; set; }
        public IPAddress? BindAddress { get; set; }
        public int BindPort { get; set; }
    }
    public class VoIPMediaSession
    {
        public VoIPMediaSession(VoIPMediaSessionConfig config) => throw new NotImplementedException();
        public event Action? OnStarted;
        public RTCPSession? AudioRtcpSession { get; }
        public void SetRemoteDescription(SdpType type, SDP sdp) => throw new NotImplementedException();
        public SDP CreateAnswer(IPAddress? connectionAddress) => throw new NotImplementedException();
        public Task Start() => throw new NotImplementedException();
        public void Close(string reason) { }
    }
}

namespace SIPSorceryMedia.Windows
{
    using SIPSorcery.Media;
    using SIPSorceryMedia.Abstractions;

    public class WindowsAudioEndPoint : IAudioSource, IAudioSink
    {
        public WindowsAudioEndPoint(AudioEncoder encoder, int audioOutDeviceIndex = -1, int audioInDeviceIndex = -1, bool disableSource = false, bool disableSink = false) { }
        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
        public event RawAudioSampleDelegate? OnAudioSourceRawSample;
        public event SourceErrorDelegate? OnAudioSourceError;
        public event SourceErrorDelegate? OnAudioSinkError;
        public MediaEndPoints ToMediaEndPoints() => new() { AudioSource = this, AudioSink = this };
        public List<AudioFormat> GetAudioSourceFormats() => throw new NotImplementedException();
        public void SetAudioSourceFormat(AudioFormat audioFormat) { }
        public void RestrictFormats(Func<AudioFormat, bool> filter) { }
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
        public bool IsAudioSourcePaused() => false;
        public bool HasEncodedAudioSubscribers() => false;
        public Task StartAudio() => Task.CompletedTask;
        public Task CloseAudio() => Task.CompletedTask;
        public Task PauseAudio() => Task.CompletedTask;
        public Task ResumeAudio() => Task.CompletedTask;
        public List<AudioFormat> GetAudioSinkFormats() => throw new NotImplementedException();
        public void SetAudioSinkFormat(AudioFormat audioFormat) { }
        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload) { }
        public void GotEncodedMediaFrame(EncodedAudioFrame frame) { }
        public Task StartAudioSink() => Task.CompletedTask;
        public Task CloseAudioSink() => Task.CompletedTask;
        public Task PauseAudioSink() => Task.CompletedTask;
        public Task ResumeAudioSink() => Task.CompletedTask;
    }
}
