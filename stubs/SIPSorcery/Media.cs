// Stand-in for SIPSorcery (SIPSorcery.Media): written from its callers in this repository, not
// from SIPSorcery's own code. G.711 mu-law, a generated audio source, and an RTP session over UDP
// that negotiates PCMU and telephone-event by SDP offer/answer.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>G.711 mu-law (PCMU) encoding and decoding.</summary>
public class AudioEncoder
{
    private const int Bias = 0x84, Clip = 32635;

    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false) { }

    /// <summary>
    /// The format is not looked at, so every sample is mu-law coded, while SIPSorcery's
    /// AudioEncoder picks the codec from the format's Codec.
    /// </summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format) => pcm.Select(Encode).ToArray();

    public short[] DecodeAudio(byte[] encoded, AudioFormat format) => encoded.Select(Decode).ToArray();

    private static byte Encode(short value)
    {
        int sample = value;
        var sign = sample < 0 ? 0x80 : 0;
        sample = Math.Min(Math.Abs(sample), Clip) + Bias;
        var exponent = 7;
        for (var mask = 0x4000; (sample & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        var mantissa = (sample >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short Decode(byte value)
    {
        var u = ~value & 0xFF;
        var sample = ((((u & 0x0F) << 3) + Bias) << ((u >> 4) & 7)) - Bias;
        return (short)((u & 0x80) != 0 ? -sample : sample);
    }
}

public enum AudioSourcesEnum { None, Silence, SineWave }

public class AudioSourceOptions
{
    public AudioSourcesEnum AudioSource { get; set; }
}

/// <summary>A generated source: 20 ms PCMU frames of silence or a 440 Hz tone while started.</summary>
public class AudioExtrasSource : IAudioSource
{
    private const int SampleRate = 8000, FrameMilliseconds = 20, FrameSamples = SampleRate * FrameMilliseconds / 1000;
    private static readonly AudioFormat Pcmu = new(AudioCodecsEnum.PCMU, 0, SampleRate);
    private readonly AudioEncoder _encoder;
    private readonly AudioSourcesEnum _kind;
    private List<AudioFormat> _formats = [Pcmu];
    private Timer? _timer;
    private long _sampleIndex;
    private volatile bool _paused;

    public AudioExtrasSource(AudioEncoder encoder, AudioSourceOptions options)
    {
        _encoder = encoder;
        _kind = options.AudioSource;
    }

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample { add { } remove { } }
    public event SourceErrorDelegate? OnAudioSourceError { add { } remove { } }

    public List<AudioFormat> GetAudioSourceFormats() => [.. _formats];
    /// <summary>
    /// The format asked for is ignored and frames stay PCMU at 8000 Hz, while SIPSorcery's
    /// AudioExtrasSource switches its encoding to the format set here.
    /// </summary>
    public void SetAudioSourceFormat(AudioFormat audioFormat) { }
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _formats = _formats.Where(filter).ToList();
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
    public bool IsAudioSourcePaused() => _paused;
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public Task StartAudio()
    {
        if (_kind != AudioSourcesEnum.None) _timer ??= new Timer(_ => SendFrame(), null, 0, FrameMilliseconds);
        return Task.CompletedTask;
    }

    public Task CloseAudio()
    {
        _timer?.Dispose();
        _timer = null;
        return Task.CompletedTask;
    }

    public Task PauseAudio() { _paused = true; return Task.CompletedTask; }
    public Task ResumeAudio() { _paused = false; return Task.CompletedTask; }

    private void SendFrame()
    {
        if (_paused || !HasEncodedAudioSubscribers()) return;
        var pcm = new short[FrameSamples];
        if (_kind == AudioSourcesEnum.SineWave)
        {
            for (var i = 0; i < FrameSamples; i++, _sampleIndex++)
                pcm[i] = (short)(Math.Sin(2 * Math.PI * 440 * _sampleIndex / SampleRate) * 8000);
        }
        var encoded = _encoder.EncodeAudio(pcm, Pcmu);
        OnAudioSourceEncodedSample?.Invoke(FrameSamples, encoded);
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, Pcmu, FrameMilliseconds, encoded));
    }
}

public class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public IPAddress? BindAddress { get; set; }
    public int BindPort { get; set; }
}

/// <summary>
/// One audio stream over one UDP RTP socket: the source's encoded samples go out as RTP to the
/// address and port of the remote SDP, and received RTP goes to the sink.
/// </summary>
public class VoIPMediaSession
{
    private const int PcmuPayloadType = 0, TelephoneEventPayloadType = 101;
    private static readonly AudioFormat Pcmu = new(AudioCodecsEnum.PCMU, PcmuPayloadType);
    private readonly UdpClient _socket;
    private readonly IAudioSource? _source;
    private readonly IAudioSink? _sink;
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private readonly long _sessionId = Random.Shared.NextInt64(1, int.MaxValue);
    private int _version;
    private IPEndPoint? _remote;
    private IPAddress? _remoteAddress;
    private int _eventPayloadType = TelephoneEventPayloadType;
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private bool _marker = true;
    private bool _started;
    private int _closed;
    /// <summary>The direction this side offers; a hold offers sendonly.</summary>
    internal string LocalDirection = "sendrecv";
    /// <summary>The direction this side last declared, offer or answer; RTP is sent only when it includes send.</summary>
    private string _direction = "sendrecv";

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _socket = new UdpClient(new IPEndPoint(config.BindAddress ?? IPAddress.Any, config.BindPort));
        _source = config.MediaEndPoint?.AudioSource;
        _sink = config.MediaEndPoint?.AudioSink;
        if (_source is not null) _source.OnAudioSourceEncodedSample += SendRtp;
    }

    public event Action? OnStarted;
    /// <summary>
    /// This only holds the inactivity setting, which this stub never reads, and no RTCP is sent or
    /// read; SIPSorcery's RTCP session sends reports and raises a timeout after that long without
    /// activity.
    /// </summary>
    public RTCPSession AudioRtcpSession { get; } = new();

    private int LocalPort => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    /// <summary>The address to put in c= and o=: the bound one, or the local address toward the peer.</summary>
    private IPAddress LocalAddress()
    {
        var bound = ((IPEndPoint)_socket.Client.LocalEndPoint!).Address;
        if (!bound.Equals(IPAddress.Any)) return bound;
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(_remoteAddress ?? IPAddress.Parse("192.0.2.1"), 9);
            return ((IPEndPoint)probe.LocalEndPoint!).Address;
        }
        catch (SocketException)
        {
            return IPAddress.Loopback;
        }
    }

    private SDP LocalDescription(SDPMediaAnnouncement media) => new()
    {
        ConnectionAddress = LocalAddress().ToString(),
        SessionId = _sessionId,
        Version = _version++,
        Media = [media],
    };

    /// <summary>Offer: PCMU and telephone-event 0-16 in the direction of LocalDirection.</summary>
    internal SDP CreateOffer()
    {
        var media = new SDPMediaAnnouncement { Port = LocalPort, Direction = _direction = LocalDirection, Formats = [PcmuPayloadType, TelephoneEventPayloadType] };
        media.Rtpmap[TelephoneEventPayloadType] = "telephone-event/8000";
        media.Fmtp[TelephoneEventPayloadType] = "0-16";
        return LocalDescription(media);
    }

    /// <summary>Answer to the remote offer: only PCMU and telephone-event if offered, and the matching direction.</summary>
    public SDP CreateAnswer(IPAddress? connectionAddress)
    {
        // connectionAddress is not used, and c= always comes from LocalAddress, while SIPSorcery's
        // CreateAnswer writes the given address into the answer when one is passed.
        var offer = _remoteOffer ?? throw new InvalidOperationException("No remote offer.");
        var media = new SDPMediaAnnouncement { Port = LocalPort };
        foreach (var pt in offer.Formats)
        {
            var encoding = offer.Encoding(pt);
            if (pt == PcmuPayloadType && encoding.StartsWith("PCMU/8000", StringComparison.OrdinalIgnoreCase)) media.Formats.Add(pt);
            else if (encoding.StartsWith("telephone-event/8000", StringComparison.OrdinalIgnoreCase))
            {
                media.Formats.Add(pt);
                media.Rtpmap[pt] = encoding;
                if (offer.Fmtp.TryGetValue(pt, out var fmtp)) media.Fmtp[pt] = fmtp;
                _eventPayloadType = pt;
            }
        }
        if (!media.Formats.Contains(PcmuPayloadType)) throw new InvalidOperationException("The offer has no PCMU audio.");
        media.Direction = _direction = offer.Direction switch { "sendonly" => "recvonly", "recvonly" => "sendonly", "inactive" => "inactive", _ => "sendrecv" };
        return LocalDescription(media);
    }

    private SDPMediaAnnouncement? _remoteOffer;

    /// <summary>Takes the remote address and port; an offer is kept for CreateAnswer.</summary>
    public void SetRemoteDescription(SdpType type, SDP sdp)
    {
        // Only the first audio m-line is taken, and problems throw, where SIPSorcery's
        // SetRemoteDescription returns a SetDescriptionResultEnum.
        var media = sdp.Media.FirstOrDefault() ?? throw new InvalidOperationException("The SDP has no audio.");
        _remoteAddress = IPAddress.Parse(sdp.ConnectionAddress);
        _remote = media.Port == 0 || _remoteAddress.Equals(IPAddress.Any) ? null : new IPEndPoint(_remoteAddress, media.Port);
        if (type == SdpType.offer) _remoteOffer = media;
        else _eventPayloadType = media.Formats.FirstOrDefault(pt => media.Encoding(pt).StartsWith("telephone-event", StringComparison.OrdinalIgnoreCase), TelephoneEventPayloadType);
        _source?.SetAudioSourceFormat(Pcmu);
        _sink?.SetAudioSinkFormat(Pcmu);
    }

    public async Task Start()
    {
        if (_started || _closed != 0) return;
        _started = true;
        new Thread(Receive) { IsBackground = true, Name = "RTP " + LocalPort }.Start();
        if (_source is not null) await _source.StartAudio();
        if (_sink is not null) await _sink.StartAudioSink();
        OnStarted?.Invoke();
    }

    public void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        if (_source is not null)
        {
            _source.OnAudioSourceEncodedSample -= SendRtp;
            _source.CloseAudio();
        }
        _sink?.CloseAudioSink();
        _socket.Dispose();
    }

    /// <summary>One RTP packet (RFC 3550): PCMU payload, timestamp advancing by the sample's duration.</summary>
    private void SendRtp(uint durationRtpUnits, byte[] sample)
    {
        var remote = _remote;
        if (remote is null || _closed != 0 || _direction is "recvonly" or "inactive") return;
        var packet = new byte[12 + sample.Length];
        lock (_socket)
        {
            packet[0] = 0x80;
            packet[1] = (byte)((_marker ? 0x80 : 0) | PcmuPayloadType);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            _timestamp += durationRtpUnits;
            _marker = false;
        }
        sample.CopyTo(packet, 12);
        try { _socket.Send(packet, packet.Length, remote); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private void Receive()
    {
        while (_closed == 0)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] p;
            try { p = _socket.Receive(ref from); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch (Exception) { return; }
            if (p.Length < 12 || p[0] >> 6 != 2) continue;
            var offset = 12 + 4 * (p[0] & 0x0F);
            if ((p[0] & 0x10) != 0 && p.Length >= offset + 4) offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(offset + 2));
            var end = (p[0] & 0x20) != 0 ? p.Length - p[^1] : p.Length;
            var payloadType = p[1] & 0x7F;
            // Telephone-event packets are dropped here, where SIPSorcery's session raises them
            // through OnRtpEvent.
            if (offset > end || payloadType == _eventPayloadType) continue;
            _sink?.GotAudioRtp(from, BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(8)),
                BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(4)),
                payloadType, (p[1] & 0x80) != 0, p[offset..end]);
        }
    }
}
