// TEMPORARY SKELETON (to be replaced by issue 4's real files)
namespace HikariDenwa.Core.Network;

public static class CommandRunner
{
    public sealed record CommandResult(bool Success, string Output, string Message);
    public static CommandResult RunPowerShell(string script, TimeSpan timeout) => throw new NotImplementedException();
    public static string EscapeForPowerShell(string value) => throw new NotImplementedException();
}
public sealed class NicAddress { public string Address { get; set; } = ""; }
public sealed record NicPersistentRoute(string Destination, string NextHop);
public sealed class NicState
{
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public bool IsLinkUp { get; init; }
    public IReadOnlyList<NicAddress> Ipv4Addresses { get; init; } = Array.Empty<NicAddress>();
    public IReadOnlyList<NicAddress> Ipv6Addresses { get; init; } = Array.Empty<NicAddress>();
    public string Ipv6Advertising { get; init; } = "";
    public IReadOnlyList<NicPersistentRoute> PersistentRoutes { get; init; } = Array.Empty<NicPersistentRoute>();
}
public static class NicInspector
{
    public static Task<IReadOnlyList<NicState>> EnumerateAsync() => throw new NotImplementedException();
    public static NicState? Find(string name) => throw new NotImplementedException();
}
public enum NicRisk { Advanced }
public enum NicCommandMode { SplitApplyRevert }
public sealed class NicProfileAddress { public string Address { get; set; } = ""; public int PrefixLength { get; set; } }
public sealed class NicProfileRoute { public string DestinationPrefix { get; set; } = ""; public bool Publish { get; set; } public bool AddOnApply { get; set; } = true; }
public sealed class NicProfile
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public NicRisk Risk { get; set; }
    public bool AdvertiseIpv6 { get; set; }
    public bool RaManagedFlags { get; set; }
    public List<NicProfileAddress> Ipv4Addresses { get; } = new();
    public List<NicProfileAddress> Ipv6Addresses { get; } = new();
    public List<NicProfileRoute> Routes { get; } = new();
}
public sealed class NicConfigurator
{
    public sealed record Result(bool Success, string Message, string? Output);
    public NicConfigurator(NicCommandMode mode, string name) { }
    public Result Apply(string adapter, NicProfile profile) => throw new NotImplementedException();
    public Result Revert(string adapter, NicProfile profile) => throw new NotImplementedException();
    public Result ApplyDelegatedRoute(string adapter, string prefix, int prefixLength, string nextHop) => throw new NotImplementedException();
    public static bool HasRoute(string adapter, string destinationPrefix) => throw new NotImplementedException();
    public static string ComputeNetworkPrefix(string address, int prefixLength) => throw new NotImplementedException();
    public static int SubnetMaskToPrefixLength(string mask) => throw new NotImplementedException();
}
