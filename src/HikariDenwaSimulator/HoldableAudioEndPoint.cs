/*
 * Wraps a live audio source and sink and presents them as one endpoint whose outgoing audio can
 * switch to a hold tone built from the supplied cycle samples. Events from both the live source
 * and the tone source are forwarded, each gated on _onHold, so only one of them reaches
 * subscribers at a time. While on hold, incoming RTP and encoded frames are dropped instead of
 * reaching the live sink. Most members pass straight through to the live source or sink, but
 * format selection and closing are applied to the tone as well.
 */
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaSimulator;

/// <summary>相手から見える受付音声端。<see cref="PutOnHoldAsync"/> の間は
/// マイクではなく保留音を渡し、相手からの音声も止める。</summary>
public sealed class HoldableAudioEndPoint : IAudioSource, IAudioSink, IDisposable
{
    private readonly IAudioSource _liveSource;
    private readonly IAudioSink _liveSink;
    /// <summary>
    /// The tone source is created and disposed by this class. The live source and sink are not
    /// disposed here.
    /// </summary>
    private readonly RingbackToneAudioSource _holdTone;

    /// <summary>音声スレッドから読まれるため volatile にする。</summary>
    private volatile bool _onHold;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    public HoldableAudioEndPoint(IAudioSource liveSource, IAudioSink liveSink, short[] holdToneCycle)
    {
        _liveSource = liveSource;
        _liveSink = liveSink;
        _holdTone = new RingbackToneAudioSource(holdToneCycle);

        // These handlers are attached once and never removed. Each one checks the flag at the
        // moment the event fires.
        _liveSource.OnAudioSourceEncodedSample += (duration, sample) =>
        {
            if (!_onHold) OnAudioSourceEncodedSample?.Invoke(duration, sample);
        };
        _liveSource.OnAudioSourceEncodedFrameReady += frame =>
        {
            if (!_onHold) OnAudioSourceEncodedFrameReady?.Invoke(frame);
        };
        _liveSource.OnAudioSourceRawSample += (rate, duration, sample) =>
        {
            if (!_onHold) OnAudioSourceRawSample?.Invoke(rate, duration, sample);
        };
        _liveSource.OnAudioSourceError += message => OnAudioSourceError?.Invoke(message);
        _liveSink.OnAudioSinkError += message => OnAudioSinkError?.Invoke(message);

        // Only the tone's encoded events are forwarded. Its raw samples never reach subscribers.
        _holdTone.OnAudioSourceEncodedSample += (duration, sample) =>
        {
            if (_onHold) OnAudioSourceEncodedSample?.Invoke(duration, sample);
        };
        _holdTone.OnAudioSourceEncodedFrameReady += frame =>
        {
            if (_onHold) OnAudioSourceEncodedFrameReady?.Invoke(frame);
        };
    }

    public bool IsOnHold => _onHold;

    public Task PutOnHoldAsync()
    {
        if (_onHold) return Task.CompletedTask;
        // The flag is set before the tone starts, so live audio is suppressed immediately.
        _onHold = true;
        return _holdTone.StartAudio();
    }

    public Task TakeOffHoldAsync()
    {
        if (!_onHold) return Task.CompletedTask;
        // The flag is cleared before the tone closes, so live audio resumes at once and any late
        // tone events are dropped by the gate.
        _onHold = false;
        return _holdTone.CloseAudio();
    }

    public List<AudioFormat> GetAudioSourceFormats() => _liveSource.GetAudioSourceFormats();

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        _liveSource.SetAudioSourceFormat(audioFormat);
        // The tone receives the same negotiated format so that its encoded output matches what the
        // remote side expects.
        _holdTone.SetAudioSourceFormat(audioFormat);
    }

    public void RestrictFormats(Func<AudioFormat, bool> filter)
    {
        _liveSource.RestrictFormats(filter);
        // When a single object serves as both source and sink, the filter is applied to it only
        // once.
        if (!ReferenceEquals(_liveSource, _liveSink))
        {
            _liveSink.RestrictFormats(filter);
        }
    }

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) =>
        _liveSource.ExternalAudioSourceRawSample(samplingRate, durationMilliseconds, sample);

    public bool IsAudioSourcePaused() => _liveSource.IsAudioSourcePaused();

    /// <summary>
    /// This reflects subscribers to the wrapper's own events, not to the live source's.
    /// </summary>
    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public Task StartAudio() => _liveSource.StartAudio();
    public async Task CloseAudio()
    {
        // The tone is closed first, then the live source.
        await _holdTone.CloseAudio();
        await _liveSource.CloseAudio();
    }

    public Task PauseAudio() => _liveSource.PauseAudio();
    public Task ResumeAudio() => _liveSource.ResumeAudio();

    public List<AudioFormat> GetAudioSinkFormats() => _liveSink.GetAudioSinkFormats();

    public void SetAudioSinkFormat(AudioFormat audioFormat) => _liveSink.SetAudioSinkFormat(audioFormat);

    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        // While on hold, incoming audio is discarded, so the live sink hears nothing.
        if (_onHold) return;
        _liveSink.GotAudioRtp(remoteEndPoint, ssrc, seqnum, timestamp, payloadID, marker, payload);
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        if (_onHold) return;
        _liveSink.GotEncodedMediaFrame(frame);
    }

    public Task StartAudioSink() => _liveSink.StartAudioSink();
    public Task CloseAudioSink() => _liveSink.CloseAudioSink();
    public Task PauseAudioSink() => _liveSink.PauseAudioSink();
    public Task ResumeAudioSink() => _liveSink.ResumeAudioSink();

    /// <summary>
    /// Only the internally created tone source is disposed.
    /// </summary>
    public void Dispose() => _holdTone.Dispose();
}
