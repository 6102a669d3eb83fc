/*
 * Provides caller-ID value types. OutboundCallerId shows either the number or a presentation
 * label, extension methods map presentations to labels and display names, and DialedNumber
 * separates a leading 186 or 184 prefix from the dialed digits.
 */
namespace HikariDenwaSimulator;

public sealed record OutboundCallerId(string Number, CallerIdPresentation Presentation)
{
    /// <summary>
    /// Every presentation other than Notify counts as anonymous, so ToString shows its label
    /// instead of the number.
    /// </summary>
    public bool Anonymous => Presentation != CallerIdPresentation.Notify;

    public override string ToString() => Anonymous ? Presentation.Label() : Number;
}

public static class CallerIdPresentationExtensions
{
    public static string Label(this CallerIdPresentation p) => p switch
    {
        CallerIdPresentation.Notify => "通知",
        CallerIdPresentation.Anonymous => "非通知",
        CallerIdPresentation.Payphone => "公衆電話",
        CallerIdPresentation.Unavailable => "表示圏外",
        _ => p.ToString(),
    };

    /// <summary>
    /// Notify and any unlisted value map to an empty display name.
    /// </summary>
    public static string DisplayName(this CallerIdPresentation p) => p switch
    {
        CallerIdPresentation.Anonymous => "Anonymous",
        CallerIdPresentation.Payphone => "Coin line/payphone",
        CallerIdPresentation.Unavailable => "Unavailable",
        _ => "",
    };
}

public sealed record DialedNumber(string Number, CallerIdRequest CallerId)
{
    /// <summary>プレフィックス並びの正本。<see cref="Parse"/> と
    /// <see cref="Prefix"/>・<see cref="PrefixDescription"/> はここから作るので、
    /// 画面文言と判定が食い違うことはない。行の順番が解釈順で、先に一致したものが勝つ。</summary>
    private static readonly (string Prefix, CallerIdRequest Request, string Description)[] Table =
    {
        ("186", CallerIdRequest.Notify, "186（番号通知）"),
        ("184", CallerIdRequest.Withhold, "184（番号非通知）"),
    };

    public static DialedNumber Parse(string dialed)
    {
        // 3桁以下の番号はプレフィックスとして照合しない。
        if (dialed.Length > 3)
        {
            foreach (var (prefix, request, _) in Table)
            {
                if (dialed.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // "18412345" becomes number "12345" with the Withhold request.
                    return new(dialed[prefix.Length..], request);
                }
            }
        }
        return new(dialed, CallerIdRequest.Default);
    }

    /// <summary>
    /// Default has no table row, so FirstOrDefault returns a default tuple with a null Prefix, and
    /// the result is "".
    /// </summary>
    public string Prefix => Table.FirstOrDefault(t => t.Request == CallerId).Prefix ?? "";

    public bool HasPrefix => Prefix.Length > 0;

    public string PrefixDescription => Table.FirstOrDefault(t => t.Request == CallerId).Description ?? "";
}
