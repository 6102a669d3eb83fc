namespace HikariDenwaSimulator;

/// <summary>
/// 発信時に要求する caller-info の種別。
/// </summary>
public enum CallerIdRequest
{
    /// <summary>既定。</summary>
    Default = 0,

    /// <summary>通知要求。</summary>
    Notify = 1,

    /// <summary>匿名要求。</summary>
    Withhold = 2,
}
