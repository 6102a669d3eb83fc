namespace HikariDenwaSimulator;

/// <summary>
/// 着信中の通話状態。
/// </summary>
public enum InboundCallState
{
    /// <summary>
    /// Ringing is zero, so a default-initialised state reads as ringing.
    /// </summary>
    Ringing = 0,
    Talking = 1,
    OnHold = 2,
}
