/*
 * Builds one 1.5-second hold-tone cycle. It is 300 ms of a 523 Hz sine with 10 ms linear fade-in
 * and fade-out, followed by 1200 ms of silence left as zeros.
 */
namespace HikariDenwaSimulator;

/// <summary>相手を待たせている間に返す音。1周期分のサンプルを作る。</summary>
public static class HoldTone
{
    /// <summary>単一周波数。</summary>
    public const double FrequencyHz = 523.0;

    public const int OnMilliseconds = 300;
    public const int OffMilliseconds = 1200;
    public const int CycleMilliseconds = 1500;
    private const int FadeMilliseconds = 10;

    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        // At 8000 Hz this makes 12000 samples, of which 2400 carry tone and 80 form each fade.
        var samples = new short[sampleRate * CycleMilliseconds / 1000];
        var on = sampleRate * OnMilliseconds / 1000;
        var fade = sampleRate * FadeMilliseconds / 1000;
        for (int i = 0; i < on; i++)
        {
            // The envelope ramps linearly from 0 up to 1 and back down, avoiding clicks at the
            // tone's edges.
            var envelope = i < fade ? (double)i / fade
                         : i >= on - fade ? (double)(on - i) / fade : 1.0;
            samples[i] = (short)(Math.Sin(2 * Math.PI * FrequencyHz * i / sampleRate)
                                 * peakAmplitude * envelope);
        }
        return samples;
    }
}
