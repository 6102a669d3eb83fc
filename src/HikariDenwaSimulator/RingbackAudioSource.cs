/*
 * Generates a ringback tone and streams it as encoded PCMU frames. NttRingbackTone renders one
 * full on/off cycle of 16-bit samples. RingbackToneAudioSource loops over that cycle from a timer:
 * every 20 ms it takes 160 samples, encodes them and raises both encoded-sample events. Requests
 * to change format and external raw samples are accepted and ignored, and only 8 kHz PCMU is ever
 * offered.
 */
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Media;

namespace HikariDenwaSimulator;

public static class NttRingbackTone
{
    public const double CarrierFrequencyHz = 400.0;
    public const double ModulationFrequencyHz = 20.0;
    public const double ModulationIndex = 0.87;
    public const int OnMilliseconds = 1000;
    public const int OffMilliseconds = 2000;
    public const int CycleMilliseconds = OnMilliseconds + OffMilliseconds;

    // 400Hzの正弦波を20Hzで87%振幅変調し、1秒鳴らして2秒止める。
    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        // The counts use integer math: at 8000 Hz the 3000 ms cycle is 24000 samples, the first
        // 8000 of them voiced and the remaining 16000 left at zero as silence.
        var sampleCount = sampleRate * CycleMilliseconds / 1000;
        var onSampleCount = sampleRate * OnMilliseconds / 1000;
        var samples = new short[sampleCount];
        for (var i = 0; i < onSampleCount; i++)
        {
            var timeSeconds = i / (double)sampleRate;
            // The envelope swings between (1 − 0.87) / 1.87 ≈ 0.07 and 1, so a sample's magnitude
            // never exceeds peakAmplitude and the cast to short cannot overflow.
            var envelope = (1.0 + ModulationIndex * Math.Sin(2.0 * Math.PI * ModulationFrequencyHz * timeSeconds)) / (1.0 + ModulationIndex);
            samples[i] = (short)(Math.Sin(2.0 * Math.PI * CarrierFrequencyHz * timeSeconds) * envelope * peakAmplitude);
        }
        return samples;
    }
}

// 8kHzのPCMUだけを提示し、呼出音を20msごとに符号化して送る音源。
public sealed class RingbackToneAudioSource : IAudioSource, IDisposable
{
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;
    private static readonly AudioFormat PcmuFormat = new(AudioCodecsEnum.PCMU, 0, SampleRate);
    /// <summary>
    /// Built once and shared by every instance made with the parameterless constructor.
    /// </summary>
    private static readonly short[] RingbackCycleSamples = NttRingbackTone.BuildCycleSamples(SampleRate, 8000);
    private readonly short[] _cycleSamples;
    private readonly AudioEncoder _codec = new();
    private readonly short[] _frameBuffer = new short[SamplesPerFrame];
    private Timer? _timer;
    private int _position;
    private volatile bool _paused;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    /// <summary>
    /// The empty add and remove accessors discard subscribers, since this source never raises
    /// raw-sample or error events.
    /// </summary>
    public event RawAudioSampleDelegate? OnAudioSourceRawSample { add { } remove { } }
    public event SourceErrorDelegate? OnAudioSourceError { add { } remove { } }

    public RingbackToneAudioSource() : this(RingbackCycleSamples) { }

    public RingbackToneAudioSource(short[] cycleSamples)
    {
        if (cycleSamples.Length == 0) throw new ArgumentException("トーンの周期が空です。", nameof(cycleSamples));
        _cycleSamples = cycleSamples;
    }

    public List<AudioFormat> GetAudioSourceFormats() => new() { PcmuFormat };
    public void SetAudioSourceFormat(AudioFormat audioFormat) { }
    public void RestrictFormats(Func<AudioFormat, bool> filter) { }
    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { }
    public bool IsAudioSourcePaused() => _paused;

    // 購読者がいないときは符号化も送出もしない。
    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public Task StartAudio()
    {
        // Because of ??=, a repeated StartAudio keeps the existing timer; the first frame fires
        // immediately and then every 20 ms.
        _timer ??= new Timer(_ => SendFrame(), null, 0, FrameMilliseconds);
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
        // Skipped ticks don't advance _position, so the tone resumes exactly where it stopped.
        if (_paused || !HasEncodedAudioSubscribers()) return;
        for (var i = 0; i < SamplesPerFrame; i++)
        {
            _frameBuffer[i] = _cycleSamples[_position];
            // The modulo wrap lets a cycle whose length isn't a multiple of 160 continue across
            // frame boundaries; the default 24000 samples is exactly 150 frames.
            _position = (_position + 1) % _cycleSamples.Length;
        }
        byte[] payload;
        // If encoding fails, this frame is dropped and the position has already moved on.
        try { payload = _codec.EncodeAudio(_frameBuffer, PcmuFormat); }
        catch { return; }
        OnAudioSourceEncodedSample?.Invoke((uint)payload.Length, payload);
        OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(0, PcmuFormat, (uint)FrameMilliseconds, payload));
    }

    public void Dispose() => CloseAudio();
}
