namespace Photon.SocketServer.Diagnostics
{
    using System;

    /// <summary>
    /// Log throttle: lets at most a given number of messages through per interval and counts the
    /// ones it holds back. Thread-safe, so one guard can be shared by all peers.
    /// </summary>
    public class LogCountGuard
    {
        private readonly object syncRoot = new object();

        private readonly long intervalMs;

        private readonly int maxMessagesPerInterval;

        private long intervalStart = Environment.TickCount64;

        private int messagesInInterval;

        private int skippedMessages;

        public LogCountGuard(TimeSpan interval, int maxMessagesPerInterval)
        {
            this.intervalMs = (long)interval.TotalMilliseconds;
            this.maxMessagesPerInterval = maxMessagesPerInterval;
        }

        /// <summary>
        /// Counts messages and tells whether they may be logged; held-back ones count as skipped.
        /// </summary>
        public bool IncrementAndCheck(int count = 1)
        {
            lock (this.syncRoot)
            {
                var now = Environment.TickCount64;
                if (now - this.intervalStart >= this.intervalMs)
                {
                    this.intervalStart = now;
                    this.messagesInInterval = 0;
                }

                this.messagesInInterval += count;
                if (this.messagesInInterval <= this.maxMessagesPerInterval)
                {
                    return true;
                }

                this.skippedMessages += count;
                return false;
            }
        }

        public int GetSkippedMessagesAndReset()
        {
            lock (this.syncRoot)
            {
                var skipped = this.skippedMessages;
                this.skippedMessages = 0;
                return skipped;
            }
        }

        /// <summary>
        /// Appends the skipped count to the message and resets it, see <see cref="LogExtensions.AddSkippedMessagesInfo(LogCountGuard, string)"/>.
        /// </summary>
        public string AddSkippedMessagesInfo(string message)
        {
            return LogExtensions.AddSkippedMessagesInfo(this, message);
        }
    }
}
