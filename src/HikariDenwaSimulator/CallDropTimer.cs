/*
 * Keeps at most one pending delayed drop. Each ScheduleAsync cancels the previous token source and
 * installs its own, then after the delay runs drop only if its source is still current and not
 * cancelled. Cancel clears whatever is pending, and the delay function can be injected for tests.
 */
namespace HikariDenwaSimulator;

/// <summary>
/// 切断タイマーを一つだけに絞る
/// </summary>
internal sealed class CallDropTimer
{
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _pending;
    private readonly object _sync = new();

    internal CallDropTimer(Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
    }

    /// <summary>
    /// 前の保留を捨ててから置く。drop は保留が生きているとき一度だけ呼ぶ
    /// </summary>
    public async Task ScheduleAsync(TimeSpan duration, Action drop)
    {
        CancellationTokenSource pending;
        lock (_sync)
        {
            _pending?.Cancel();
            pending = new CancellationTokenSource();
            _pending = pending;
        }

        try
        {
            await _delay(duration, pending.Token);

            bool live;
            lock (_sync)
            {
                // Checked under the lock so that a Cancel or a newer schedule arriving as the
                // delay ends still stops the drop; for example, when A is followed by B, A finds B
                // in _pending and skips drop.
                live = ReferenceEquals(_pending, pending) && !pending.IsCancellationRequested;
                if (live)
                    _pending = null;
            }

            if (live)
                drop();
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
            // キャンセルは正常な終わり方。飲み込んでよい
        }
        finally
        {
            lock (_sync)
            {
                // Clears only its own entry so a newer schedule's source is left in place.
                if (ReferenceEquals(_pending, pending))
                    _pending = null;
                pending.Dispose();
            }
        }
    }

    /// <summary>残っている予約を消す</summary>
    public void Cancel()
    {
        lock (_sync)
        {
            _pending?.Cancel();
            _pending = null;
        }
    }
}
