/*
 * Issues 64-bit timestamps under a lock, with Unix milliseconds in the upper bits and a 16-bit
 * counter below. Each read exceeds the last one and any remote stamp passed to Observe.
 */
using System;
namespace Congregation.Core.Sync
{
    public sealed class HlcClock
    {
        public const int CounterBits = 16;
        public const long CounterMask = 0xFFFFL;

        private readonly object _gate = new();
        private long _last;

        public HlcClock(long initial = 0) { _last = initial; }

        public long Current
        {
            get
            {
                lock (_gate)
                {
                    var now = NowPacked();
                    // Two reads in the same millisecond give ms<<16, then ms<<16 + 1, so values
                    // never repeat or go backwards.
                    _last = now > _last ? now : _last + 1;
                    return _last;
                }
            }
        }

        public void Observe(long remoteHlc)
        {
            if (remoteHlc <= 0) return;
            lock (_gate)
            {
                // This only raises _last, so the next Current read returns a value above
                // remoteHlc.
                if (remoteHlc > _last) _last = remoteHlc;
            }
        }

        private static long NowPacked()
        {
            var unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return unixMs << CounterBits;
        }
    }
}
