namespace HikariDenwaSimulator;

/// <summary>
/// 着信発信者番号の通知種別。
/// </summary>
public enum CallerIdPresentation
{
    /// <summary>発信者番号を通知できます。</summary>
    Notify = 0,

    /// <summary>発信者番号を通知できません (匿名)。</summary>
    Anonymous = 1,

    /// <summary>公衆電話から発信。</summary>
    Payphone = 2,

    /// <summary>
    /// Numbers are explicit, so reordering members keeps each stored value.
    /// </summary>
    Unavailable = 3,
}
