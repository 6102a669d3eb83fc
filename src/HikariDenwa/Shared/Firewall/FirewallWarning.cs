/*
 * Tells the user what an inspection result means for receiving traffic, using a log line and, in
 * two cases, a modal dialog. Loopback listen addresses are skipped and the profile name is put
 * into Japanese wording. After that, Blocked and NoRule each log and show a message box owned by
 * the window, Unknown only logs the error, and Allowed does nothing. The default text arguments
 * describe the main unit and its DHCP and SIP traffic, and callers may replace them.
 */
using System.Net;
using System.Windows;

namespace HikariDenwa.Shared.Firewall;

/// <summary>
/// 待受や発信の直前に置く注意
/// </summary>
public static class FirewallWarning
{
    public static void ShowIfNeeded(Window owner, FirewallInspection inspection, string listenAddress,
        Action<string> appendLog, string? blockedLogTraffic = "主装置からのDHCP・SIP",
        string blockedDialogTraffic = "主装置からのDHCP・DHCPv6・SIP", string peerName = "主装置",
        string unnoticedNote = "画面は緑になり、エラーも出ないため、気づけません。")
    {
        // 127.0.0.1 はOSの中で閉じる。ファイアウォールの規則の有無に関わらず短絡するので、警告も要らない
        if (IPAddress.TryParse(listenAddress, out var ip) && IPAddress.IsLoopback(ip)) return;

        // An assumed category always reads as public with a note about unidentified networks.
        // Known Public and Private names are translated, and any other name, such as Domain, is
        // shown as is.
        var category = inspection.CategoryAssumed
            ? $"パブリック（{peerName}直結のNICは「識別されていないネットワーク」になります）"
            : inspection.Category switch
            {
                "Public" => "パブリック",
                "Private" => "プライベート",
                _ => inspection.Category,
            };

        // Allowed has no case, so it passes with no log and no dialog.
        switch (inspection.Verdict)
        {
            case FirewallVerdict.Blocked:
                appendLog($"[ファイアウォール] ★このアプリへの受信が、{category}ネットワークでブロックされています。" +
                    $"このままでは{blockedLogTraffic}が1通も届きません。");
                // The dialog shows the running executable's name and full path, since the fix
                // steps ask the user to find the rule by that path.
                MessageBox.Show(owner,
                    "Windowsファイアウォールが、このアプリへの受信をブロックしています。\n\n" +
                    $"対象のネットワークの種類: {category}\n\n" +
                    $"このまま待受を開始しても、{blockedDialogTraffic}は1通も届きません。\n{unnoticedNote}\n\n" +
                    "直し方:\n" +
                    "　1. コントロールパネル → Windows Defender ファイアウォール\n" +
                    "　　 →「アプリに Windows Defender ファイアウォール経由の通信を許可する」→［設定の変更］\n" +
                    $"　2. {Path.GetFileName(Environment.ProcessPath)?.ToLowerInvariant()} のうち、［詳細］でパスがこのEXEのものを探す\n" +
                    "　3. その行の「パブリック」「プライベート」の両方にチェックを入れる\n\n" +
                    $"このEXEの場所:\n{Environment.ProcessPath}\n\n" +
                    "規則はEXEの場所ごとに作られます。EXEを別の場所へ移すと、もう一度確認が必要です。",
                    "ファイアウォールが受信をブロックしています", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;

            case FirewallVerdict.NoRule:
                appendLog("[ファイアウォール] このEXEの受信規則がまだありません。Windowsの確認が出たら、" +
                    "「パブリック ネットワーク」にもチェックを入れて許可してください。");
                // Asks the user to tick the public network box as well when Windows shows its
                // prompt, because the adapter facing the main unit is treated as public.
                MessageBox.Show(owner,
                    "このあと、Windowsファイアウォールの確認が出ます。\n\n" +
                    "「パブリック ネットワーク」にも必ずチェックを入れてから、［アクセスを許可する］を押してください。\n\n" +
                    $"{peerName}直結のNICは「パブリック」として扱われます。チェックを入れずに許可すると、\n" +
                    $"パブリック側にはブロックの規則が作られ、{peerName}からの通信が1通も届かなくなります。",
                    "ファイアウォールの確認が出ます", MessageBoxButton.OK, MessageBoxImage.Information);
                return;

            case FirewallVerdict.Unknown:
                appendLog($"[ファイアウォール] 受信規則を確認できませんでした（{inspection.Error}）。");
                return;
        }
    }
}
