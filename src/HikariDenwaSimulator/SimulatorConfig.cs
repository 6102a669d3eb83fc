/*
 * Holds the settings for the SIP listener and the DHCPv4, DHCPv6 and number-information
 * simulators. Most string settings default to empty. ValidateNetworkSettings must pass before
 * startup. It checks that each address parses as the expected IPv4 or IPv6 family, with the IPv6
 * checks made only when DHCPv6 is enabled. It returns either null or a single message naming every
 * failing property. EffectiveSipServerAddress resolves the optional SIP server address to the
 * simulator address when blank.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace HikariDenwaSimulator;

public sealed class SimulatorConfig
{
    /// <summary>
    /// 5060 is the standard SIP port.
    /// </summary>
    public int ListenPort { get; set; } = 5060;
    /// <summary>
    /// Blank means bind to all IPv4 addresses (IPAddress.Any at startup), and validation skips it.
    /// </summary>
    public string ListenAddress { get; set; } = "";

    public int CallDropAfterAnswerSeconds { get; set; } = 5;

    // ----- DHCP Option 120 simulation -----
    public int DhcpListenPort { get; set; } = 67;

    public string DhcpContractedNumber { get; set; } = "";
    public string[] DhcpAdditionalNumbers { get; set; } = Array.Empty<string>();
    public string DhcpSipDomain { get; set; } = "";
    public string DhcpHgwManagementUrl { get; set; } = "";

    /// <summary>
    /// Required, and must parse as IPv4.
    /// </summary>
    public string DhcpOfferedClientAddress { get; set; } = "";

    public string DhcpSimulatorAddress { get; set; } = "";

    public string DhcpSubnetMask { get; set; } = "";

    /// <summary>Optional separate SIP server address. Empty = use the simulator address.</summary>
    public string DhcpSipServerAddress { get; set; } = "";

    // ----- DHCPv6 -----
    public bool Dhcpv6Enabled { get; set; } = true;

    /// <summary>
    /// Must be IPv6, but is checked only while Dhcpv6Enabled is true.
    /// </summary>
    public string RaLocalAddress { get; set; } = "";

    public int RaLocalPrefixLength { get; set; } = 64;

    /// <summary>
    /// Checked as an IPv6 address only; its length lives in Dhcpv6DelegatedPrefixLength and is not
    /// validated.
    /// </summary>
    public string Dhcpv6DelegatedPrefix { get; set; } = "";

    public int Dhcpv6DelegatedPrefixLength { get; set; } = 56;

    // ----- simulator-side membership -----

    /// <summary>本回線が受け持つ契約番号。</summary>
    public string SimulatorContractedNumber { get; set; } = "";

    /// <summary>本回線に属する追加番号。</summary>
    public string[] SimulatorAdditionalNumbers { get; set; } = Array.Empty<string>();

    /// <summary>ファクシミリ受信専用番号。</summary>
    public string FaxReceiveNumber { get; set; } = "";

    /// <summary>NICの名称または説明の一部。</summary>
    public string NetworkInterfaceName { get; set; } = "";

    public string[] DhcpClasslessStaticRoutes { get; set; } = Array.Empty<string>();

    public string[] Dhcpv6DomainSearchSuffixes { get; set; } = Array.Empty<string>();

    // ----- Number info simulation -----
    public string NumberInfoHostName { get; set; } = "";
    public string VersionInfoHostName { get; set; } = "";

    public int ContractedChannelCount { get; set; }

    /// <summary>
    /// SIPサーバーのアドレスを省略した場合は、HGWシミュレーター側のアドレスをそのまま使う。
    /// </summary>
    public string EffectiveSipServerAddress =>
        !string.IsNullOrWhiteSpace(DhcpSipServerAddress) ? DhcpSipServerAddress : DhcpSimulatorAddress;

    /// <summary>
    /// 待ち受け開始前に、接続設定(v4/v6の双方)を検証する。
    /// 未入力かつ必須のものが残っている場合は、受信処理へ進まず通知できる内容を返す。
    /// </summary>
    internal string? ValidateNetworkSettings()
    {
        // Names are collected in check order, and the message lists them in that order.
        var invalid = new List<string>();
        static void V(string name, string value, AddressFamily family, List<string> invalid)
        {
            // 未入力は「何も設定していない」、ゴミ文字列は「形式が不正」。
            // どちらの場合も起動させず、利用者が埋めるべき相談項目として通知する。
            if (!(IPAddress.TryParse(value, out var parsed) && parsed.AddressFamily == family))
                invalid.Add(name);
        }

        // IPv4側:DHCP v4 で配るもの＋SIPの待受先。
        // A blank ListenAddress listens on every address, so only a filled one is checked.
        if (!string.IsNullOrWhiteSpace(ListenAddress))
            V(nameof(ListenAddress), ListenAddress, AddressFamily.InterNetwork, invalid);
        V(nameof(DhcpSimulatorAddress), DhcpSimulatorAddress, AddressFamily.InterNetwork, invalid);
        V(nameof(DhcpOfferedClientAddress), DhcpOfferedClientAddress, AddressFamily.InterNetwork, invalid);
        V(nameof(DhcpSubnetMask), DhcpSubnetMask, AddressFamily.InterNetwork, invalid);
        // Checks the resolved value. If DhcpSipServerAddress is blank and DhcpSimulatorAddress is
        // bad, the list names both DhcpSimulatorAddress and EffectiveSipServerAddress for one
        // mistake.
        V(nameof(EffectiveSipServerAddress), EffectiveSipServerAddress, AddressFamily.InterNetwork, invalid);

        // IPv6側:DHCPv6が有効な時だけ検証する。
        if (Dhcpv6Enabled)
        {
            V(nameof(RaLocalAddress), RaLocalAddress, AddressFamily.InterNetworkV6, invalid);
            V(nameof(Dhcpv6DelegatedPrefix), Dhcpv6DelegatedPrefix, AddressFamily.InterNetworkV6, invalid);
        }

        // Only blankness is checked; any non-blank domain text passes.
        if (string.IsNullOrWhiteSpace(DhcpSipDomain))
            invalid.Add(nameof(DhcpSipDomain));

        // Null means every check passed. A non-null result stops SimulatorNetworkLifecycle.Start
        // before any port is bound.
        return invalid.Count > 0
            ? "接続先の設定が未入力、または形式が不正です: " + string.Join("、", invalid) +
              "。設定ひな形をappsettings.jsonとしてEXEの隣へ保存し、環境に合わせて編集してから再起動してください。"
            : null;
    }
}
