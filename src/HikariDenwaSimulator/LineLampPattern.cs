/*
 * Maps a call to a lamp state, then maps that state to a color and to a blink pattern of 125 ms
 * cells that IsOn samples by elapsed time. FromCall picks the state, and PatternOf and ColorOf
 * translate it. Any state without a pattern stays dark.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// 回線ごとの LED点灯パターンを決定する純粋ロジック。
/// パターンは 125ms を1セルとし、'1'=ON / '0'=OFF を繰返す。
/// </summary>
public static class LineLampPattern
{
    /// <summary>1セルの時間(ms)。</summary>
    public const int CellMilliseconds = 125;

    /// <summary>点滅: OFF/ON を1セルごとに交互。</summary>
    public const string Flash = "01";

    /// <summary>使用中: 2回短く点滅した後に点灯。</summary>
    public const string InUse = "1010111111111111";

    /// <summary>保留: 2回短く点灯した後に消灯。</summary>
    public const string Hold = "0101000000000000";

    /// <summary>パターン文字列('1'=ON)。</summary>
    public static string PatternOf(LineLampState state) => state switch
    {
        LineLampState.Flash => Flash,
        LineLampState.InUse => InUse,
        LineLampState.Hold => Hold,
        _ => string.Empty
    };

    /// <summary>点灯ランプの色。点滅は赤、使用中/保留は緑。</summary>
    public static LineLampColor ColorOf(LineLampState state) => state switch
    {
        LineLampState.Flash => LineLampColor.Red,
        LineLampState.InUse => LineLampColor.Green,
        LineLampState.Hold => LineLampColor.Green,
        _ => LineLampColor.None
    };

    /// <summary>
    /// 経過時間からランプ発光状態(true=ON)を返す。
    /// </summary>
    public static bool IsOn(LineLampState state, long elapsedMilliseconds)
    {
        string pattern = PatternOf(state);
        // An empty pattern returns false before the modulo, which would otherwise divide by zero.
        if (pattern.Length == 0 || elapsedMilliseconds < 0) return false;
        // For InUse at 1300 ms, 1300 / 125 = 10 and 10 mod 16 = 10, which is '1', so the lamp is
        // lit; for Flash at 1300 ms, 10 mod 2 = 0, which is '0', so it is dark.
        int cell = (int)((elapsedMilliseconds / CellMilliseconds) % pattern.Length);
        return pattern[cell] == '1';
    }

    /// <summary>通話状態(着信情報)からランプ状態を決定。着信情報が無ければ消灯。</summary>
    public static LineLampState FromCall(InboundCallInfo? call)
    {
        if (call is null) return LineLampState.Off;

        switch (call.State)
        {
            case InboundCallState.Ringing:
                // 応答後に保留する発信: 保留パターン。発信中: 使用中。着信中: 点滅。
                if (call.HoldPending) return LineLampState.Hold;
                return call.Outbound ? LineLampState.InUse : LineLampState.Flash;
            case InboundCallState.Talking:
                return LineLampState.InUse;
            case InboundCallState.OnHold:
                return LineLampState.Hold;
            // Any state other than Ringing, Talking or OnHold turns the lamp off.
            default:
                return LineLampState.Off;
        }
    }
}
