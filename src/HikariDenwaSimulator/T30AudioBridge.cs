/*
 * Bridges PCMU call audio and a native fax engine reached through FaxSendNative, serving as both
 * audio sink and audio source. Incoming RTP payloads are decoded to 16-bit PCM and fed to
 * faxsend_rx. A thread started on the first StartAudio or StartAudioSink call pulls 160 samples
 * from faxsend_tx every 20 ms, pads short output with silence, encodes it and raises the encoded
 * events. Received audio also goes to the local speaker until an incoming T.30 frame is reported,
 * and a separate thread can loop a ringback tone there. _nativeLock serialises use of the native
 * handle.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaSimulator;

/// <summary>
/// WebRTC 側の音声（G.711 μ-law 8kHz mono, 20ms/160サンプル）と
/// ファックス送受信エンジン（<see cref="FaxSendNative"/>）の
/// T.30 モデム音声の相互変換橋。
///
/// <para>
/// 送信側（<see cref="FaxSendNative.faxsend_tx"/>）は専用スレッドが 20ms 毎に駆動する。
/// このスレッドは <see cref="StartAudioSink"/> / <see cref="StartAudio"/> の
/// 初回呼び出しで開始される。
/// </para>
/// </summary>
public sealed class T30AudioBridge : IAudioSource, IAudioSink, IDisposable
{
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    /// <summary>
    /// 8000 Hz × 20 ms / 1000 gives 160 samples.
    /// </summary>
    private const int SamplesPerFrame = 160;

    /// <summary>
    /// Set while StartRingbackAsync awaits the speaker, so a second call in that window returns
    /// instead of starting a second ringback thread.
    /// </summary>
    private volatile bool _ringbackStarting;

    /// <summary>
    /// The same codec instance serves decoding in GotAudioRtp, encoding on the tx thread and
    /// encoding on the ringback thread.
    /// </summary>
    private readonly AudioEncoder _codec = new(false, false);

    // 受信した音声はローカルスピーカー（既定出力デバイス）へも流す。
    private readonly WindowsAudioEndPoint _localSpeaker = new(new AudioEncoder(false, false), -1, -1, true, false);
    /// <summary>
    /// Receive, transmit and Dispose all take this lock, so _handle cannot be freed while
    /// faxsend_rx or faxsend_tx is running.
    /// </summary>
    private readonly object _nativeLock = new();
    private Thread? _txThread;
    private CancellationTokenSource? _txCts;
    /// <summary>
    /// This buffer is reused for every transmitted frame and written only by PumpTx.
    /// </summary>
    private readonly short[] _txBuffer = new short[SamplesPerFrame];
    /// <summary>
    /// Set on the first incoming T.30 frame. From then on received RTP is not sent to the speaker,
    /// and nothing here clears the flag.
    /// </summary>
    private volatile bool _localPlaybackMuted;

    private Thread? _ringbackThread;
    private CancellationTokenSource? _ringbackCts;
    /// <summary>
    /// The tx statistics are updated by PumpTx and summarised in HandleCompletion.
    /// </summary>
    private long _pumpCount;
    private long _shortFillCount;
    private int _worstShortfall;
    /// <summary>
    /// Holds one counter per second of call, in 120 slots. PumpTx wraps with modulo, so seconds
    /// past 119 add to earlier slots.
    /// </summary>
    private readonly int[] _shortFillPerSecond = new int[120];

    private IntPtr _handle;
    /// <summary>
    /// Only the first EnsureStarted call creates the tx thread.
    /// </summary>
    private bool _started;
    private bool _disposed;

    // 20ms 周期を正確に刻むため、タイマー分解能を 1ms に上げる。
    [DllImport("winmm.dll", SetLastError = true)]
    private static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern uint timeEndPeriod(uint uPeriod);

    /// <summary>
    /// PumpTx produces audio only while at least one of the two encoded events has a subscriber.
    /// </summary>
    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;
    // 成功可否・完了コード・送信ページ数・ビットレート
    public event Action<bool, int, int, int>? OnFaxCompleted;

    public event Action<string>? OnDiagnostic;

    // ------------------------------------------------------------------
    // T.30 結果コードの表示
    // ------------------------------------------------------------------
    private static string DescribeT30Result(int code) =>
        code >= 0 && code < T30ErrorNames.Length
            ? $"{code}({T30ErrorNames[code]})"
            : code.ToString();

    /// <summary>
    /// Indexed by the engine's result code. For example, 3 is shown as 3(T1_EXPIRED), and a code
    /// outside the table such as 60 is shown as 60.
    /// </summary>
    private static readonly string[] T30ErrorNames =
    {
        "OK","CEDTONE","T0_EXPIRED","T1_EXPIRED","T3_EXPIRED","HDLC_CARRIER","CANNOT_TRAIN","OPER_INT_FAIL","INCOMPATIBLE","RX_INCAPABLE",
        "TX_INCAPABLE","NORESSUPPORT","NOSIZESUPPORT","UNEXPECTED","TX_BADDCS","TX_BADPG","TX_ECMPHD","TX_GOTDCN","TX_INVALRSP","TX_NODIS","TX_PHBDEAD","TX_PHDDEAD",
        "TX_T5EXP","RX_ECMPHD","RX_GOTDCS","RX_INVALCMD","RX_NOCARRIER","RX_NOEOL","RX_NOFAX","RX_T2EXPDCN","RX_T2EXPD","RX_T2EXPFAX","RX_T2EXPMPS","RX_T2EXPRR",
        "RX_T2EXP","RX_DCNWHY","RX_DCNDATA","RX_DCNFAX","RX_DCNPHD","RX_DCNRRD","RX_DCNNORTN","FILEERROR","NOPAGE","BADTIFF","BADPAGE","BADTAG",
        "BADTIFFHDR","NOMEM","RETRYDCN","CALLDROPPED"
    };

    /// <summary>
    /// Any incoming frame mutes local playback, even one with no bytes. Non-empty frames are copied
    /// out of native memory and logged as hex.
    /// </summary>
    private void HandleFrame(IntPtr userData, int incoming, IntPtr msg, int len)
    {
        if (incoming != 0) _localPlaybackMuted = true;
        if (len <= 0) return;
        var bytes = new byte[len];
        Marshal.Copy(msg, bytes, 0, len);
        var dir = incoming != 0 ? "受信" : "送信";
        OnDiagnostic?.Invoke($"[T30フレーム] {dir} len={len} hex={Convert.ToHexString(bytes)}");
    }

    private void HandlePhaseB(IntPtr userData, int resultCode)
    {
        OnDiagnostic?.Invoke($"[T30 PhaseB] {DescribeT30Result(resultCode)}");
    }

    private void HandlePhaseD(IntPtr userData, int resultCode)
    {
        OnDiagnostic?.Invoke($"[T30 PhaseD] {DescribeT30Result(resultCode)}");
    }

    // ネイティブ側に渡すデリゲートは GC に回収されないようフィールドで保持する。
    private readonly FaxSendNative.CompletionCallback _completionCallback;
    private readonly FaxSendNative.FrameCallback _frameCallback;
    private readonly FaxSendNative.PhaseCallback _phaseBCallback;
    private readonly FaxSendNative.PhaseCallback _phaseDCallback;

    private void HandleCompletion(IntPtr userData, int completionCode, int pagesTx, int bitRate)
    {
        OnDiagnostic?.Invoke(
            $"[TX統計] PumpTx呼び出し={_pumpCount} 回、うち無音埋め={_shortFillCount} 回" +
            $"（最大不足{_worstShortfall}サンプル/{SamplesPerFrame}）");
        // This is the elapsed seconds plus one. 250 pumps give 5000 ms, so seconds 0 to 5 are
        // listed, capped at the 120 slots.
        int validSeconds = (int)(_pumpCount * FrameMilliseconds / 1000) + 1;
        var perSecondSummary = string.Join(" ",
            Enumerable.Range(0, Math.Min(validSeconds, _shortFillPerSecond.Length))
                      .Select(sec => $"{sec}s:{_shortFillPerSecond[sec]}"));
        OnDiagnostic?.Invoke("[TX統計] 秒ごとの無音埋め回数: " + perSecondSummary);
        // Success means completion code 0 and nothing else.
        OnFaxCompleted?.Invoke(completionCode == 0, completionCode, pagesTx, bitRate);
    }

    /// <summary>
    /// This overload defaults to the sending engine.
    /// </summary>
    public T30AudioBridge(string tiffPath, string localIdent)
        : this(tiffPath, localIdent, faxReceive: false)
    {
    }

    public T30AudioBridge(string tiffPath, string localIdent, bool faxReceive)
    {
        _completionCallback = HandleCompletion;
        _frameCallback = HandleFrame;
        _phaseBCallback = HandlePhaseB;
        _phaseDCallback = HandlePhaseD;
        // The speaker sink is fixed to PCMU before any audio arrives.
        _localSpeaker.SetAudioSinkFormat(PcmuFormat);

        _handle = faxReceive
            ? FaxSendNative.faxsend_create_receiver(tiffPath, localIdent)
            : FaxSendNative.faxsend_create(tiffPath, localIdent);
        // A zero handle means the engine was not created. Throwing here ensures no bridge exists
        // without a handle.
        if (_handle == IntPtr.Zero)
        {
            throw new InvalidOperationException(
                (faxReceive ? "faxsend_create_receiver" : "faxsend_create") +
                " failed for '" + tiffPath + "'.");
        }

        FaxSendNative.faxsend_set_supported_compressions(_handle, 2);
        // User data is zero because the registered delegates are instance methods that already
        // reach this bridge.
        FaxSendNative.faxsend_set_completion_callback(_handle, _completionCallback, IntPtr.Zero);
        FaxSendNative.faxsend_set_frame_callback(_handle, _frameCallback, IntPtr.Zero);
        FaxSendNative.faxsend_set_phase_b_callback(_handle, _phaseBCallback, IntPtr.Zero);
        FaxSendNative.faxsend_set_phase_d_callback(_handle, _phaseDCallback, IntPtr.Zero);
    }

    // ------------------------------------------------------------------
    // WebRTC → faxsend
    // ------------------------------------------------------------------
    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp,
        int payloadID, bool marker, byte[] payload)
    {
        // Frames arriving after Dispose are dropped before they touch the speaker or the freed
        // handle.
        if (_disposed)
        {
            return;
        }

        if (!_localPlaybackMuted)
        {
            try
            {
                // PCMU carries one byte per sample, so 160 bytes × 1000 / 8000 gives 20 ms.
                _localSpeaker.GotEncodedMediaFrame(
                    new EncodedAudioFrame(0, PcmuFormat, (uint)(payload.Length * 1000 / SampleRate), payload));
            }
            catch (Exception ex)
            {
                OnDiagnostic?.Invoke("[ローカル再生診断] GotAudioRtp転送失敗: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        short[] pcm;
        try
        {
            pcm = _codec.DecodeAudio(payload, PcmuFormat);
        }
        catch
        {
            // A payload that cannot be decoded is dropped silently, and the engine simply misses
            // that frame.
            return;
        }

        lock (_nativeLock)
        {
            // Checked under the lock because Dispose zeroes _handle under the same lock.
            if (_handle != IntPtr.Zero)
            {
                FaxSendNative.faxsend_rx(_handle, pcm, pcm.Length);
            }
        }
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        // SetAudioSinkFormat ignores the format, and GotAudioRtp always decodes as PCMU. The
        // placeholder endpoint and zero RTP fields are not read on that path.
        SetAudioSinkFormat(frame.AudioFormat);
        GotAudioRtp(PlaceholderEndPoint, 0, 0, 0, frame.AudioFormat.FormatID, false, frame.EncodedAudio);
    }

    // ------------------------------------------------------------------
    // IAudioSink
    // ------------------------------------------------------------------
    public async Task StartAudioSink()
    {
        // The tx thread is started before the speaker, so engine output flows even if the speaker
        // fails to open. That failure is only reported.
        EnsureStarted();
        try
        {
            await _localSpeaker.StartAudioSink();
            OnDiagnostic?.Invoke("[ローカル再生診断] _localSpeaker.StartAudioSink() 成功");
        }
        catch (Exception ex)
        {
            OnDiagnostic?.Invoke("[ローカル再生診断] _localSpeaker.StartAudioSink() 失敗: " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    public async Task CloseAudioSink()
    {
        // Speaker close errors are swallowed. The tx thread keeps running until CloseAudio or
        // Dispose.
        try { await _localSpeaker.CloseAudioSink(); } catch { }
    }

    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;

    // ------------------------------------------------------------------
    // faxsend → WebRTC（20ms 周期の送信スレッド）
    // ------------------------------------------------------------------
    private void StopTxThread()
    {
        _txCts?.Cancel();
        // Waits at most 200 ms. The references are dropped even if the thread has not exited yet,
        // and it ends at its next token check.
        _txThread?.Join(TimeSpan.FromMilliseconds(200));
        _txCts?.Dispose();
        _txCts = null;
        _txThread = null;
    }

    private void RunTxLoop(CancellationToken token)
    {
        // timeBeginPeriod returns 0 on success, and timeEndPeriod runs in the finally block only
        // in that case.
        var periodSet = timeBeginPeriod(1) == 0;
        try
        {
            var sw = Stopwatch.StartNew();
            long nextTickMs = 0;
            while (!token.IsCancellationRequested)
            {
                // Ticks are absolute multiples of 20 ms from the stopwatch start, so a late tick
                // does not shift later ones. After a stall, missed ticks run back to back.
                nextTickMs += FrameMilliseconds;

                long waitMs = nextTickMs - sw.ElapsedMilliseconds;
                if (waitMs > 1)
                {
                    // 大半は Sleep で待ち、残りはスピンで刻む
                    Thread.Sleep((int)(waitMs - 1));
                }
                // Spins until the deadline is reached or cancellation is requested.
                while (!token.IsCancellationRequested && sw.ElapsedMilliseconds < nextTickMs)
                {
                    Thread.SpinWait(50);
                }

                // Rechecked so a cancellation during the wait produces no extra frame.
                if (token.IsCancellationRequested) break;
                PumpTx();

            }
        }

        finally
        {
            if (periodSet)
                timeEndPeriod(1);
        }
    }

    private void PumpTx()
    {
        // With no encoded-audio subscriber, faxsend_tx is not called and no statistics are
        // counted.
        if (_disposed || !HasEncodedAudioSubscribers()) return;

        int produced;
        lock (_nativeLock)
        {
            if (_handle == IntPtr.Zero) return;
            produced = FaxSendNative.faxsend_tx(_handle, _txBuffer, SamplesPerFrame);
        }

        // 生成サンプルが足りない分は無音で埋め、統計を取る
        _pumpCount++;
        if (produced < SamplesPerFrame)
        {
            _shortFillCount++;
            int shortfall = SamplesPerFrame - produced;
            // For example, 100 samples produced leaves a 60-sample shortfall. It is recorded if it
            // is the worst so far, and samples 100 to 159 are zeroed.
            if (shortfall > _worstShortfall) _worstShortfall = shortfall;
            // _pumpCount is already incremented here, so pump 260 lands at 5200 ms, in second 5.
            int bucket = (int)((_pumpCount * FrameMilliseconds / 1000) % _shortFillPerSecond.Length);
            _shortFillPerSecond[bucket]++;
            Array.Clear(_txBuffer, produced, shortfall);
        }

        byte[] encoded;
        try
        {
            // The full 160-sample buffer is encoded, giving 160 PCMU bytes.
            encoded = _codec.EncodeAudio(_txBuffer, PcmuFormat);
        }
        catch (Exception ex)
        {
            // An encode failure is reported and that frame is skipped.
            OnAudioSourceError?.Invoke(ex.Message);
            return;
        }

        OnAudioSourceEncodedSample?.Invoke((uint)encoded.Length, encoded);
        // Both events carry the same bytes. The frame event also states a 20 ms duration.
        OnAudioSourceEncodedFrameReady?.Invoke(
            new EncodedAudioFrame(0, PcmuFormat, FrameMilliseconds, encoded));
    }

    // ------------------------------------------------------------------
    // IAudioSource
    // ------------------------------------------------------------------
    private static readonly AudioFormat PcmuFormat =
        new(AudioCodecsEnum.PCMU, 0, SampleRate, 1, null);
    private static readonly IPEndPoint PlaceholderEndPoint = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Built once for the class, then walked cyclically by RunRingbackLoop.
    /// </summary>
    private static readonly short[] RingbackCycleSamples = NttRingbackTone.BuildCycleSamples(SampleRate, 8000);
    public List<AudioFormat> GetAudioSinkFormats() => new() { PcmuFormat };

    /// <summary>
    /// Formats are fixed to PCMU, so a requested sink format is ignored.
    /// </summary>
    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
    }

    public Task StartAudio()
    {
        EnsureStarted();
        return Task.CompletedTask;
    }

    public Task CloseAudio()
    {
        // Stops only the tx thread. The speaker, ringback and native handle stay until Dispose.
        StopTxThread();
        return Task.CompletedTask;
    }

    public Task PauseAudio() => Task.CompletedTask;
    public Task ResumeAudio() => Task.CompletedTask;
    public bool IsAudioSourcePaused() => false;
    public bool HasEncodedAudioSubscribers() =>
        OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

    public List<AudioFormat> GetAudioSourceFormats() => new() { PcmuFormat };

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
    }

    public void RestrictFormats(Func<AudioFormat, bool>? filter)
    {
    }

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds,
        short[] sample)
    {
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Marking disposed first makes GotAudioRtp and PumpTx return early. Both threads are then
        // stopped and the speaker closed before the handle is freed under _nativeLock.
        _disposed = true;
        StopTxThread();
        StopRingback();
        try { _localSpeaker.CloseAudioSink().GetAwaiter().GetResult(); } catch { }
        lock (_nativeLock)
        {
            if (_handle != IntPtr.Zero)
            {
                FaxSendNative.faxsend_free(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    // ------------------------------------------------------------------
    // 呼出音（リングバックトーン）のローカル再生
    // ------------------------------------------------------------------
    public async Task StartRingbackAsync()
    {
        // Only one ringback runs at a time. The call returns if a thread exists or another call is
        // inside the await.
        if (_disposed || _ringbackThread is not null || _ringbackStarting) return;
        _ringbackStarting = true;
        try
        {
            // Speaker start failures are ignored, and the loop catches any exception when writing
            // frames.
            try { await _localSpeaker.StartAudioSink(); } catch { }
            // Dispose may have run during the await; its StopRingback would not see a later thread.
            if (_disposed) return;
            _ringbackCts = new CancellationTokenSource();
            _ringbackThread = new Thread(() => RunRingbackLoop(_ringbackCts!.Token))
            {
                IsBackground = true,
                Name = "T30AudioBridge-Ringback",
            };
            _ringbackThread.Start();
        }
        finally
        {
            _ringbackStarting = false;
        }
    }

    /// <summary>
    /// Safe to call when nothing is playing, since every step is null-conditional. It waits up to
    /// 200 ms, like StopTxThread.
    /// </summary>
    public void StopRingback()
    {
        _ringbackCts?.Cancel();
        _ringbackThread?.Join(TimeSpan.FromMilliseconds(200));
        _ringbackCts?.Dispose();
        _ringbackCts = null;
        _ringbackThread = null;
    }

    private void RunRingbackLoop(CancellationToken token)
    {
        // Uses the same absolute 20 ms tick scheme and timer-period handling as RunTxLoop.
        var periodSet = timeBeginPeriod(1) == 0;
        try
        {
            var frame = new short[SamplesPerFrame];
            int cyclePos = 0;
            var sw = Stopwatch.StartNew();
            long nextTickMs = 0;
            while (!token.IsCancellationRequested)
            {
                nextTickMs += FrameMilliseconds;
                long waitMs = nextTickMs - sw.ElapsedMilliseconds;
                if (waitMs > 1) Thread.Sleep((int)(waitMs - 1));
                while (!token.IsCancellationRequested && sw.ElapsedMilliseconds < nextTickMs)
                    Thread.SpinWait(50);
                if (token.IsCancellationRequested) break;

                // cyclePos carries over between frames, so the tone continues through the cycle
                // instead of restarting every 20 ms.
                for (int i = 0; i < SamplesPerFrame; i++)
                {
                    frame[i] = RingbackCycleSamples[cyclePos];
                    cyclePos = (cyclePos + 1) % RingbackCycleSamples.Length;
                }
                byte[] encoded;
                try
                {
                    encoded = _codec.EncodeAudio(frame, PcmuFormat);
                }
                catch
                {
                    // A frame that fails to encode is skipped, leaving a 20 ms gap in the tone.
                    continue;
                }

                try
                {
                    _localSpeaker.GotEncodedMediaFrame(new EncodedAudioFrame(0, PcmuFormat, FrameMilliseconds, encoded));
                }
                catch
                {
                }
            }
        }
        finally
        {
            if (periodSet)
                timeEndPeriod(1);
        }
    }
    private void EnsureStarted()
    {
        if (_started) return;
        _started = true;
        _txCts = new CancellationTokenSource();
        // The thread runs at highest priority and, being a background thread, does not keep the
        // process alive.
        _txThread = new Thread(() => RunTxLoop(_txCts!.Token))
        {
            IsBackground = true,
            Priority = ThreadPriority.Highest,
            Name = "T30AudioBridge-Tx",
        };
        _txThread.Start();
    }
}
