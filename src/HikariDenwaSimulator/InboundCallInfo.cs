/*
 * Holds one external call's state and builds its one-line Display label: the id, then the dialed
 * number for outbound calls or the caller number otherwise, then a state label.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// UIへ公開する外線通話情報。
/// </summary>
public sealed record InboundCallInfo(
    int Id,
    string CallerNumber,
    string DialedNumber,
    InboundCallState State,
    bool RemoteHeld,
    bool Outbound = false,
    bool HoldPending = false,
    bool Fax = false)
{
    public string Display
    {
        get
        {
            // HoldPending outranks Outbound while Ringing, and Fax outranks RemoteHeld only while
            // Talking.
            string stateLabel = State switch
            {
                InboundCallState.Ringing => HoldPending ? "発信中(応答後に保留)" : (Outbound ? "発信中" : "着信中"),
                InboundCallState.OnHold => "保留中",
                InboundCallState.Talking => Fax ? "FAX受信中" : (RemoteHeld ? "相手保留中" : "通話中"),
                _ => RemoteHeld ? "相手保留中" : "通話中"
            };
            return Outbound ? $"#{Id} →{DialedNumber} {stateLabel}" : $"#{Id} {CallerNumber} {stateLabel}";
        }
    }
}
