namespace HikariDenwa.Core.Network;

public enum NicRisk { Advanced }

public sealed class NicProfileAddress
{
    public string Address { get; set; } = "";
    public int PrefixLength { get; set; }
}

public sealed class NicProfileRoute
{
    public string DestinationPrefix { get; set; } = "";

    /// <summary>ルーター広告（RA）でこの経路を広報する。</summary>
    public bool Publish { get; set; }

    /// <summary>False: the route is only removed on revert, never created on apply.</summary>
    public bool AddOnApply { get; set; } = true;
}

/// <summary>
/// 一つのアダプタに当てるNIC設定一式（アドレス、IPv6広報、経路）。
/// </summary>
public sealed class NicProfile
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public NicRisk Risk { get; set; }

    /// <summary>Turns on IPv6 router advertisements on the adapter.</summary>
    public bool AdvertiseIpv6 { get; set; }

    /// <summary>Sets the M and O flags of the advertisements (addresses and other settings by DHCPv6).</summary>
    public bool RaManagedFlags { get; set; }

    public List<NicProfileAddress> Ipv4Addresses { get; } = new();
    public List<NicProfileAddress> Ipv6Addresses { get; } = new();
    public List<NicProfileRoute> Routes { get; } = new();
}
