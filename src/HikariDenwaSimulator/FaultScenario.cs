/*
 * Lists the simulated fault cases: normal operation, registration failures, invite failures and
 * in-call failures.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// 障害試験を再現するための擬似シナリオ。
/// </summary>
public enum FaultScenario
{
    Normal = 0,
    RegisterAuthFailure,
    RegisterTimeout,
    InviteNoAnswer,
    InviteBusy,
    CallOneWayAudio,
    CallDropAfterAnswer,
}
