/*
 * Starts and stops the SIP UDP listener together with the DHCP, DHCPv6 and number-information
 * simulators. Start first validates the configuration. It then tries to open the SIP channel and
 * start the three simulators in that order. On any exception it tears everything down and retries.
 * Stop tears the same pieces down in the same order. IsRunning makes repeated Start or Stop calls
 * no-ops. LastError keeps the reason for the latest failed Start.
 */
using System;
using System.Net;
using System.Threading;
using SIPSorcery.SIP;

namespace HikariDenwaSimulator;

/// <summary>
/// SIP UDPチャンネルとDHCP/DHCPv6/番号情報照会シミュレーターの起動と停止を管理する。
/// バインドに失敗したまま起動済みと見なさないよう、開始に成功したメソッドはtrueを返す。
/// </summary>
public sealed class SimulatorNetworkLifecycle
{
    private readonly SimulatorConfig _config;
    private readonly SIPTransport _sipTransport;
    private readonly DhcpProvisioningSimulator _dhcpSimulator;
    private readonly Dhcpv6ProvisioningSimulator _dhcpv6Simulator;
    private readonly NumberInfoProvisioningSimulator _numberInfoSimulator;
    /// <summary>
    /// Non-null only while a channel is registered with the transport; cleared on failure and on
    /// Stop.
    /// </summary>
    private SIPUDPChannel? _sipChannel;
    private const int MaxStartAttempts = 3;
    /// <summary>
    /// With three attempts, a failing Start sleeps twice, adding about 1.4 s of blocking.
    /// </summary>
    private const int RetryDelayMilliseconds = 700;

    public bool IsRunning { get; private set; }

    /// <summary>直近の起動失敗の内容。</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Raised directly on the thread calling Start or Stop.
    /// </summary>
    public event Action<string>? OnLog;

    public SimulatorNetworkLifecycle(
        SimulatorConfig config,
        SIPTransport sipTransport,
        DhcpProvisioningSimulator dhcpSimulator,
        Dhcpv6ProvisioningSimulator dhcpv6Simulator,
        NumberInfoProvisioningSimulator numberInfoSimulator)
    {
        _config = config;
        _sipTransport = sipTransport;
        _dhcpSimulator = dhcpSimulator;
        _dhcpv6Simulator = dhcpv6Simulator;
        _numberInfoSimulator = numberInfoSimulator;
    }

    /// <summary>
    /// 待ち受けを開始する。ポートやNICの設定反映待ちを吸えるよう最大3回(700ms間隔)再試行する。
    /// quietSingleAttempt=true のときは1回のみ試行し、失敗をログに出さない。
    /// </summary>
    public bool Start(bool quietSingleAttempt = false)
    {
        // Returns true without re-validating or rebinding while already running.
        if (IsRunning) return true;
        // Cleared so a successful Start always leaves LastError null.
        LastError = null;

        // 検証はポートバインドより前。未入力時にポート5060等を掴んで「起動中に見える」状態を作らない。
        var networkSettingsError = _config.ValidateNetworkSettings();
        // Quiet mode still records LastError; it only suppresses the log.
        if (networkSettingsError is not null)
        {
            LastError = networkSettingsError;
            if (!quietSingleAttempt) OnLog?.Invoke("[開始] " + LastError);
            return false;
        }

        var maxAttempts = quietSingleAttempt ? 1 : MaxStartAttempts;
        Exception? lastException = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // Validation has already confirmed that a non-blank ListenAddress is IPv4, so
                // Parse here receives a valid address.
                var listenAddress = string.IsNullOrWhiteSpace(_config.ListenAddress)
                    ? IPAddress.Any
                    : IPAddress.Parse(_config.ListenAddress);

                // Failures such as the port already being in use surface as exceptions here or in
                // a simulator Start, and are handled by the catch below.
                _sipChannel = new SIPUDPChannel(listenAddress, _config.ListenPort);
                _sipTransport.AddSIPChannel(_sipChannel);
                _dhcpSimulator.Start();
                _dhcpv6Simulator.Start();
                _numberInfoSimulator.Start();
                // Reset so an exception from an earlier attempt is not reported once a later
                // attempt succeeds.
                lastException = null;
                break;
            }
            catch (Exception ex)
            {
                lastException = ex;

                // ソケット確保だけ進んだまま部分起動で固まらないよう、開始済みのものを片付ける。
                if (_sipChannel is not null)
                {
                    // The channel is unregistered before it is closed, so the transport no longer
                    // holds a closed channel.
                    _sipTransport.RemoveSIPChannel(_sipChannel);
                    _sipChannel.Close();
                    _sipChannel = null;
                }

                // All three are stopped whichever one failed, so each simulator's Stop must
                // tolerate never having been started.
                _dhcpSimulator.Stop();
                _dhcpv6Simulator.Stop();
                _numberInfoSimulator.Stop();

                // No sleep after the final attempt; the loop just ends.
                if (attempt < maxAttempts)
                {
                    OnLog?.Invoke($"[開始] 待受の開始に失敗しました({ex.GetType().Name}: {ex.Message})。" +
                        $"NIC設定の反映待ちの可能性があるため{RetryDelayMilliseconds}ms後に再試行します" +
                        $"({attempt}/{maxAttempts})。");
                    Thread.Sleep(RetryDelayMilliseconds);
                }
            }
        }

        if (lastException is not null)
        {
            // Only the last attempt's exception is kept; earlier ones appear only in the retry log
            // lines.
            LastError = lastException.GetType().Name + ": " + lastException.Message;
            if (!quietSingleAttempt)
                OnLog?.Invoke("[開始] 待受の開始に失敗しました(" + LastError + ")。NIC設定を確認してください。");
            return false;
        }

        IsRunning = true;
        OnLog?.Invoke("[開始] SIP待受を開始しました。");

        // Missing numbers only produce a warning; Start still returns true.
        if (string.IsNullOrWhiteSpace(_config.SimulatorContractedNumber) &&
            _config.SimulatorAdditionalNumbers.Length == 0)
        {
            OnLog?.Invoke("[開始] 警告: Simulator側番号設定(契約番号・追加番号)が未設定です。" +
                "自局番号への折り返し以外のPBXからの着信は、すべて話中(BT)になります。");
        }

        return true;
    }

    public void Stop()
    {
        // After a failed Start IsRunning is false, so this returns at once; cleanup already
        // happened in Start's catch.
        if (!IsRunning) return;

        if (_sipChannel is not null)
        {
            _sipTransport.RemoveSIPChannel(_sipChannel);
            _sipChannel.Close();
            _sipChannel = null;
        }

        _dhcpSimulator.Stop();
        _dhcpv6Simulator.Stop();
        _numberInfoSimulator.Stop();
        IsRunning = false;
        OnLog?.Invoke("[停止] SIP/DHCP/DHCPv6/番号情報照会の待受を停止しました。");
    }
}
