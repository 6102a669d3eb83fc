/*
 * Declares an attached State property of type StatusState that any DependencyObject can carry,
 * read and written through the static GetState and SetState pair, with Idle as the value when
 * nothing has been set.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// 状態ピルの「状態Enum」添付プロパティ。
/// XAMLで `theme:StatusProps.State="Ringing"` のように書き、Enum→色の対応を単一の真実に保つ。
/// </summary>
public static class StatusProps
{
    /// <summary>
    /// The registered name "State" matches the Get/Set method suffix, which is what lets XAML
    /// resolve StatusProps.State as an attached property.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(StatusState),
            typeof(StatusProps),
            new FrameworkPropertyMetadata(StatusState.Idle));

    public static void SetState(DependencyObject element, StatusState value)
        => element.SetValue(StateProperty, value);

    public static StatusState GetState(DependencyObject element)
        => (StatusState)element.GetValue(StateProperty);
}
