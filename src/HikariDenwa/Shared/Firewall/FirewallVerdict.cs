namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// ファイアウォールによる受信許可の判定結果。
/// </summary>
public enum FirewallVerdict
{
    /// <summary>受信が許可されている</summary>
    Allowed,
    /// <summary>受信が遮断されている</summary>
    Blocked,
    /// <summary>該当する規則が無い</summary>
    NoRule,
    /// <summary>判定できなかった</summary>
    Unknown,
}
