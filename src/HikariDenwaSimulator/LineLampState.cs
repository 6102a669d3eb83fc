namespace HikariDenwaSimulator;

/// <summary>
/// 多機能電話機の回線キーの LED 状態を模擬する。
/// </summary>
public enum LineLampState
{
    Off = 0,
    Flash = 1,
    InUse = 2,
    Hold = 3,
}

/// <summary>
/// LED の色。Off の場合は色を持たない。
/// </summary>
public enum LineLampColor
{
    /// <summary>
    /// Both Off and None are zero, so a default lamp is off and colourless.
    /// </summary>
    None = 0,
    Red = 1,
    Green = 2,
}
