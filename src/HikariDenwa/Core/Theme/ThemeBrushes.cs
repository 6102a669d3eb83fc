/*
 * Looks up SolidColorBrush resources by key from the running application's resources, with named
 * shortcuts for status and text brushes; each property calls Get again on every access.
 */
using System.Windows;
using System.Windows.Media;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// テーマで定義したブラシを、コードからも取得するためのヘルパ。
/// XAMLでは {StaticResource Brush.Status.Ringing} のように書く。
/// </summary>
public static class ThemeBrushes
{
    /// <summary>
    /// FindResource throws when the key is not found, and the cast throws when the resource is not
    /// a SolidColorBrush; Application.Current must exist.
    /// </summary>
    public static SolidColorBrush Get(string key) =>
        (SolidColorBrush)Application.Current.FindResource(key);

    public static SolidColorBrush Idle => Get("Brush.Status.Idle");
    public static SolidColorBrush Ringing => Get("Brush.Status.Ringing");
    /// <summary>
    /// Talking reuses the Ok status key, so it shares that fill, while Ok below returns the
    /// separate .Text variant.
    /// </summary>
    public static SolidColorBrush Talking => Get("Brush.Status.Ok");

    public static SolidColorBrush Ok => Get("Brush.Status.Ok.Text");
    public static SolidColorBrush Warn => Get("Brush.Status.Warn.Text");
    public static SolidColorBrush Error => Get("Brush.Status.Error.Text");

    public static SolidColorBrush TextPrimary => Get("Brush.Text.Primary");
    public static SolidColorBrush TextSecondary => Get("Brush.Text.Secondary");
    public static SolidColorBrush TextMuted => Get("Brush.Text.Muted");
}
