/*
 * Relays audio between two call legs. Each bridge acts as both audio source and sink, and whatever
 * one bridge receives is raised as outgoing encoded audio on its Peer. Raw RTP payloads enter
 * through GotAudioRtp and are wrapped as PCMU frames. Already-encoded frames enter through
 * GotEncodedMediaFrame unchanged. Both paths end in the peer's ForwardFrame. Format negotiation
 * and start, stop and pause calls do nothing, so the one PCMU 8 kHz mono format is always in
 * effect. Two-way audio needs Peer set on both bridges.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaSimulator;

/// <summary>
/// Software bridge: accepts incoming RTP from one SIP dialog and forwards it to another.
/// </summary>
public sealed class RtpAudioBridge : IAudioSource, IAudioSink
{
    /// <summary>
    /// PCMU with payload type 0, an 8000 Hz clock and one channel; it is the only format either
    /// side advertises.
    /// </summary>
    private static readonly AudioFormat PcmuFormat = new(
        AudioCodecsEnum.PCMU,
        0,
        8000,
        1);

    /// <summary>
    /// When null, incoming audio is dropped without error.
    /// </summary>
    public RtpAudioBridge Peer { get; set; }

    // IAudioSource
    public event EncodedSampleDelegate OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame> OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate OnAudioSourceRawSample;
    public event SourceErrorDelegate OnAudioSourceError;

    // IAudioSink
    public event SourceErrorDelegate OnAudioSinkError;

    // IAudioSource implementation
    public List<AudioFormat> GetAudioSourceFormats() => new() { PcmuFormat };
    /// <summary>
    /// The setters below ignore their argument, so the advertised and actual format stay PCMU.
    /// </summary>
    public List<AudioFormat> GetAudioSinkFormats() => new() { PcmuFormat };
    public void SetAudioSourceFormat(AudioFormat audioFormat) { }
    public void SetAudioSinkFormat(AudioFormat audioFormat) { }
    public void RestrictFormats(Func<AudioFormat, bool> filter) { }
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
    public bool IsAudioSourcePaused() => false;
    /// <summary>
    /// Only the two encoded events count here; a handler on OnAudioSourceRawSample alone gives
    /// false.
    /// </summary>
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;

    public Task StartAudio() => Task.CompletedTask;
    public Task CloseAudio() => Task.CompletedTask;
    public Task PauseAudio() => Task.CompletedTask;
    public Task ResumeAudio() => Task.CompletedTask;

    // IAudioSink implementation
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() => Task.CompletedTask;
    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;

    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        // Wrap incoming RTP payload as an 8kHz encoded frame and forward to the peer leg
        var frame = new EncodedAudioFrame(0, PcmuFormat, (uint)(payload.Length * 1000 / 8000), payload);
        Peer?.ForwardFrame(frame);
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        Peer?.ForwardFrame(frame);
    }

    private void ForwardFrame(EncodedAudioFrame frame)
    {
        // Converts duration back into RTP timestamp units: 20 ms * 8000 / 1000 = 160 samples.
        OnAudioSourceEncodedSample?.Invoke((uint)(frame.DurationMilliSeconds * frame.AudioFormat.ClockRate) / 1000, frame.EncodedAudio);
        OnAudioSourceEncodedFrameReady?.Invoke(frame);
    }
}
