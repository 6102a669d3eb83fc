/*
 * Plain settings holder: channel count, contracted and additional numbers, a separate
 * simulator-side pair, interface name, BRU link-local address and a FAX receive number.
 */
namespace HikariDenwaSimulator;

public sealed class SimulatorProfile
{
    public int ContractedChannelCount { get; set; }

    public string ContractedNumber { get; set; } = "";

    public string[] AdditionalNumbers { get; set; } = Array.Empty<string>();

    public string SimulatorContractedNumber { get; set; } = "";

    public string[] SimulatorAdditionalNumbers { get; set; } = Array.Empty<string>();

    public string NetworkInterfaceName { get; set; } = "";

    public string BruLinkLocalAddress { get; set; } = "";

    public string FaxReceiveNumber { get; set; } = "";
}
