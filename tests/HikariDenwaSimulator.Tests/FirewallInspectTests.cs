/*
 * Runs FirewallInspector.Inspect on prepared host answers fed through PowerShellStandIn, and
 * checks both the verdict read back and the script text that was sent.
 */
using HikariDenwa.Shared.Firewall;

namespace HikariDenwaSimulator.Tests;

/// <summary>FirewallInspector.Inspect end to end, with the PowerShell stand-in answering as the host would.</summary>
public sealed class FirewallInspectTests
{
    /// <summary>
    /// The profile list is left open, so each case closes it either with no profiles or with a
    /// switched-off Public profile, and the switched-off profile turns the inbound block into
    /// Allowed.
    /// </summary>
    private const string Block = """{"Category":"Public","Rules":[{"Direction":"Inbound","Action":"Block","Enabled":true,"Profile":"Public"}],"Profiles":[""";

    [Theory]
    [InlineData(Block + "]}", FirewallVerdict.Blocked)]
    [InlineData("""{"Category":"Private","Rules":[{"Direction":"Inbound","Action":"Allow","Enabled":true,"Profile":"Any"}],"Profiles":[]}""", FirewallVerdict.Allowed)]
    [InlineData("""{"Category":"Public","Rules":[],"Profiles":[{"Name":"Public","Enabled":true}]}""", FirewallVerdict.NoRule)]
    [InlineData(Block + """{"Name":"Public","Enabled":false}]}""", FirewallVerdict.Allowed)]
    [InlineData("garbage", FirewallVerdict.Unknown)]
    public void Inspect_reads_the_hosts_answer(string answer, FirewallVerdict verdict)
    {
        using var ps = new PowerShellStandIn(answer);
        Assert.Equal(verdict, FirewallInspector.Inspect(@"C:\Sim\o'k.exe", "lo").Verdict);
        // Single quotes are doubled inside PowerShell single-quoted strings, so o'k.exe reaches
        // the script as 'C:\Sim\o''k.exe'.
        Assert.Contains(@"$exe = 'C:\Sim\o''k.exe'; $nic = 'lo'", ps.Log);
    }
}
