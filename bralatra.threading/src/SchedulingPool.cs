/*
 * Runs actions again and again at fixed intervals on a Pool. One background scheduler thread holds
 * this object's monitor except while it waits. It keeps jobs in schedule keyed by their next due
 * time, hands every due job to the pool and puts it back with its next time. Schedule and
 * Unschedule change the schedule under the same monitor and pulse the scheduler so that it works
 * out again how long to sleep. Times come from ToUnixTimeMilliseconds, and intervals use the same
 * unit.
 */
using bralatra.collections;
using bralatra.type;
using System;
using System.Collections.Generic;
using System.Threading;

namespace bralatra.threading
{
    public class SchedulingPool
    {
        private static SchedulingPool defaultPool;

        private Thread schedulerThread;

        /// <summary>
        /// Created on first read; setting it replaces the shared instance.
        /// </summary>
        public static SchedulingPool Default
        {
            get
            {
                if (defaultPool == null)
                {
                    defaultPool = new SchedulingPool();
                }
                return defaultPool;
            }
            set { defaultPool = value; }
        }
        public Pool ThreadPool { get; private set; }
        public int ThreadCount => ThreadPool.PoolSize;

        public SchedulingPool() : this(Environment.ProcessorCount)
        {
        }

        private BTreeValueList<double, ScheduledJob> schedule = new BTreeValueList<double, ScheduledJob>();
        /// <summary>
        /// One ScheduledJob per action; delegates compare by target and method, so scheduling the
        /// same method again reuses its job. Entries stay here after Unschedule.
        /// </summary>
        private Dictionary<Action, ScheduledJob> scheduledJobs = new Dictionary<Action, ScheduledJob>();

        public SchedulingPool(int nThreads)
        {
            ThreadPool = new Pool(nThreads);
            ThreadPool.Start();

            lock (this)
            {
                // A background thread, as nothing ends its loop and it must not keep the process
                // alive.
                schedulerThread = new Thread(scheduler) { IsBackground = true };
                schedulerThread.Start();
                // Returns only after the scheduler thread has entered the monitor, pulsed and
                // started waiting, so its loop is running by the time the constructor ends.
                Monitor.Wait(this);
            }
        }

        private void scheduler()
        {
            lock (this)
            {
                Monitor.PulseAll(this);

                while (true)
                {
                    var now = DateTime.Now.ToUnixTimeMilliseconds();

                    if (schedule.Empty)
                    {
                        Monitor.Wait(this);
                        continue;
                    }

                    // Every entry due at or before now is taken in one pass; each job's next time
                    // moves past now before it is put back, so it is not taken twice in the same
                    // pass.
                    if (schedule.First <= now)
                    {
                        while (!schedule.Empty && schedule.First <= now)
                        {
                            var job = schedule.Shift();
                            // Enqueue ignores an instance that is still queued or running, so a
                            // run that takes longer than its interval is skipped, not stacked up.
                            // A stopped pool refuses it, and that run is skipped as well.
                            try
                            {
                                ThreadPool.Enqueue(job);
                            }
                            catch (NotSupportedException)
                            {
                            }
                            job.Reschedule();
                            enqueue(job);
                        }
                        continue;
                    }

                    // Sleeps until the first entry is due; a pulse from enqueue or dequeue ends
                    // the sleep early so that a newly added earlier entry is not missed.
                    Monitor.Wait(this, (int)(schedule.First - now));
                }
            }
        }

        private void enqueue(ScheduledJob job)
        {
            lock (this)
            {
                if (schedule.TryAdd(job.NextScheduledExecution, job))
                {
                    Monitor.Pulse(this);
                }
            }
        }

        private void dequeue(ScheduledJob job)
        {
            lock (this)
            {
                if (schedule.TryRemove(job.NextScheduledExecution, job))
                {
                    Monitor.Pulse(this);
                }
            }
        }

        /// <summary>
        /// For an action already known only the interval changes, and the next due time stays as it
        /// was until the next Reschedule. A job added again after Unschedule keeps its old due
        /// time, so it runs at once if that time has passed.
        /// </summary>
        public void Schedule(Action action, double scheduledInterval)
        {
            ScheduledJob job;

            if (!scheduledJobs.TryGetValue(action, out job))
            {
                job = new ScheduledJob(action, scheduledInterval);
                scheduledJobs.Add(action, job);
            }
            else
            {
                job.ScheduledInterval = scheduledInterval;
            }

            enqueue(job);
        }

        public void Unschedule(Action action)
        {
            ScheduledJob job;
            if (scheduledJobs.TryGetValue(action, out job))
            {
                dequeue(job);
            }
        }

        public class ScheduledJob : PoolJob
        {
            public SchedulingPool Pool { get; private set; }
            public Action Action { get; }
            public double NextScheduledExecution { get; set; }
            public double ScheduledInterval { get; set; }

            public ScheduledJob(Action action) : this(action, 0, DateTime.Now.ToUnixTimeMilliseconds())
            {
            }

            public ScheduledJob(Action action, double scheduledInterval) : this(action, scheduledInterval, DateTime.Now.ToUnixTimeMilliseconds() + scheduledInterval)
            {
            }

            public ScheduledJob(Action action, double scheduledInterval, double nextScheduledExecution)
            {
                Action = action;
                ScheduledInterval = scheduledInterval;
                NextScheduledExecution = nextScheduledExecution;
            }

            public override void RunJob()
            {
                Action();
            }

            public void Reschedule()
            {
                Reschedule(ScheduledInterval);
            }

            /// <summary>
            /// Adds the interval until the due time is no longer before now, skipping missed runs:
            /// with due 1000, interval 300 and now 1650, it goes to 1300, then 1600, then 1900.
            /// </summary>
            public void Reschedule(double interval)
            {
                var now = DateTime.Now.ToUnixTimeMilliseconds();
                while (NextScheduledExecution < now)
                {
                    NextScheduledExecution += interval;
                }
            }
        }
    }
}
