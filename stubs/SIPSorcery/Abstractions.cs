// Stand-in for SIPSorcery (SIPSorceryMedia.Abstractions): written from its callers in this
// repository, not from SIPSorcery's own code. Only the members the program uses.
using System.Net;

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU }
public enum AudioSamplingRatesEnum { Rate8KHz = 8000 }
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
public delegate void SourceErrorDelegate(string errorMessage);

/// <summary>An audio format: codec, RTP payload type and clock rate.</summary>
public struct AudioFormat
{
    public AudioCodecsEnum Codec { get; }
    public int FormatID { get; }
    public int ClockRate { get; }
    /// <summary>
    /// channelCount and parameters are not kept in this stub, unlike SIPSorcery, whose AudioFormat
    /// keeps them as ChannelCount and Parameters.
    /// </summary>
    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate = 8000, int channelCount = 1, string? parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
    }
}

/// <summary>One frame of encoded audio.</summary>
public class EncodedAudioFrame
{
    public AudioFormat AudioFormat { get; }
    public uint DurationMilliSeconds { get; }
    public byte[] EncodedAudio { get; }
    /// <summary>
    /// index is not kept here, while SIPSorcery's EncodedAudioFrame keeps it as Index.
    /// </summary>
    public EncodedAudioFrame(int index, AudioFormat audioFormat, uint durationMilliSeconds, byte[] encodedAudio)
    {
        AudioFormat = audioFormat;
        DurationMilliSeconds = durationMilliSeconds;
        EncodedAudio = encodedAudio;
    }
}

/// <summary>Gives encoded audio to a media session.</summary>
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

/// <summary>Takes the audio a media session receives.</summary>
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
