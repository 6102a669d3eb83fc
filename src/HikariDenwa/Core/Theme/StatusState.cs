namespace HikariDenwa.Core.Theme;

/// <summary>
/// Call progress (Idle, Ringing, Talking) and result severity (Ok through Info) states.
/// </summary>
public enum StatusState
{
    /// <summary>待機中</summary>
    Idle,
    /// <summary>呼出中</summary>
    Ringing,
    /// <summary>通話中</summary>
    Talking,
    /// <summary>正常</summary>
    Ok,
    /// <summary>注意</summary>
    Warn,
    /// <summary>エラー</summary>
    Error,
    /// <summary>情報</summary>
    Info,
}
