/*
 * Holds the currently selected fault scenario in a settable property.
 */
namespace HikariDenwaSimulator;

/// <summary>異常条件だけを束ねる。</summary>
public sealed class ScenarioState
{
    public FaultScenario Current { get; set; }
}
