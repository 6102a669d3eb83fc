/*
 * Builds a WAN-side NIC profile from the simulator settings and hands it to one shared
 * configurator for applying, reverting and installing the delegated route. Apply, Revert and
 * ApplyDelegatedRoute first validate the network settings. On a validation message they return a
 * failed result that carries it, without touching the adapter. Revert also reads the adapter's
 * current persistent routes and folds in any link-local-next-hop routes missing from the profile,
 * so the configurator reverts them together with the profile's own routes.
 */
using HikariDenwa.Core.Network;

namespace HikariDenwaSimulator;

public static class NicConfigurationManager
{
    /// <summary>
    /// Every call shares this instance, so its command mode and name are fixed for the process
    /// lifetime.
    /// </summary>
    private static readonly NicConfigurator Configurator = new(NicCommandMode.SplitApplyRevert, "HikariDenwaSimulator_NicConfig");

    public static NicConfigurator.Result Apply(SimulatorConfig config)
    {
        var validation = config.ValidateNetworkSettings();
        return validation is null ? Configurator.Apply(config.NetworkInterfaceName, BuildProfile(config)) : new(false, validation, null);
    }

    public static NicConfigurator.Result Revert(SimulatorConfig config)
    {
        var validation = config.ValidateNetworkSettings();
        if (validation is not null) return new(false, validation, null);
        var profile = BuildProfile(config);
        // 取り消す前に、今この端子に張られている永続経路を控えておき、
        // 次ホップがリンクローカル（BRU）でプロファイルに無い経路も一緒に消す。
        var existingRoutes = string.IsNullOrWhiteSpace(config.NetworkInterfaceName)
            ? Array.Empty<NicPersistentRoute>()
            : NicInspector.Find(config.NetworkInterfaceName)?.PersistentRoutes ?? Array.Empty<NicPersistentRoute>();
        // This must run before Configurator.Revert, because it mutates the profile in place and
        // only the augmented profile carries the stray routes into the revert.
        var strayRoutes = AddStrayBruRoutes(profile, existingRoutes);
        var result = Configurator.Revert(config.NetworkInterfaceName, profile);
        // The message is extended only when at least one stray route was found and the revert
        // succeeded; otherwise the configurator's result is returned unchanged.
        if (strayRoutes.Count <= 0 || !result.Success) return result;
        return result with { Message = result.Message + " 別の設定で張られていたBRU経路も消しました: " + string.Join(" / ", strayRoutes) + "。" };
    }

    // 次ホップがリンクローカルアドレス（BRU）の経路のうちプロファイルに無いものを見つけたら、
    // それもプロファイルに追加する（適用時には追加しない）。見つけた経路の宛先を返す。
    internal static IReadOnlyList<string> AddStrayBruRoutes(NicProfile profile, IEnumerable<NicPersistentRoute> existing)
    {
        var strayRoutes = new List<string>();
        foreach (var route in existing)
        {
            // Next hops that don't parse as an IP address, or that aren't IPv6 link-local, are
            // skipped.
            if (!System.Net.IPAddress.TryParse(route.NextHop, out var hop) || !hop.IsIPv6LinkLocal) continue;
            // Destinations are compared case-insensitively, so a route already in the profile is
            // neither duplicated nor reported.
            if (profile.Routes.Any(r => string.Equals(r.DestinationPrefix, route.Destination, StringComparison.OrdinalIgnoreCase))) continue;
            profile.Routes.Add(new() { DestinationPrefix = route.Destination, AddOnApply = false });
            strayRoutes.Add(route.Destination);
        }
        return strayRoutes;
    }

    public static NicConfigurator.Result ApplyDelegatedRoute(SimulatorConfig config, string bruLinkLocal)
    {
        var validation = config.ValidateNetworkSettings();
        return validation is null
            ? Configurator.ApplyDelegatedRoute(config.NetworkInterfaceName, config.Dhcpv6DelegatedPrefix, config.Dhcpv6DelegatedPrefixLength, bruLinkLocal)
            : new(false, validation, null);
    }

    /// <summary>
    /// Looks only for the computed delegated network prefix on the named interface and, unlike the
    /// other operations, runs no settings validation.
    /// </summary>
    public static bool HasDelegatedRoute(SimulatorConfig config) =>
        NicConfigurator.HasRoute(config.NetworkInterfaceName, NicConfigurator.ComputeNetworkPrefix(config.Dhcpv6DelegatedPrefix, config.Dhcpv6DelegatedPrefixLength));

    private static NicProfile BuildProfile(SimulatorConfig config)
    {
        var profile = new NicProfile
        {
            Name = "Simulator実機試験（WAN側）",
            Description = "BRUの回線ポート直結用。Simulatorが網とSIPサーバーのふりをするための構成。",
            Risk = NicRisk.Advanced,
            AdvertiseIpv6 = true,
            RaManagedFlags = true
        };
        if (!string.IsNullOrWhiteSpace(config.ListenAddress) && !System.Net.IPAddress.Parse(config.ListenAddress).Equals(System.Net.IPAddress.Parse(config.DhcpSimulatorAddress)))
            profile.Ipv4Addresses.Add(new() { Address = config.ListenAddress, PrefixLength = 32 });
        profile.Ipv4Addresses.Add(new() { Address = config.DhcpSimulatorAddress, PrefixLength = NicConfigurator.SubnetMaskToPrefixLength(config.DhcpSubnetMask) });
        profile.Ipv6Addresses.Add(new() { Address = config.RaLocalAddress, PrefixLength = config.RaLocalPrefixLength });
        profile.Routes.Add(new() { DestinationPrefix = NicConfigurator.ComputeNetworkPrefix(config.RaLocalAddress, config.RaLocalPrefixLength), Publish = true });
        // The delegated-prefix route is listed but not added on apply; ApplyDelegatedRoute
        // installs it separately, and keeping it in the profile puts it within the scope of
        // Revert.
        profile.Routes.Add(new() { DestinationPrefix = NicConfigurator.ComputeNetworkPrefix(config.Dhcpv6DelegatedPrefix, config.Dhcpv6DelegatedPrefixLength), AddOnApply = false });
        return profile;
    }
}
