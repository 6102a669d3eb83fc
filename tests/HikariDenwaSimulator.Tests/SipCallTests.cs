/*
 * Drives SipCallSimulator through SipTestBed, where a PBX user agent on its own port dials the
 * simulator, registers with it and answers the calls it places. The cases cover rejection codes
 * for numbers the simulator cannot serve, and the loopback that calls the registered PBX back and
 * bridges audio. They also cover manual answer with hold and hangup under a one-channel limit,
 * test calls from the simulator, and the concurrent-call capacity count.
 */
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaSimulator.Tests;

public class SipCallTests
{
    /// <summary>
    /// 486 is returned for numbers that are not served; 503 is returned when the contracted number
    /// would loop back but no PBX has registered.
    /// </summary>
    [Theory]
    [InlineData("0399999999", 486)] // neither simulated nor simulator-side
    [InlineData("5555", 486)]       // too short for a local dial
    [InlineData(SipTestBed.Contracted, 503)] // loopback with no registered PBX
    public async Task Invite_ThatCannotBeServed_IsRejected(string dialed, int status)
    {
        using var bed = new SipTestBed();

        Assert.Equal(status, await bed.PbxDialStatusAsync(dialed));
    }

    [Fact]
    public async Task Loopback_CallsThePbxBack_BridgesRtp_AndEndsBothLegsOnBye()
    {
        // The loopback runs with two contracted channels, and after the hangup the log must show
        // both free again.
        using var bed = new SipTestBed(c => c.ContractedChannelCount = 2);
        await bed.RegisterAsync();
        var calledParty = new TaskCompletionSource<string?>();
        var leg2Hungup = new TaskCompletionSource();
        // The leg-2 media's sink hands received audio to a tap through a bridge pair.
        var rx = new RtpAudioBridge();
        var tap = new RtpAudioBridge();
        rx.Peer = tap;
        var audio = new TaskCompletionSource<byte[]>();
        tap.OnAudioSourceEncodedSample += (_, sample) => audio.TrySetResult(sample);
        bed.Pbx.OnIncomingCall += (_, invite) =>
        {
            // The simulator's call back must name the dialed contracted number in
            // P-Called-Party-ID.
            calledParty.TrySetResult(invite.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("P-Called-Party-ID")));
            var (leg2, uas) = bed.PbxRing(invite);
            leg2.OnCallHungup += _ => leg2Hungup.TrySetResult();
            leg2.Answer(uas, SipTestBed.Media(sink: rx), null, null);
        };
        // A sine wave on leg 1 gives leg 2 actual audio to receive.
        var sine = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions { AudioSource = AudioSourcesEnum.SineWave });
        var leg1 = bed.PbxAgent();
        var ringing = new TaskCompletionSource();
        leg1.ClientCallRinging += (_, _) => ringing.TrySetResult();

        Assert.True(await bed.PbxDial(leg1, SipTestBed.Contracted, SipTestBed.Media(source: sine)).Within());
        await ringing.Task.Within();
        Assert.Equal($"P-Called-Party-ID: <sip:{SipTestBed.Contracted}@{SipTestBed.Domain}>", await calledParty.Task.Within());
        // One 160-byte encoded sample at the tap shows that RTP crossed from leg 1 to leg 2.
        Assert.Equal(160, (await audio.Task.Within()).Length);

        // Hanging up the caller's leg must also end the called-back leg and free both channels.
        leg1.Hangup();
        await leg2Hungup.Task.Within();
        Assert.False(bed.Simulator.IsCallActive);
        Assert.True(bed.Logged("[チャンネル] 使用中 0/2ch"));
    }

    [Fact]
    public async Task ManualAnswer_RingsWithSdp_Answers_HoldsAndResumes_HangsUp_AndRefusesBeyondChannels()
    {
        using var bed = new SipTestBed(c =>
        {
            c.SimulatorContractedNumber = "0311112222";
            c.ContractedChannelCount = 1;
        });
        var agent = bed.PbxAgent();
        var ringing = new TaskCompletionSource<SIPResponse>();
        agent.ClientCallRinging += (_, response) => ringing.TrySetResult(response);
        var held = new TaskCompletionSource();
        var resumed = new TaskCompletionSource();
        var hungup = new TaskCompletionSource();
        agent.RemotePutOnHold += () => held.TrySetResult();
        agent.RemoteTookOffHold += () => resumed.TrySetResult();
        agent.OnCallHungup += _ => hungup.TrySetResult();
        // The dial is started but not awaited, because it only completes after the manual answer
        // further down.
        var answered = bed.PbxDial(agent, "0311112222");

        // The 180 must already carry an SDP audio line.
        Assert.Contains("m=audio", (await ringing.Task.Within()).Body);
        var call = Assert.Single(bed.Simulator.InboundCalls);
        Assert.Equal(InboundCallState.Ringing, call.State);

        // The one channel is taken by the ringing call.
        Assert.Equal(486, await bed.PbxDialStatusAsync("0311112222"));

        await bed.Simulator.AnswerInboundCallAsync(call.Id);
        Assert.True(await answered.Within());
        // The toggle is called twice: the first call puts the PBX leg on hold and the second takes
        // it off.
        await bed.Simulator.ToggleHoldInboundCallAsync(call.Id);
        await held.Task.Within();
        await bed.Simulator.ToggleHoldInboundCallAsync(call.Id);
        await resumed.Task.Within();
        bed.Simulator.HangupInboundCall(call.Id);
        await hungup.Task.Within();
        Assert.Empty(bed.Simulator.InboundCalls);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TestCall_ToRegisteredPbx_TalksWhenAnswered_FailsOnBusy(bool pbxAnswers)
    {
        using var bed = new SipTestBed();
        await bed.RegisterAsync();
        bed.Pbx.OnIncomingCall += (_, invite) =>
        {
            var (agent, uas) = bed.PbxRing(invite);
            if (pbxAnswers) agent.Answer(uas, SipTestBed.Media(), null, null);
            else uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
        };

        // The test call succeeds only when the PBX answers; a 486 yields false and leaves no
        // inbound call behind.
        Assert.Equal(pbxAnswers, await bed.Simulator.PlaceTestCallToPbxAsync(SipTestBed.Contracted, SipTestBed.PbxCaller).Within());
        if (pbxAnswers) Assert.Equal(InboundCallState.Talking, Assert.Single(bed.Simulator.InboundCalls).State);
        else Assert.Empty(bed.Simulator.InboundCalls);
    }

    [Fact]
    public async Task CapacityTest_CountsRingingCallsUntilBusy_AndCancelsThem()
    {
        using var bed = new SipTestBed();
        await bed.RegisterAsync();
        var invites = 0;
        var cancelled = 0;
        var allCancelled = new TaskCompletionSource();
        bed.Pbx.OnIncomingCall += (_, invite) =>
        {
            var (agent, uas) = bed.PbxRing(invite);
            // The third INVITE is refused as busy, so only the first two stay ringing and the
            // count must stop at 2.
            if (++invites == 3)
            {
                uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                return;
            }
            agent.ServerCallCancelled += (_, _) =>
            {
                // Both ringing agents' handlers share this counter, so it is raised with
                // Interlocked.
                if (Interlocked.Increment(ref cancelled) == 2) allCancelled.TrySetResult();
            };
        };
        int? accepted = null;
        // count ?? accepted keeps the last non-null count, so a later null report cannot erase the
        // 2.
        bed.Simulator.OnConcurrentTestResult += count => accepted = count ?? accepted;

        await bed.Simulator.RunConcurrentCallCapacityTestAsync(SipTestBed.Contracted, SipTestBed.PbxCaller, TimeSpan.Zero, CancellationToken.None).Within();

        Assert.Equal(2, accepted);
        await allCancelled.Task.Within();
        // Exactly three INVITEs arrive: dialing stops at the first busy reply.
        Assert.Equal(3, invites);
    }
}
