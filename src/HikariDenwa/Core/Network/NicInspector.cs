using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace HikariDenwa.Core.Network;

public sealed record NicAddress(string Address);

/// <summary>A route of the adapter kept in the persistent store, as Get-NetRoute shows it.</summary>
public sealed record NicPersistentRoute(string Destination, string NextHop);

/// <summary>
/// One adapter as seen now. Ipv6Advertising and PersistentRoutes come from PowerShell and stay
/// empty when that query fails.
/// </summary>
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

/// <summary>
/// アダプタの状態を読む。読み取り専用で、何も書き換えない。
/// </summary>
public static class NicInspector
{
    // @() keeps both lists JSON arrays even with zero or one item.
    private const string Script =
        "$ifs = @(Get-NetIPInterface -AddressFamily IPv6 -ErrorAction SilentlyContinue | ForEach-Object { [pscustomobject]@{ Alias = [string]$_.InterfaceAlias; Advertising = [string]$_.Advertising } }); " +
        "$routes = @(Get-NetRoute -PolicyStore PersistentStore -ErrorAction SilentlyContinue | ForEach-Object { [pscustomobject]@{ Alias = [string]$_.InterfaceAlias; Destination = [string]$_.DestinationPrefix; NextHop = [string]$_.NextHop } }); " +
        "[pscustomobject]@{ Interfaces = $ifs; Routes = $routes } | ConvertTo-Json -Depth 3 -Compress";

    public static Task<IReadOnlyList<NicState>> EnumerateAsync() => Task.Run(Enumerate);

    /// <summary>The adapter whose name matches, ignoring case, or null.</summary>
    public static NicState? Find(string name) =>
        Enumerate().FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    private static IReadOnlyList<NicState> Enumerate()
    {
        var advertising = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var routes = new List<(string Alias, NicPersistentRoute Route)>();
        var result = CommandRunner.RunPowerShell(Script, TimeSpan.FromSeconds(30));
        if (result.Success)
        {
            try
            {
                using var doc = JsonDocument.Parse(result.Output);
                foreach (var i in doc.RootElement.GetProperty("Interfaces").EnumerateArray())
                    advertising[i.GetProperty("Alias").GetString() ?? ""] = i.GetProperty("Advertising").GetString() ?? "";
                foreach (var r in doc.RootElement.GetProperty("Routes").EnumerateArray())
                    routes.Add((r.GetProperty("Alias").GetString() ?? "",
                        new(r.GetProperty("Destination").GetString() ?? "", r.GetProperty("NextHop").GetString() ?? "")));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // 読めた途中までの分も捨て、失敗したときと同じく空のままにする。
                advertising.Clear();
                routes.Clear();
            }
        }

        return NetworkInterface.GetAllNetworkInterfaces().Select(nic =>
        {
            var unicast = nic.GetIPProperties().UnicastAddresses;
            return new NicState
            {
                Name = nic.Name,
                Status = nic.OperationalStatus.ToString(),
                IsLinkUp = nic.OperationalStatus == OperationalStatus.Up,
                Ipv4Addresses = unicast.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => new NicAddress(u.Address.ToString())).ToList(),
                Ipv6Addresses = unicast.Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(u => new NicAddress(u.Address.ToString())).ToList(),
                Ipv6Advertising = advertising.GetValueOrDefault(nic.Name, ""),
                PersistentRoutes = routes.Where(r => string.Equals(r.Alias, nic.Name, StringComparison.OrdinalIgnoreCase)).Select(r => r.Route).ToList(),
            };
        }).ToList();
    }
}
