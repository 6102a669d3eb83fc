/*
 * Counts channels in use against a capacity read from a delegate on every call, so a change in
 * capacity applies to the next acquire. Acquire and release share one lock, and a capacity of zero
 * or below means no limit.
 */
using System;
using System.Linq;

namespace HikariDenwaSimulator
{
    /// <summary>
    /// 話中チャンネル。同時にいくつの通話を維持できるかを管理する。
    ///
    /// 使い方：
    ///   if (!channelPool.TryAcquire(1)) { /* 空きなし */ }
    ///   try  { /* チャンネルを保持したまま通話する */ }
    ///   finally { channelPool.Release(1); } // 必ずfinallyで返す
    /// </summary>
    public sealed class ChannelPool
    {
        private readonly Func<int> _capacityProvider;

        private int _inUse;
        private readonly object _lock = new();

        public ChannelPool(Func<int> capacityProvider)
        {
            _capacityProvider = capacityProvider;
        }

        public int Capacity => Math.Max(0, _capacityProvider());

        public int InUse
        {
            get { lock (_lock) return _inUse; }
        }

        /// <summary>count本を一度に借りる。足りなければ一本も借りない。Capacity が 0 なら上限なしとして扱う</summary>
        public bool TryAcquire(int count)
        {
            lock (_lock)
            {
                var capacity = Capacity;
                // Example: with capacity 2 and 1 in use, TryAcquire(1) succeeds, while
                // TryAcquire(2) fails and leaves the count unchanged.
                if (capacity > 0 && _inUse + count > capacity)
                    return false;

                _inUse += count;
                return true;
            }
        }

        public void Release(int count)
        {
            lock (_lock)
            {
                // Releasing more than is held clamps the count to zero instead of letting it go
                // negative.
                _inUse = Math.Max(0, _inUse - count);
            }
        }
    }
}
