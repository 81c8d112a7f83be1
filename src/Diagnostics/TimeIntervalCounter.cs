/*
 * Sliding-window and fixed-window counters driven by Environment.TickCount milliseconds.
 * TimeIntervalCounterLF splits its window into a ring of slots and keeps a running total, dropping
 * whole slots as time moves on; it takes no locks. TimeIntervalCounter wraps one
 * TimeIntervalCounterLF and locks it on every call. TimeIntervalCounterLite keeps a single total
 * that restarts once its whole span has passed. The internal constructors and methods that take
 * now let a caller supply the clock.
 */
using System;
using System.Runtime.CompilerServices;
using Photon.SocketServer.Annotations;

namespace Photon.SocketServer.Diagnostics
{
    public class TimeIntervalCounter
    {
        private readonly TimeIntervalCounterLF counter;

        /// <summary>
        /// Defaults to 10 steps. The window is truncated to whole milliseconds by the int cast.
        /// </summary>
        public TimeIntervalCounter(TimeSpan window) : this((int)window.TotalMilliseconds, 10, Environment.TickCount)
        {
        }

        public TimeIntervalCounter(TimeSpan window, int steps) : this((int)window.TotalMilliseconds, steps, Environment.TickCount)
        {
        }

        internal TimeIntervalCounter(int window, int steps, int now)
        {
            this.counter = new TimeIntervalCounterLF(window, steps, now);
        }

        /// <summary>
        /// Adding 0 still advances the window, so reading Value can drop expired slots. It also
        /// goes through the public path, which updates Max.
        /// </summary>
        public int Value { get { return Increment(0); } }

        [PublicAPI]
        public int Increment(int value)
        {
            // Locks only the inner counter. This goes through the public
            // TimeIntervalCounterLF.Increment(int), which updates Max; the internal
            // Increment(int, int) below does not.
            lock (this.counter)
            {
                return this.counter.Increment(value);
            }
        }

        [PublicAPI]
        public void Reset()
        {
            lock (this.counter)
            {
                this.counter.Reset();
            }
        }

        /// <summary>
        /// Reads the total at a caller-given time by adding 0 under the same lock.
        /// </summary>
        internal int GetValue(int now)
        {
            return Increment(0, now);
        }

        internal int Increment(int value, int now)
        {
            lock (counter)
            {
                return counter.Increment(value, now);
            }
        }
    }

    /// <summary>
    /// Has no locking of its own, so concurrent callers have to serialize access, as
    /// TimeIntervalCounter does. index is the slot receiving new counts, and lastUpdate marks where
    /// that slot's interval begins.
    /// </summary>
    public class TimeIntervalCounterLF
    {
        private readonly int window;
        /// <summary>
        /// Width of one slot in ms, from window / steps with integer division, e.g. 8000 / 4 = 2000
        /// and 1000 / 3 = 333.
        /// </summary>
        private readonly int updateInterval;

        /// <summary>
        /// Ring of per-slot sums, one per step; currentValue is adjusted as slots are added to and
        /// cleared.
        /// </summary>
        private readonly int[] values;

        private int index;
        private int lastUpdate;
        private int currentValue;

        public TimeIntervalCounterLF(TimeSpan window) : this((int)window.TotalMilliseconds, 10, Environment.TickCount)
        {
        }

        public TimeIntervalCounterLF(TimeSpan window, int steps) : this((int)window.TotalMilliseconds, steps, Environment.TickCount)
        {
        }

        internal TimeIntervalCounterLF(int window, int steps, int now)
        {
            if (window <= 0)
            {
                throw new ArgumentOutOfRangeException("window");
            }

            if (steps <= 0)
            {
                throw new ArgumentOutOfRangeException("steps");
            }

            this.window = window;
            this.updateInterval = this.window / steps;
            this.currentValue = 0;
            this.values = new int[steps];

            this.lastUpdate = now;
            this.index = 0;
        }

        /// <summary>
        /// Reading Value here never changes Max, unlike TimeIntervalCounter.Value.
        /// </summary>
        public int Value { get { return Increment(0, Environment.TickCount); } }

        /// <summary>
        /// Highest total returned by the public Increment(int). Reset puts it back to 0.
        /// </summary>
        public int Max { get; private set; }

        [PublicAPI]
        public int Increment(int value)
        {
            int currentValue = Increment(value, Environment.TickCount);

            if (currentValue > this.Max)
            {
                this.Max = currentValue;
            }

            return currentValue;
        }

        [PublicAPI]
        public void Reset()
        {
            this.currentValue = 0;
            for (int i = 0; i < this.values.Length; i++)
            {
                this.values[i] = 0;
            }

            this.lastUpdate = Environment.TickCount;
            this.index = 0;
            this.Max = 0;
        }

        /// <summary>
        /// Returns the running total after adding value at time now. The cases, in order, are: a
        /// clock earlier than lastUpdate, a time still inside the current slot, a gap longer than
        /// the whole window, and otherwise a step forward of one or more slots.
        /// </summary>
        internal virtual int Increment(int value, int now)
        {
            int delta = now - this.lastUpdate;
            // When now is earlier than lastUpdate, value is discarded and the total is returned
            // unchanged.
            if (delta < 0)
            {
                return currentValue;
            }
            else if (delta < this.updateInterval)
            {
                // Still inside the current slot: value is added to both the total and that slot.
                this.currentValue += value;
                this.values[this.index] += value;
                return currentValue;
            }
            else if (delta > this.window)
            {
                // A gap longer than the window: the ring is cleared and the total restarts at
                // value. lastUpdate jumps to now, not to a slot boundary.
                this.index = 0;
                this.currentValue = value;
                this.lastUpdate = now;
                for (int i = 0; i < this.values.Length; i++)
                {
                    this.values[i] = 0;
                }

                return currentValue;
            }

            // Example: window 8000, steps 4 (interval 2000), index 0, lastUpdate 0. A call at now
            // 4500 moves index to 1, then 2, clearing each slot and subtracting its sum.
            // lastUpdate ends at 4000, and the 500 ms remainder is kept. At delta exactly 8000,
            // the loop steps 4 times and clears every slot.
            while (delta >= this.updateInterval)
            {
                this.index++;
                if (this.index >= this.values.Length)
                {
                    this.index = 0;
                }

                this.currentValue -= this.values[this.index];
                this.values[this.index] = 0;
                delta -= this.updateInterval;
                this.lastUpdate += this.updateInterval;
            }

            this.currentValue += value;
            this.values[this.index] += value;
            return this.currentValue;
        }
    }

    /// <summary>
    /// A fixed window, not a sliding one: counts build up until timeSpan ms have passed since
    /// lastUpdate, then restart from the new value.
    /// </summary>
    public class TimeIntervalCounterLite
    {
        private readonly int timeSpan;
        private int lastUpdate;
        private int currentValue;

        public TimeIntervalCounterLite(TimeSpan timeSpan) : this((int)timeSpan.TotalMilliseconds, Environment.TickCount)
        {
        }

        internal TimeIntervalCounterLite(int timeSpan, int now)
        {
            if (timeSpan <= 0)
            {
                throw new ArgumentOutOfRangeException("timeSpan");
            }

            this.timeSpan = timeSpan;
            this.currentValue = 0;
            this.lastUpdate = now;
        }

        public int Value { get { return Increment(0, Environment.TickCount); } }

        [PublicAPI]
        public int Increment(int value)
        {
            return Increment(value, Environment.TickCount);
        }

        [PublicAPI]
        public void Reset()
        {
            this.currentValue = 0;
            this.lastUpdate = Environment.TickCount;
        }

        internal int GetValue(int now)
        {
            return Increment(0, now);
        }

        internal int Increment(int value, int now)
        {
            int delta = now - this.lastUpdate;

            // When the clock reads earlier than lastUpdate, value is dropped.
            if (delta < 0)
            {
                return this.currentValue;
            }
            else if (delta < this.timeSpan)
            {
                this.currentValue += value;
                return this.currentValue;
            }
            else if (delta >= this.timeSpan)
            {
                // Example: timeSpan 1000, lastUpdate 0, total 7. A call at now 1200 with value 2
                // returns 2 and moves lastUpdate to 1200, so the next window ends at 2200.
                this.currentValue = value;
                this.lastUpdate = now;
                return this.currentValue;
            }

            this.currentValue += value;
            return this.currentValue;
        }
    }
}
