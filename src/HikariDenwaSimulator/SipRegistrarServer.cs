/*
 * Answers SIP REGISTER requests on a shared SIPTransport according to the current fault scenario,
 * and tracks whether a number is registered. The constructor subscribes to the transport, so every
 * received request passes through OnRequestReceivedAsync, which drops methods other than REGISTER.
 * RegisterAuthFailure gets a 401 and RegisterTimeout gets no reply. Any other scenario gets a 200
 * OK that echoes Contact and Expires and adds Date, Service-Route, Path and P-Associated-URI
 * headers built from SimulatorConfig. Before that reply is sent, UpdateRegistrationState
 * classifies the request as a registration or an unregistration and raises
 * OnRegistrationStateChanged only when something changed.
 */
using SIPSorcery.SIP;

namespace HikariDenwaSimulator;

/// <summary>
/// REGISTER を受信して 200 OK を返す。
/// RegisterAuthFailure シナリオ時は 401 を、RegisterTimeout 時は無応答を返す。
/// </summary>
public sealed class SipRegistrarServer
{
    private readonly SIPTransport _sipTransport;
    private readonly ScenarioState _scenarioState;
    private readonly SimulatorConfig _config;

    public event Action<string>? OnLog;

    public SipRegistrarServer(SIPTransport sipTransport, ScenarioState scenarioState, SimulatorConfig config)
    {
        _sipTransport = sipTransport;
        _scenarioState = scenarioState;
        _config = config;

        // Every request the transport receives reaches this handler, so the handler filters for
        // REGISTER itself.
        _sipTransport.SIPTransportRequestReceived += OnRequestReceivedAsync;
    }

    private Task OnRequestReceivedAsync(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest sipRequest)
    {
        if (sipRequest.Method != SIPMethodsEnum.REGISTER)
            return Task.CompletedTask;

        // The scenario is read once per request, so the log line and the branch below always
        // agree.
        var scenario = _scenarioState.Current;
        OnLog?.Invoke($"[REGISTER受信] {sipRequest.Header.From?.FromURI}（シナリオ: {scenario}）");

        switch (scenario)
        {
            case FaultScenario.RegisterAuthFailure:
                OnLog?.Invoke("[REGISTER] 401 Unauthorisedを返します（RegisterAuthFailureシナリオ）。");
                var unauthorizedResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Unauthorised, "Unauthorized (simulated)");
                return _sipTransport.SendResponseAsync(unauthorizedResponse);

            case FaultScenario.RegisterTimeout:
                OnLog?.Invoke("[REGISTER] RegisterTimeoutシナリオのため応答しません。");
                // No response is sent, so the client gets no reply at all to this REGISTER.
                return Task.CompletedTask;
        }

        OnLog?.Invoke("[REGISTER] 200 OKを返します。");
        var okResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);

        var contactHeaders = sipRequest.Header.Contact;
        if (contactHeaders != null && contactHeaders.Count > 0)
        {
            // The whole Contact list is echoed, but only the first entry's URI is kept as
            // RegisteredContact.
            okResponse.Header.Contact = sipRequest.Header.Contact;
            RegisteredContact = sipRequest.Header.Contact[0].ContactURI;
        }

        // Expires is copied as received, so an unregister with Expires 0 is answered with 0.
        okResponse.Header.Expires = sipRequest.Header.Expires;
        okResponse.Header.UnknownHeaders.Add("Date: " + DateTime.UtcNow.ToString("R"));

        var domain = sipRequest.Header.From?.FromURI?.Host ?? _config.DhcpSipDomain;
        okResponse.Header.UnknownHeaders.Add($"Service-Route: <sip:{domain};lr>");
        okResponse.Header.UnknownHeaders.Add($"Path: <sip:{_config.DhcpSimulatorAddress};lr>");
        // The contracted number comes first, then each additional number, each as
        // <sip:number@domain>, joined by commas. With additional numbers 201 and 202 the header
        // lists three URIs.
        var associatedNumbers = new List<string> { _config.DhcpContractedNumber };
        associatedNumbers.AddRange(_config.DhcpAdditionalNumbers);
        var associatedValue = string.Join(",", associatedNumbers.Select(n => $"<sip:{n}@{domain}>"));
        okResponse.Header.UnknownHeaders.Add($"P-Associated-URI: {associatedValue}");

        // State is updated before the send is started, so subscribers see the change regardless of
        // how sending turns out.
        UpdateRegistrationState(sipRequest);

        return _sipTransport.SendResponseAsync(okResponse);
    }

    private void UpdateRegistrationState(SIPRequest sipRequest)
    {
        var contactHeaders = sipRequest.Header.Contact;
        // Three forms count as an unregistration: any wildcard Contact, every Contact carrying
        // expires 0, or a top-level Expires of 0. With no Contact entries, only the top-level
        // Expires can mark one.
        var isWildcardUnregister =
            contactHeaders != null &&
            contactHeaders.Count > 0 &&
            contactHeaders.Any(c => c.ContactURI?.ToString() == "*");
        var isZeroExpiresUnregister =
            contactHeaders != null &&
            contactHeaders.Count > 0 &&
            contactHeaders.All(c => c.Expires == 0);
        var isHeaderUnregister = sipRequest.Header.Expires == 0;
        var newState = !(isWildcardUnregister || isZeroExpiresUnregister || isHeaderUnregister);
        // The number is the From user part, or empty when From or its URI is missing.
        var number = sipRequest.Header.From?.FromURI?.User ?? "";

        // A refresh with the same state and number raises no event, nor does a repeated unregister
        // (the stored number is empty then).
        if (newState == IsRegistered && (!newState || number == RegisteredNumber))
            return;

        // On unregister the stored number and contact are cleared, but the event still reports the
        // number from the request.
        IsRegistered = newState;
        RegisteredNumber = newState ? number : "";
        if (!newState)
            RegisteredContact = null;
        OnRegistrationStateChanged?.Invoke(IsRegistered, number);
    }
    /// <summary>
    /// Set from the first Contact of an accepted REGISTER, and cleared when an unregistration
    /// changes the state.
    /// </summary>
    public SIPURI? RegisteredContact { get; private set; }

    /// <summary>
    /// 登録状態または登録番号が変わったときに呼ばれる。
    /// </summary>
    public event Action<bool, string>? OnRegistrationStateChanged;

    /// <summary>現在、登録状態か。</summary>
    public bool IsRegistered { get; private set; }

    /// <summary>最後に受け付けた登録番号。未登録時は空文字。</summary>
    public string RegisteredNumber { get; private set; } = "";
}
