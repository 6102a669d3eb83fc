/*
 * Holds one additional number as editable text, defaulting to empty.
 */
namespace HikariDenwaSimulator;

public sealed class AdditionalNumberEntry
{
    public string Value { get; set; } = "";
}
