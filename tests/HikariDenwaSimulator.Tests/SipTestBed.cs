using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaSimulator.Tests;

/// <summary>
/// The simulator's SIP side joined as App joins it (one transport shared by the registrar and the
/// call simulator, its channel on 127.0.0.1), and a PBX peer with its own transport on another port.
/// </summary>
internal sealed class SipTestBed : IDisposable
{
    internal const int SimPort = 15060, PbxPort = 15070;
    internal const string Domain = "ntt-east.ne.jp", Contracted = "0312345678", PbxCaller = "0399999999";
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public readonly SimulatorConfig Config = TestConfigs.Loopback(SimPort);
    public readonly ScenarioState Scenario = new();
    public readonly SIPTransport Transport = new();
    public readonly SipRegistrarServer Registrar;
    public readonly SipCallSimulator Simulator;
    public readonly List<string> Log = new();
    public readonly SIPTransport PbxTransport = new();
    /// <summary>The PBX's listener for INVITEs from the simulator.</summary>
    public readonly SIPUserAgent Pbx;
    private readonly UdpClient _raw = new(new IPEndPoint(IPAddress.Loopback, 0));

    public SipTestBed(Action<SimulatorConfig>? configure = null)
    {
        configure?.Invoke(Config);
        Registrar = new SipRegistrarServer(Transport, Scenario, Config);
        Simulator = new SipCallSimulator(Transport, Scenario, Config, Registrar);
        Simulator.OnLog += line => { lock (Log) Log.Add(line); };
        Transport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, SimPort));
        PbxTransport.AddSIPChannel(new SIPUDPChannel(IPAddress.Loopback, PbxPort));
        Pbx = new SIPUserAgent(PbxTransport, null);
    }

    /// <summary>Sends SIP text to the simulator from a plain UDP socket; the reply, or null after a second.</summary>
    public async Task<string?> SendRawAsync(string message)
    {
        await _raw.SendAsync(Encoding.UTF8.GetBytes(message.ReplaceLineEndings("\r\n")), new IPEndPoint(IPAddress.Loopback, SimPort));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try { return Encoding.UTF8.GetString((await _raw.ReceiveAsync(cts.Token)).Buffer); }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>A REGISTER of the PBX's contracted number with its contact on the PBX transport, or the given one.</summary>
    public Task<string?> RegisterAsync(int expires = 3600, string? contact = null) => SendRawAsync($"""
        REGISTER sip:{Domain} SIP/2.0
        Via: SIP/2.0/UDP 127.0.0.1:{((IPEndPoint)_raw.Client.LocalEndPoint!).Port};branch=z9hG4bK{Guid.NewGuid():N}
        From: <sip:{Contracted}@{Domain}>;tag=pbx1
        To: <sip:{Contracted}@{Domain}>
        Call-ID: {Guid.NewGuid():N}
        CSeq: 1 REGISTER
        Contact: <sip:{contact ?? $"{Contracted}@127.0.0.1:{PbxPort}"}>
        Expires: {expires}
        Content-Length: 0


        """);

    public static VoIPMediaSession Media(IAudioSource? source = null, IAudioSink? sink = null) =>
        new(new VoIPMediaSessionConfig { MediaEndPoint = new MediaEndPoints { AudioSource = source, AudioSink = sink }, BindAddress = IPAddress.Loopback });

    public SIPUserAgent PbxAgent() => new(PbxTransport, null);

    /// <summary>The PBX dials a number at the simulator on the given agent; true once answered.</summary>
    public Task<bool> PbxDial(SIPUserAgent agent, string number, VoIPMediaSession? media = null) =>
        agent.Call(new SIPCallDescriptor($"sip:{number}@127.0.0.1:{SimPort}", null)
        {
            From = $"<sip:{PbxCaller}@{Domain}>",
            To = $"<sip:{number}@{Domain}>",
        }, media ?? Media(), 5);

    /// <summary>The final status of a PBX call to the number: 200 when answered, else the failure's.</summary>
    public async Task<int> PbxDialStatusAsync(string number)
    {
        var agent = PbxAgent();
        SIPResponse? failure = null;
        agent.ClientCallFailed += (_, _, response) => failure = response;
        return await PbxDial(agent, number).Within() ? 200 : failure?.StatusCode ?? 0;
    }

    /// <summary>The PBX takes an INVITE from the simulator on an agent of its own and sends 180.</summary>
    public (SIPUserAgent agent, SIPServerUserAgent uas) PbxRing(SIPRequest invite)
    {
        var agent = new SIPUserAgent(PbxTransport, null);
        var uas = agent.AcceptCall(invite);
        var ringing = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Ringing, null);
        ringing.Header.To!.ToTag = uas.ClientTransaction.LocalTag;
        PbxTransport.SendResponseAsync(ringing).Wait();
        return (agent, uas);
    }

    public bool Logged(string text)
    {
        lock (Log) return Log.Any(l => l.Contains(text));
    }

    public void Dispose()
    {
        Transport.Shutdown();
        PbxTransport.Shutdown();
        _raw.Dispose();
    }
}

internal static class TaskTimeout
{
    /// <summary>The task's result, or a failed test after the bed's timeout.</summary>
    public static async Task<T> Within<T>(this Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(SipTestBed.Timeout)) == task ? await task : throw new TimeoutException();

    public static async Task Within(this Task task)
    {
        if (await Task.WhenAny(task, Task.Delay(SipTestBed.Timeout)) != task) throw new TimeoutException();
    }
}
