/*
 * Collects the reasons the simulator cannot start yet as user-facing messages, and answers
 * narrower questions about network adapters. FindMissing checks both contracted numbers. It then
 * runs the adapter check only when ValidateNetworkSettings reports nothing, because
 * RequiredAddresses parses the configured addresses with IPAddress.Parse. FindNicProblem and
 * FindAppliedAdapter both drop loopback addresses from the required set and compare what remains
 * with each adapter's IPv4 and IPv6 addresses through MissingOn. An empty list from FindMissing
 * means starting may proceed.
 */
using System.Linq;
using System.Net;
using HikariDenwa.Core.Network;

namespace HikariDenwaSimulator;

/// <summary>
/// シミュレーターを開始してよいかの判定。
///
/// <para>
/// 契約電話番号が入力されていること、および待受に必要なアドレスが
/// NIC に実際に付いていることを確認する。
/// </para>
/// </summary>
public static class StartPreconditions
{
    /// <summary>
    /// Problems come in a fixed order: the DHCP-side number, the simulator-side number, then at
    /// most one adapter message.
    /// </summary>
    public static IReadOnlyList<string> FindMissing(
        SimulatorConfig config, IReadOnlyList<NicState> adapters)
    {
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(config.DhcpContractedNumber))
            missing.Add("「電話番号設定」の契約電話番号が未入力です。\n" +
                        "　　→ 入力して［適用］を押してください。");
        if (string.IsNullOrWhiteSpace(config.SimulatorContractedNumber))
            missing.Add("「Simulator側設定」の契約電話番号が未入力です。\n" +
                        "　　→ 入力して［適用］を押してください。");

        // 値そのものが不正なら下の NIC 確認は走らせない（設定不備に検査結果を重ねない）。
        if (config.ValidateNetworkSettings() is null)
        {
            var problem = FindNicProblem(config, adapters);
            if (problem is not null) missing.Add(problem);
        }

        return missing;
    }

    /// <summary>
    /// ネットワーク設定が正しく、待受に必要なアドレスが NIC にそろっているか。
    /// </summary>
    public static bool IsNicReady(SimulatorConfig config, IReadOnlyList<NicState> adapters)
        => config.ValidateNetworkSettings() is null && FindNicProblem(config, adapters) is null;

    /// <summary>
    /// 待受に必要なアドレスをすべて持つアダプタの Name。
    /// 設定が不正な場合や該当するアダプタが無い場合は null。
    /// </summary>
    public static string? FindAppliedAdapter(
        SimulatorConfig config, IReadOnlyList<NicState> adapters)
    {
        // This is the same guard as in FindMissing: Parse in RequiredAddresses would throw on an
        // invalid address.
        if (config.ValidateNetworkSettings() is not null) return null;
        var required = RequiredAddresses(config).Where(a => !IPAddress.IsLoopback(a)).ToList();
        // When only loopback addresses are required, null is returned. Without this check,
        // FirstOrDefault would match the first adapter vacuously.
        if (required.Count == 0) return null;
        // The first adapter in list order that holds every required address wins.
        // NetworkInterfaceName is not consulted here.
        return adapters.FirstOrDefault(a => MissingOn(a, required).Count == 0)?.Name;
    }

    /// <summary>
    /// NIC が待受の前提を満たしていない理由。問題が無ければ null。
    /// </summary>
    private static string? FindNicProblem(
        SimulatorConfig config, IReadOnlyList<NicState> adapters)
    {
        var required = RequiredAddresses(config).Where(a => !IPAddress.IsLoopback(a)).ToList();
        if (required.Count == 0) return null;   // 待受が loopback のみなら他機から届かない＝NIC前提なし

        var selected = config.NetworkInterfaceName;
        if (string.IsNullOrWhiteSpace(selected))
        {
            // 名前が空＝いずれかのアダプタが必要なアドレスを持っていればよい。
            return adapters.Any(a => MissingOn(a, required).Count == 0)
                ? null
                : "NIC設定が適用されていません（待受に必要なアドレスを持つアダプタがありません）。\n" +
                  "　　→ 「NIC設定」で対象を選び、［適用］を押してUACを承認してください。";
        }

        // The name match ignores case, so a stored "ethernet" still finds "Ethernet".
        var target = adapters.FirstOrDefault(
            a => string.Equals(a.Name, selected, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            return $"アダプタ「{selected}」が見つかりません。\n" +
                   "　　→ USB-LANが抜けていないか、名前が変わっていないか確認してください。";

        var lacking = MissingOn(target, required);
        return lacking.Count == 0
            ? null
            : $"「{selected}」にNIC設定が適用されていません（無いアドレス: " +
              $"{string.Join(" / ", lacking)}）。\n" +
              "　　→ 「NIC設定」で対象を選び、［適用］を押してUACを承認してください。";
    }

    /// <summary>
    /// IPAddress.Parse throws on bad input, so this must only be reached after
    /// ValidateNetworkSettings returned null. A blank ListenAddress listens on every address and
    /// is not required; RaLocalAddress is required only when DHCPv6 is enabled.
    /// </summary>
    private static IEnumerable<IPAddress> RequiredAddresses(SimulatorConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.ListenAddress)) yield return IPAddress.Parse(config.ListenAddress);
        yield return IPAddress.Parse(config.DhcpSimulatorAddress);
        if (config.Dhcpv6Enabled) yield return IPAddress.Parse(config.RaLocalAddress);
    }

    private static List<IPAddress> MissingOn(NicState adapter, IReadOnlyList<IPAddress> required)
    {
        // Adapter strings that fail to parse are dropped, so a malformed entry counts as absent
        // instead of throwing.
        var present = adapter.Ipv4Addresses.Concat(adapter.Ipv6Addresses)
            .Select(a => IPAddress.TryParse(a.Address, out var ip) ? ip : null)
            .Where(ip => ip is not null)
            .ToList();
        // Distinct keeps an address required twice, such as ListenAddress equal to
        // DhcpSimulatorAddress, from being listed twice.
        return required.Distinct().Where(want => !present.Any(have => have!.Equals(want))).ToList();
    }
}
