/*
 * Running counter whose per-second rate is sampled lazily, only when perSecond is read more than a
 * second after the last sample.
 */
using System;

namespace uLobby
{
    public class Statistic
    {
        internal long total;
        long _lastValue;
        long _perSecond;
        DateTime _lastSecond = DateTime.Now;
        TimeSpan _interval = TimeSpan.FromSeconds(1);

        internal Statistic()
        {
        }

        public long perSecond
        {
            get
            {
                DateTime now = DateTime.Now;
                if (now > _lastSecond + _interval)
                {
                    TimeSpan delta = now - _lastSecond;
                    // Example: total went from 100 to 350 over 2.5 s, so the rate is round(250 /
                    // 2.5) = 100; reads in between return the cached value.
                    _perSecond = (long)Math.Round((total - _lastValue) / delta.TotalSeconds);
                    _lastValue = total;
                    _lastSecond = now;
                }

                return _perSecond;
            }
        }

        internal void Increment(uint amount)
        {
            total += amount;
        }

        internal void Decrement(uint amount)
        {
            total -= amount;
        }

        public static implicit operator long(Statistic statistic)
        {
            return statistic.total;
        }

        public override string ToString()
        {
            // Because this reads perSecond, formatting can itself take a new sample.
            return total + " (" + perSecond + " / s)";
        }
    }
}
