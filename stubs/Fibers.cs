// Stand-in for the fiber part of the outside helper library (ExitGames.Concurrency.Fibers):
// a fiber runs its actions one at a time, in order, on the thread pool.
namespace ExitGames.Concurrency.Fibers
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using ExitGames.Logging;

    public interface IFiber
    {
        void Start();

        void Enqueue(Action action);

        /// <summary>
        /// Runs the action once after the delay; disposing the result cancels it.
        /// </summary>
        IDisposable Schedule(Action action, long firstInMs);
    }

    public class PoolFiber : IFiber
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        private readonly object syncRoot = new object();

        private readonly Queue<Action> actions = new Queue<Action>();

        private bool started;

        private bool flushing;

        public void Start()
        {
            lock (this.syncRoot)
            {
                this.started = true;
                this.ScheduleFlush();
            }
        }

        public void Enqueue(Action action)
        {
            lock (this.syncRoot)
            {
                this.actions.Enqueue(action);
                this.ScheduleFlush();
            }
        }

        public IDisposable Schedule(Action action, long firstInMs)
        {
            var scheduled = new ScheduledAction(this, action);
            scheduled.Timer = new Timer(_ => scheduled.Fire(), null, Math.Max(0, firstInMs), Timeout.Infinite);
            return scheduled;
        }

        private void ScheduleFlush()
        {
            if (this.started && !this.flushing && this.actions.Count > 0)
            {
                this.flushing = true;
                ThreadPool.UnsafeQueueUserWorkItem(_ => this.Flush(), null);
            }
        }

        private void Flush()
        {
            while (true)
            {
                Action action;
                lock (this.syncRoot)
                {
                    if (this.actions.Count == 0)
                    {
                        this.flushing = false;
                        return;
                    }

                    action = this.actions.Dequeue();
                }

                try
                {
                    action();
                }
                catch (Exception e)
                {
                    log.Error("Exception in fiber action", e);
                }
            }
        }

        private sealed class ScheduledAction : IDisposable
        {
            private readonly PoolFiber fiber;

            private readonly Action action;

            private int cancelled;

            public ScheduledAction(PoolFiber fiber, Action action)
            {
                this.fiber = fiber;
                this.action = action;
            }

            public Timer Timer { get; set; }

            public void Fire()
            {
                this.Timer?.Dispose();
                this.fiber.Enqueue(() =>
                {
                    if (Volatile.Read(ref this.cancelled) == 0)
                    {
                        this.action();
                    }
                });
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref this.cancelled, 1);
                this.Timer?.Dispose();
            }
        }
    }
}
