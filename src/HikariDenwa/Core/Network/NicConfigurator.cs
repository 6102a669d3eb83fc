using System.Buffers.Binary;
using System.Net;
using System.Numerics;
using System.Text;

namespace HikariDenwa.Core.Network;

public enum NicCommandMode
{
    /// <summary>Apply and revert each run as their own elevated script.</summary>
    SplitApplyRevert
}

/// <summary>
/// NIC設定を当てる・外す。アダプタを変えるには管理者権限が要るので、作ったスクリプトは
/// UACを通して管理者として動かす。スクリプトとその出力は一時フォルダの下の作業フォルダ
/// （名前は name）に書き、読み戻す。
/// </summary>
public sealed class NicConfigurator
{
    /// <summary>Output is what the script printed, or null when nothing ran.</summary>
    public sealed record Result(bool Success, string Message, string? Output);

    // UACの確認を利用者が読んで答えるまで待つ。
    private static readonly TimeSpan ElevatedTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(30);

    private readonly string _folder;

    // SplitApplyRevert is the only mode, so the mode needs no field.
    public NicConfigurator(NicCommandMode mode, string name) => _folder = Path.Combine(Path.GetTempPath(), name);

    public Result Apply(string adapter, NicProfile profile)
    {
        var body = new StringBuilder();
        // A DHCP-enabled interface refuses a fixed IPv4 address, so DHCP is turned off first.
        if (profile.Ipv4Addresses.Count > 0)
            body.AppendLine("    Set-NetIPInterface -InterfaceAlias $nic -AddressFamily IPv4 -Dhcp Disabled");
        foreach (var a in profile.Ipv4Addresses.Concat(profile.Ipv6Addresses))
            body.AppendLine($"    New-NetIPAddress -InterfaceAlias $nic -IPAddress '{E(a.Address)}' -PrefixLength {a.PrefixLength} | Out-Null");
        if (profile.AdvertiseIpv6 || profile.RaManagedFlags)
            body.AppendLine("    Set-NetIPInterface -InterfaceAlias $nic -AddressFamily IPv6" + Ipv6Flags(profile, "Enabled"));
        foreach (var r in profile.Routes.Where(r => r.AddOnApply))
        {
            // The on-link route of an added address already exists, so it is only marked for publishing.
            var publish = r.Publish ? "Yes" : "No";
            body.AppendLine($"    if (Get-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(r.DestinationPrefix)}' -ErrorAction SilentlyContinue) " +
                $"{{ Set-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(r.DestinationPrefix)}' -Publish {publish} }} " +
                $"else {{ New-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(r.DestinationPrefix)}' -Publish {publish} | Out-Null }}");
        }
        return RunElevated("apply", adapter, body.ToString(),
            $"「{adapter}」に「{profile.Name}」を適用しました。",
            $"「{adapter}」に「{profile.Name}」を適用できませんでした: ");
    }

    /// <summary>
    /// Removes every route the profile lists (AddOnApply false ones too) and its addresses, and
    /// turns off what Apply turned on. Routes and addresses already gone are skipped.
    /// </summary>
    public Result Revert(string adapter, NicProfile profile)
    {
        var body = new StringBuilder();
        foreach (var r in profile.Routes)
            body.AppendLine($"    Remove-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(r.DestinationPrefix)}' -Confirm:$false -ErrorAction SilentlyContinue");
        foreach (var a in profile.Ipv4Addresses.Concat(profile.Ipv6Addresses))
            body.AppendLine($"    Remove-NetIPAddress -InterfaceAlias $nic -IPAddress '{E(a.Address)}' -Confirm:$false -ErrorAction SilentlyContinue");
        if (profile.AdvertiseIpv6 || profile.RaManagedFlags)
            body.AppendLine("    Set-NetIPInterface -InterfaceAlias $nic -AddressFamily IPv6" + Ipv6Flags(profile, "Disabled"));
        if (profile.Ipv4Addresses.Count > 0)
            body.AppendLine("    Set-NetIPInterface -InterfaceAlias $nic -AddressFamily IPv4 -Dhcp Enabled");
        return RunElevated("revert", adapter, body.ToString(),
            $"「{adapter}」から「{profile.Name}」を取り消しました。",
            $"「{adapter}」の「{profile.Name}」を取り消せませんでした: ");
    }

    /// <summary>
    /// 委譲プレフィックス宛の経路を、BRUのリンクローカルアドレスを次ホップにして張る。前の経路は張り替える。
    /// </summary>
    public Result ApplyDelegatedRoute(string adapter, string prefix, int prefixLength, string nextHop)
    {
        var destination = ComputeNetworkPrefix(prefix, prefixLength);
        // An address seen on a socket carries its scope ("%12"), which New-NetRoute refuses.
        var hop = nextHop.Split('%')[0];
        var body =
            $"    Remove-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(destination)}' -Confirm:$false -ErrorAction SilentlyContinue\n" +
            $"    New-NetRoute -InterfaceAlias $nic -DestinationPrefix '{E(destination)}' -NextHop '{E(hop)}' | Out-Null\n";
        return RunElevated("route", adapter, body,
            $"{destination} の経路をBRU（{hop}）経由で張りました。",
            $"{destination} の経路を張れませんでした: ");
    }

    /// <summary>Whether the adapter has a route to the prefix. A failed query counts as no route.</summary>
    public static bool HasRoute(string adapter, string destinationPrefix)
    {
        var result = CommandRunner.RunPowerShell(
            $"[bool](Get-NetRoute -InterfaceAlias '{E(adapter)}' -DestinationPrefix '{E(destinationPrefix)}' -ErrorAction SilentlyContinue)", QueryTimeout);
        return result.Success && string.Equals(result.Output.Trim(), "True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"2001:db8:1:2::5", 64 → "2001:db8:1:2::/64"; IPv4 the same way.</summary>
    public static string ComputeNetworkPrefix(string address, int prefixLength)
    {
        var bytes = IPAddress.Parse(address).GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] &= (byte)(0xFF << (8 - Math.Clamp(prefixLength - i * 8, 0, 8)));
        return $"{new IPAddress(bytes)}/{prefixLength}";
    }

    /// <summary>"255.255.255.0" → 24. A mask whose ones aren't contiguous throws FormatException.</summary>
    public static int SubnetMaskToPrefixLength(string mask)
    {
        var bits = BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(mask).GetAddressBytes());
        var length = BitOperations.LeadingZeroCount(~bits);
        if (bits != (length == 0 ? 0u : uint.MaxValue << (32 - length)))
            throw new FormatException($"サブネットマスク {mask} は1のビットが連続していません。");
        return length;
    }

    private static string E(string value) => CommandRunner.EscapeForPowerShell(value);

    private static string Ipv6Flags(NicProfile profile, string state) =>
        (profile.AdvertiseIpv6 ? $" -Advertising {state}" : "") +
        (profile.RaManagedFlags ? $" -ManagedAddressConfiguration {state} -OtherStatefulConfiguration {state}" : "");

    /// <summary>
    /// Writes the script into the working folder and runs it elevated through a launcher, which
    /// prints what the script wrote to its output file and exits with its code.
    /// </summary>
    private Result RunElevated(string job, string adapter, string body, string done, string failed)
    {
        Directory.CreateDirectory(_folder);
        var scriptPath = Path.Combine(_folder, job + ".ps1");
        var outputPath = E(Path.Combine(_folder, job + ".txt"));
        // 管理者として動く側。失敗したら理由を出力ファイルに書いて 1 で終わる。
        // Windows PowerShell reads a script without a BOM in the ANSI code page, so it is written with one.
        File.WriteAllText(scriptPath,
            "$ErrorActionPreference = 'Stop'\n" +
            $"$nic = '{E(adapter)}'\n" +
            "try {\n" + body + "} catch {\n" +
            $"    Set-Content -LiteralPath '{outputPath}' -Value $_.Exception.Message -Encoding UTF8\n" +
            "    exit 1\n}\n",
            new UTF8Encoding(true));
        var launcher =
            $"Remove-Item -LiteralPath '{outputPath}' -ErrorAction SilentlyContinue\n" +
            "try {\n" +
            "    $p = Start-Process -FilePath powershell.exe -Verb RunAs -Wait -PassThru -WindowStyle Hidden -ErrorAction Stop " +
            $"-ArgumentList '-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{E(scriptPath)}\"'\n" +
            "} catch {\n" +
            "    '管理者として実行できませんでした（UACで承認されなかったと思われます）: ' + $_.Exception.Message\n" +
            "    exit 1\n}\n" +
            $"if (Test-Path -LiteralPath '{outputPath}') {{ Get-Content -LiteralPath '{outputPath}' -Encoding UTF8 -Raw }}\n" +
            "exit $p.ExitCode\n";
        var result = CommandRunner.RunPowerShell(launcher, ElevatedTimeout);
        return new(result.Success, result.Success ? done : failed + result.Message, result.Output);
    }
}
