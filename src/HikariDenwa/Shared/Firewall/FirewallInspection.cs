/*
 * Checks, without changing anything, whether Windows Firewall lets inbound traffic reach a given
 * executable on the profile of a given network adapter. Inspect runs a generated PowerShell script
 * through CommandRunner, which collects the adapter's network category, the rules tied to the
 * executable's path and each firewall profile's enabled flag as compact JSON. Parse turns that
 * JSON into records and passes them to Evaluate, which alone decides the verdict. A failed script
 * run or malformed JSON comes back as an Unknown verdict carrying the error text instead of an
 * exception.
 */
using System.Text.Json;
using HikariDenwa.Core.Network;

namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// このEXEがWindowsファイアウォールで受信を許されているかを調べる
/// 読み取り専用で、見えている設定を整理してそのまま返す。足りないぶんは補わない
/// Get-NetFirewallApplicationFilter を使う
/// </summary>
public sealed record FirewallRuleInfo(
    string Direction,   // Inbound / Outbound
    string Action,      // Allow / Block
    bool Enabled,
    string Profile);    // Any / Domain / Private / Public

/// <summary>
/// On Inspect's failure paths Category is empty and the verdict is Unknown; otherwise Category
/// holds the profile that Evaluate matched rules against.
/// </summary>
public sealed record FirewallInspection(
    FirewallVerdict Verdict,
    string Category,      // NetworkCategory から決めたプロファイル名。確認できなかったとき "Public" を入れている
    bool CategoryAssumed, // カテゴリが確かに分かっていたなら false
    string? Error = null);

public static class FirewallInspector
{
    /// <summary>読み取り専用。規則もカテゴリも書き換えない</summary>
    public static FirewallInspection Inspect(string exePath, string adapterName)
    {
        // The 60-second limit is passed to CommandRunner; when the run fails, its message becomes
        // the inspection's error.
        var result = CommandRunner.RunPowerShell(BuildScript(exePath, adapterName), TimeSpan.FromSeconds(60));
        if (!result.Success)
            return new FirewallInspection(FirewallVerdict.Unknown, "", false, result.Message);

        try
        {
            return Parse(result.Output);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return new FirewallInspection(FirewallVerdict.Unknown, "", false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// 判定の本体。入力だけから結果が決まるので、PowerShell を動かさずに試せる
    /// 規則が一つもなければ NoRule にする。与えられていない許可を補わない
    /// </summary>
    public static FirewallInspection Evaluate(
        IReadOnlyList<FirewallRuleInfo> rules, string category, IReadOnlyList<string> disabledProfiles)
    {
        // Example: an empty or whitespace category becomes "Public" with CategoryAssumed set,
        // "DomainAuthenticated" becomes "Domain" to match firewall profile names, and "Private"
        // passes through unchanged.
        var categoryAssumed = string.IsNullOrWhiteSpace(category);
        // 「識別されていないネットワーク」は戻り値の列挙体に入れず、CategoryAssumed で伝える
        var profile = categoryAssumed ? "Public"
            : string.Equals(category, "DomainAuthenticated", StringComparison.OrdinalIgnoreCase) ? "Domain"
            : category;

        // ファイアウォール自体がそのプロファイルで止まっているなら規則を調べるまでもない
        if (disabledProfiles.Any(p => string.Equals(p, profile, StringComparison.OrdinalIgnoreCase)))
            return new FirewallInspection(FirewallVerdict.Allowed, profile, categoryAssumed);

        // Only enabled inbound rules whose profile list names this profile or Any count; outbound
        // and disabled rules never affect the verdict.
        var applied = rules.Where(r => r.Enabled
            && string.Equals(r.Direction, "Inbound", StringComparison.OrdinalIgnoreCase)
            && Covers(r.Profile, profile)).ToList();

        // Block outranks Allow: one Allow and one Block rule on the same profile give Blocked, and
        // no matching rule gives NoRule.
        var verdict = applied.Any(r => string.Equals(r.Action, "Block", StringComparison.OrdinalIgnoreCase)) ? FirewallVerdict.Blocked
            : applied.Any(r => string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)) ? FirewallVerdict.Allowed
            : FirewallVerdict.NoRule;

        return new FirewallInspection(verdict, profile, categoryAssumed);
    }

    /// <summary>
    /// Runs the blocking inspection on the thread pool so a UI caller can await it.
    /// </summary>
    public static Task<FirewallInspection> InspectAsync(string exePath, string adapterName)
        => Task.Run(() => Inspect(exePath, adapterName));

    /// <summary>
    /// Both values go inside single-quoted PowerShell strings, so they are escaped first. A null
    /// adapter name becomes empty, which makes the script skip the connection-profile lookup and
    /// leave the category empty. Rules and profiles are wrapped in @() so they serialize as arrays
    /// even with zero or one item, and Enabled is turned into a real boolean for GetBoolean.
    /// </summary>
    private static string BuildScript(string exePath, string adapterName)
    {
        var exe = CommandRunner.EscapeForPowerShell(exePath);
        var nic = CommandRunner.EscapeForPowerShell(adapterName ?? "");
        return
            $"$exe = '{exe}'; $nic = '{nic}'; $cat = ''; " +
            "if ($nic) { $p = Get-NetConnectionProfile -InterfaceAlias $nic -ErrorAction SilentlyContinue | Select-Object -First 1; if ($p) { $cat = [string]$p.NetworkCategory } }; " +
            "$rules = @(Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue | Where-Object { $_.Program -ieq $exe } | ForEach-Object { " +
            "$r = $_ | Get-NetFirewallRule; [pscustomobject]@{ Direction = [string]$r.Direction; Action = [string]$r.Action; Enabled = ([string]$r.Enabled -eq 'True'); Profile = [string]$r.Profile } }); " +
            "$profiles = @(Get-NetFirewallProfile | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Name; Enabled = ([string]$_.Enabled -eq 'True') } }); " +
            "[pscustomobject]@{ Category = $cat; Rules = $rules; Profiles = $profiles } | ConvertTo-Json -Depth 4 -Compress";
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException and a value of the wrong JSON kind throws
    /// InvalidOperationException; Inspect catches both. A null Category becomes empty, and
    /// therefore assumed.
    /// </summary>
    internal static FirewallInspection Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var category = root.GetProperty("Category").GetString() ?? "";
        var rules = root.GetProperty("Rules").EnumerateArray()
            .Select(r => new FirewallRuleInfo(
                r.GetProperty("Direction").GetString() ?? "",
                r.GetProperty("Action").GetString() ?? "",
                r.GetProperty("Enabled").GetBoolean(),
                r.GetProperty("Profile").GetString() ?? ""))
            .ToList();
        // Only profiles reported as disabled are kept, by name, for Evaluate to compare with the
        // chosen profile.
        var disabled = root.GetProperty("Profiles").EnumerateArray()
            .Where(p => !p.GetProperty("Enabled").GetBoolean())
            .Select(p => p.GetProperty("Name").GetString() ?? "")
            .ToList();

        return Evaluate(rules, category, disabled);
    }

    /// <summary>
    /// Rule profiles arrive as a comma list such as "Domain, Private": after trimming, Private
    /// matches and Public does not, and an Any entry matches every profile.
    /// </summary>
    private static bool Covers(string ruleProfile, string profile) =>
        ruleProfile.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(p => string.Equals(p, "Any", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(p, profile, StringComparison.OrdinalIgnoreCase));
}
