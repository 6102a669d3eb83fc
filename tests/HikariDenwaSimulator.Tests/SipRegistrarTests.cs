/*
 * Sends raw REGISTER messages through SipTestBed and checks SipRegistrarServer's 200 OK headers,
 * its stored contact, the registration events, and the replies under the two register fault
 * scenarios.
 */
namespace HikariDenwaSimulator.Tests;

public class SipRegistrarTests
{
    [Fact]
    public async Task Register_AnswersWithRoutesFromConfig_AndExpiresZeroUnregisters()
    {
        using var bed = new SipTestBed();
        var changes = new List<(bool, string)>();
        // Each change is recorded as a registered flag paired with the number, so the full
        // sequence can be compared at the end.
        bed.Registrar.OnRegistrationStateChanged += (registered, number) => changes.Add((registered, number));

        var ok = await bed.RegisterAsync();

        Assert.NotNull(ok);
        Assert.StartsWith("SIP/2.0 200 OK\r\n", ok);
        Assert.Contains($"Contact: <sip:{SipTestBed.Contracted}@127.0.0.1:{SipTestBed.PbxPort}>\r\n", ok);
        Assert.Contains("Service-Route: <sip:ntt-east.ne.jp;lr>\r\n", ok);
        Assert.Contains("Path: <sip:127.0.0.1;lr>\r\n", ok);
        // P-Associated-URI lists two numbers, with the contracted number first.
        Assert.Contains("P-Associated-URI: <sip:0312345678@ntt-east.ne.jp>,<sip:0312345679@ntt-east.ne.jp>\r\n", ok);
        Assert.Equal($"sip:{SipTestBed.Contracted}@127.0.0.1:{SipTestBed.PbxPort}", bed.Registrar.RegisteredContact?.ToString());

        // Expires: 0 removes the registration, which raises a second event with false and clears
        // the stored contact.
        Assert.StartsWith("SIP/2.0 200 OK\r\n", await bed.RegisterAsync(expires: 0));
        Assert.Equal([(true, SipTestBed.Contracted), (false, SipTestBed.Contracted)], changes);
        Assert.Null(bed.Registrar.RegisteredContact);
    }

    [Theory]
    [InlineData(FaultScenario.RegisterAuthFailure, "SIP/2.0 401 ")]
    [InlineData(FaultScenario.RegisterTimeout, null)]
    public async Task Register_FaultScenarios_AnswerAsConfiguredAndLeaveUnregistered(FaultScenario scenario, string? statusLine)
    {
        using var bed = new SipTestBed();
        bed.Scenario.Current = scenario;

        var reply = await bed.RegisterAsync();

        // A null reply means nothing came back within SendRawAsync's one-second wait.
        if (statusLine is null) Assert.Null(reply);
        else Assert.StartsWith(statusLine, reply);
        Assert.False(bed.Registrar.IsRegistered);
    }
}
