using System.Net;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator.Tests;

/// <summary>The rules calls rest on: dialled prefixes, caller identity, line lamps, channels, SDP and hold.</summary>
public sealed class CallRuleTests
{
    [Theory]
    [InlineData("1840312345678", "0312345678", CallerIdRequest.Withhold, "184（番号非通知）")]
    [InlineData("1860312345678", "0312345678", CallerIdRequest.Notify, "186（番号通知）")]
    [InlineData("184", "184", CallerIdRequest.Default, "")]
    [InlineData("0312345678", "0312345678", CallerIdRequest.Default, "")]
    public void DialedNumberStrips184And186(string dialed, string number, CallerIdRequest request, string description)
    {
        var parsed = DialedNumber.Parse(dialed);

        Assert.Equal(new DialedNumber(number, request), parsed);
        Assert.Equal(description, parsed.PrefixDescription);
        Assert.Equal(description.Length > 0, parsed.HasPrefix);
        Assert.Equal(description.Length > 0 ? dialed[..3] : "", parsed.Prefix);
    }

    [Theory]
    [InlineData(CallerIdPresentation.Notify, "0312345678", "<sip:0312345678@ntt-east.ne.jp>",
        "P-Asserted-Identity: \"0312345678\"<sip:0312345678@ntt-east.ne.jp>,\"0312345678\"<tel:0312345678;phone-context=ntt-east.ne.jp>|Privacy: none")]
    [InlineData(CallerIdPresentation.Anonymous, "非通知", "\"Anonymous\" <sip:anonymous@anonymous.invalid>", "Privacy: id")]
    [InlineData(CallerIdPresentation.Payphone, "公衆電話", "\"Coin line/payphone\" <sip:anonymous@anonymous.invalid>", "Privacy: id")]
    [InlineData(CallerIdPresentation.Unavailable, "表示圏外", "\"Unavailable\" <sip:anonymous@anonymous.invalid>", "Privacy: id")]
    public void CallerIdLabelAndIdentityFollowThePresentation(CallerIdPresentation presentation, string label, string from, string headers)
    {
        var caller = new OutboundCallerId("0312345678", presentation);

        var (fromHeader, headerLines) = SipCallSimulator.BuildCallerIdentity(caller, "ntt-east.ne.jp");

        Assert.Equal(label, caller.ToString());
        Assert.Equal(from, fromHeader);
        Assert.Equal(headers.Split('|'), headerLines);
    }

    [Theory]
    [InlineData(InboundCallState.Ringing, false, false, false, false, LineLampState.Flash, "#7 0311112222 着信中")]
    [InlineData(InboundCallState.Ringing, true, false, false, false, LineLampState.InUse, "#7 →0399998888 発信中")]
    [InlineData(InboundCallState.Ringing, true, true, false, false, LineLampState.Hold, "#7 →0399998888 発信中(応答後に保留)")]
    [InlineData(InboundCallState.Talking, false, false, true, false, LineLampState.InUse, "#7 0311112222 相手保留中")]
    [InlineData(InboundCallState.Talking, false, false, true, true, LineLampState.InUse, "#7 0311112222 FAX受信中")]
    [InlineData(InboundCallState.OnHold, true, false, false, false, LineLampState.Hold, "#7 →0399998888 保留中")]
    [InlineData((InboundCallState)9, false, false, false, false, LineLampState.Off, "#7 0311112222 通話中")]
    public void LampAndDisplayFollowTheCall(InboundCallState state, bool outbound, bool holdPending, bool remoteHeld, bool fax,
        LineLampState lamp, string display)
    {
        var call = new InboundCallInfo(7, "0311112222", "0399998888", state, remoteHeld, outbound, holdPending, fax);

        Assert.Equal(lamp, LineLampPattern.FromCall(call));
        Assert.Equal(display, call.Display);
    }

    [Theory]
    [InlineData(LineLampState.Off, new[] { 0, 125, 1000 }, "000", LineLampColor.None)]
    [InlineData(LineLampState.Flash, new[] { 0, 125, 250, -125 }, "0100", LineLampColor.Red)]
    [InlineData(LineLampState.InUse, new[] { 125, 1300, 2125, 4000 }, "0101", LineLampColor.Green)]
    [InlineData(LineLampState.Hold, new[] { 0, 125, 500, 2125 }, "0101", LineLampColor.Green)]
    public void LampBlinksItsPatternOverTime(LineLampState state, int[] milliseconds, string on, LineLampColor color)
    {
        Assert.Equal(on, string.Concat(milliseconds.Select(ms => LineLampPattern.IsOn(state, ms) ? '1' : '0')));
        Assert.Equal(color, LineLampPattern.ColorOf(state));
        Assert.Equal(LineLampState.Off, LineLampPattern.FromCall(null));
    }

    [Fact]
    public void ChannelPoolAcquiresAllOrNothingAndZeroIsUnlimited()
    {
        var capacity = 2;
        var pool = new ChannelPool(() => capacity);

        Assert.True(pool.TryAcquire(1));
        Assert.False(pool.TryAcquire(2));
        Assert.Equal(1, pool.InUse);
        Assert.True(pool.TryAcquire(1));
        Assert.False(pool.TryAcquire(1));
        capacity = 0;
        Assert.True(pool.TryAcquire(50));
        capacity = -1;
        Assert.True(pool.TryAcquire(1));
        capacity = 3;
        Assert.False(pool.TryAcquire(1));
        pool.Release(100);
        Assert.Equal(0, pool.InUse);
        Assert.True(pool.TryAcquire(3));
    }

    [Fact]
    public void StripTelephoneEventRemovesItsPayloadTypeAndRecountsTheLength()
    {
        const string sdp = "v=0\r\nm=audio 5000 RTP/AVP 0 101 8\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\n" +
                           "a=fmtp:101 0-16\r\na=rtpmap:8 PCMA/8000\r\na=sendrecv\r\n";
        var header = new SIPHeader { ContentLength = sdp.Length };

        var stripped = SipCallSimulator.StripTelephoneEvent(sdp, header);

        Assert.Equal("v=0\r\nm=audio 5000 RTP/AVP 0 8\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\na=sendrecv\r\n", stripped);
        Assert.Equal(stripped!.Length, header.ContentLength);
        // A body without telephone-event is left alone, Content-Length included.
        var plain = new SIPHeader { ContentLength = 1 };
        Assert.Same(stripped, SipCallSimulator.StripTelephoneEvent(stripped, plain));
        Assert.Equal(1, plain.ContentLength);
    }

    [Fact]
    public async Task HoldSwapsLiveAudioForTheHoldTone()
    {
        // The live end is one leg of a bridge; its peer stands for the microphone and the speaker.
        var live = new RtpAudioBridge();
        var device = new RtpAudioBridge { Peer = live };
        live.Peer = device;
        using var endPoint = new HoldableAudioEndPoint(live, live, HoldTone.BuildCycleSamples(8000, 8000));
        var toCaller = new List<byte[]>();
        var fromCaller = new List<byte[]>();
        endPoint.OnAudioSourceEncodedSample += (_, sample) => { lock (toCaller) toCaller.Add(sample); };
        device.OnAudioSourceEncodedSample += (_, sample) => fromCaller.Add(sample);
        var voice = new byte[] { 1, 2, 3 };
        var remote = new IPEndPoint(IPAddress.Loopback, 40000);
        void Talk()
        {
            device.GotAudioRtp(remote, 1, 1, 0, 0, false, voice);
            endPoint.GotAudioRtp(remote, 2, 1, 0, 0, false, voice);
        }

        Talk();
        Assert.Equal(new[] { voice }, toCaller);
        Assert.Equal(new[] { voice }, fromCaller);

        await endPoint.PutOnHoldAsync();
        Talk();
        // The tone's timer thread may start late on a loaded machine.
        for (var i = 0; i < 150 && !HasTone(); i++) await Task.Delay(20);
        bool HasTone() { lock (toCaller) return toCaller.Any(sample => sample.Length == 160); }
        lock (toCaller)
        {
            Assert.Single(toCaller, voice);
            Assert.Contains(toCaller, sample => sample.Length == 160);
        }
        Assert.Single(fromCaller);

        await endPoint.TakeOffHoldAsync();
        // A tone frame already past the hold check when the hold ended may still arrive.
        await Task.Delay(100);
        lock (toCaller) toCaller.Clear();
        Talk();
        await Task.Delay(100);
        lock (toCaller) Assert.Equal(new[] { voice }, toCaller);
        Assert.Equal(2, fromCaller.Count);
    }
}
