/*
 * Worker pool fed by a first-in, first-out job queue. Each PoolThread starts its own thread,
 * stores itself in the thread-local CurrentPoolThread and runs WorkerThreadLoop, which registers
 * the worker in poolThreads, takes jobs through WaitForJob, runs them and raises PoolJobFinished.
 * The queue and waitingThreads share the monitor of waitingThreads, which enqueuers pulse, while
 * poolThreads has its own lock. Stop moves the pool to SHUTDOWN, fails the queued jobs and wakes
 * workers until they have left. A running PoolJob keeps its pool so it can split into sub-jobs and
 * wait for them.
 */
using bralatra.logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace bralatra.threading
{
    public delegate void JobDelegate();

    public delegate void ExtendedJobDelegate(PoolJob poolJob);

    public enum PoolState
    {
        INITIALIZE,
        RUN,
        SHUTDOWN,
        STOPPED
    }

    public enum PoolThreadState
    {
        READY,
        WORKING,
        EXITED
    }

    public delegate void PoolJobFinished(Pool pool, PoolJob job);

    public class Pool : IDisposable
    {
        /// <summary>
        /// When true, Run logs the State text of each job that finishes normally.
        /// </summary>
        public static bool DEBUG = false;

        public PoolState State { get; protected set; }

        /// <summary>
        /// Workers currently inside WorkerThreadLoop; its lock also covers the scans behind
        /// CurrentPoolJobs, FindPoolThread and Abort.
        /// </summary>
        private List<PoolThread> poolThreads = new List<PoolThread>();
        protected HashSet<PoolThread> workingThreads = new HashSet<PoolThread>();
        /// <summary>
        /// Workers blocked for a job. Its monitor is the pool's main lock: it guards queuedJobs,
        /// and it is what WaitForJob waits on and enqueuers pulse.
        /// </summary>
        protected HashSet<PoolThread> waitingThreads = new HashSet<PoolThread>();
        private Queue<PoolJob> queuedJobs = new Queue<PoolJob>();

        public event PoolJobFinished PoolJobFinished;

        public PoolThread[] PoolThreads => ThreadHelpers.GetLockedValue(poolThreads, () => poolThreads.ToArray());
        public int PoolSize { get; }
        public int CurrentPoolSize => ThreadHelpers.GetLockedValue(poolThreads, () => poolThreads.Count);
        public PoolJob[] CurrentPoolJobs => ThreadHelpers.GetLockedValue(poolThreads, () => poolThreads.Select(t => t.CurrentJob).Where(j => j != null).ToArray());
        public PoolJob[] QueuedJobs => ThreadHelpers.GetLockedValue(waitingThreads, () => queuedJobs.ToArray());
        public int NumQueuedJobs => ThreadHelpers.GetLockedValue(waitingThreads, () => queuedJobs.Count);

        public Pool() : this(Environment.ProcessorCount)
        {
        }

        public Pool(int numThreads)
        {
            PoolSize = numThreads;
        }

        /// <summary>
        /// Only RUN and SHUTDOWN are refused, so a STOPPED pool can be started again; PoolSize
        /// workers are created, and each one registers itself once its thread runs.
        /// </summary>
        public virtual void Start()
        {
            if (State == PoolState.RUN || State == PoolState.SHUTDOWN)
            {
                throw new NotSupportedException("Pool can only be started if not running");
            }

            State = PoolState.RUN;
            for (int i = 0; i < PoolSize; i++)
            {
                CreatePoolThread();
            }
        }

        public virtual void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// The queued jobs are discarded and marked FAILED, so a SplitJob waiting on them returns.
        /// Jobs already running may finish unless abort is true, in which case each one is asked
        /// to abort.
        /// </summary>
        public virtual void Stop(bool abort)
        {
            if (State != PoolState.RUN)
            {
                throw new NotSupportedException("Pool must be running to be able to stop");
            }

            State = PoolState.SHUTDOWN;
            lock (waitingThreads)
            {
                foreach (var job in queuedJobs)
                {
                    job.ForceFail();
                }
                queuedJobs.Clear();
            }

            if (abort)
            {
                Abort();
            }

            // Waits until every worker has left poolThreads; if Stop runs on one of this pool's
            // own workers, that worker is still listed, so the wait ends at one. Each round pulses
            // all waiters so that workers blocked in WaitForJob see SHUTDOWN and return, then
            // sleeps 100 ms; an interrupt during the sleep is ignored and the wait goes on.
            while (CurrentPoolSize > (PoolThread.CurrentPoolThread.Value?.Pool == this ? 1 : 0))
            {
                try
                {
                    lock (waitingThreads)
                    {
                        Monitor.PulseAll(waitingThreads);
                    }
                    Thread.Sleep(100);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
            State = PoolState.STOPPED;
        }

        /// <summary>
        /// Wraps the delegate in a new PoolJob on each call, so the duplicate check never rejects
        /// it and no handle is returned.
        /// </summary>
        public void Enqueue(JobDelegate job)
        {
            Enqueue((poolJob) => job());
        }

        public PoolJob Enqueue(ExtendedJobDelegate extendedJobDelegate)
        {
            return Enqueue(extendedJobDelegate, "N/A");
        }

        public PoolJob Enqueue(ExtendedJobDelegate extendedJobDelegate, string jobName)
        {
            return EnqueuePoolJob(new PoolJob(jobName, extendedJobDelegate));
        }

        /// <summary>
        /// Returns false when the same instance is already queued or running.
        /// </summary>
        public bool Enqueue(PoolJob poolJob)
        {
            return EnqueuePoolJob(poolJob) != null;
        }

        /// <summary>
        /// Duplicates are found by Equals, which PoolJob leaves as reference equality, against the
        /// queued jobs and the CurrentJob of every worker; a duplicate gives null and is not
        /// queued. Prepare runs under the queue lock just before the job is queued.
        /// </summary>
        protected virtual PoolJob EnqueuePoolJob(PoolJob poolJob)
        {
            if (State != PoolState.RUN)
            {
                throw new NotSupportedException("Pool not running");
            }

            lock (waitingThreads)
            {
                if (queuedJobs.Contains(poolJob) || CurrentPoolJobs.Contains(poolJob))
                {
                    return null;
                }

                poolJob.Prepare();
                queuedJobs.Enqueue(poolJob);
                PulseWaitingThread();
            }

            return poolJob;
        }

        protected virtual void PulseWaitingThread()
        {
            lock (waitingThreads)
            {
                Monitor.Pulse(waitingThreads);
            }
        }

        /// <summary>
        /// Batch form: builds the set of running and queued jobs once, queues each job not in it
        /// after Prepare and returns how many were queued; all waiting workers are woken, not just
        /// one.
        /// </summary>
        public virtual int Enqueue(IEnumerable<PoolJob> poolJobs)
        {
            if (State != PoolState.RUN)
            {
                throw new NotSupportedException("Pool not running");
            }

            int enqueued = 0;
            lock (waitingThreads)
            {
                var nextJobs = new HashSet<PoolJob>(CurrentPoolJobs);
                foreach (var job in queuedJobs)
                {
                    nextJobs.Add(job);
                }

                foreach (var job in poolJobs)
                {
                    if (!nextJobs.Contains(job))
                    {
                        job.Prepare();
                        queuedJobs.Enqueue(job);
                        enqueued++;
                    }
                }
                Monitor.PulseAll(waitingThreads);
            }

            return enqueued;
        }

        protected virtual PoolJob Dequeue()
        {
            return Dequeue(PoolThread.CurrentPoolThread?.Value);
        }

        /// <summary>
        /// The job is assigned to the worker's CurrentJob inside the queue lock, so the duplicate
        /// check in EnqueuePoolJob, which holds the same lock, sees it as either queued or current.
        /// Once the pool leaves RUN this returns null, even with jobs still queued.
        /// </summary>
        protected virtual PoolJob Dequeue(PoolThread poolThread)
        {
            if (poolThread == null)
            {
                throw new NullReferenceException();
            }

            lock (waitingThreads)
            {
                if (State == PoolState.RUN && queuedJobs.Count > 0)
                {
                    return poolThread.CurrentJob = queuedJobs.Dequeue();
                }
            }

            return null;
        }

        /// <summary>
        /// Loops while RUN and waits with no timeout; a worker is woken by an enqueue pulse or by
        /// the PulseAll rounds of Stop, after which the State check makes it return null.
        /// </summary>
        protected virtual PoolJob WaitForJob(PoolThread poolThread)
        {
            while (State == PoolState.RUN)
            {
                lock (waitingThreads)
                {
                    var job = Dequeue(poolThread);
                    if (job != null)
                    {
                        return job;
                    }
                    waitingThreads.Add(poolThread);
                    Monitor.Wait(waitingThreads);
                    waitingThreads.Remove(poolThread);
                }
            }
            return null;
        }

        /// <summary>
        /// Must run on a PoolThread's own thread, as it reads the thread-local. Runs jobs until
        /// WaitForJob returns null or State leaves RUN, and the finally blocks clear CurrentJob and
        /// both memberships even when something throws. PoolThreadMustExitException ends the loop
        /// quietly; any other exception is logged and also ends this worker.
        /// </summary>
        protected virtual void WorkerThreadLoop()
        {
            PoolThread currentThread = PoolThread.CurrentPoolThread.Value;
            if (currentThread == null)
            {
                throw new NotSupportedException("Pool.WorkerThreadLoop(): Must be called from PoolThread");
            }

            currentThread.Pool = this;
            lock (poolThreads)
            {
                poolThreads.Add(currentThread);
            }

            try
            {
                while (State == PoolState.RUN)
                {
                    PoolJob poolJob = WaitForJob(currentThread);
                    if (poolJob == null)
                    {
                        break;
                    }

                    lock (workingThreads)
                    {
                        workingThreads.Add(currentThread);
                    }
                    try
                    {
                        // Run catches exceptions thrown by the job and records FAILED, so they do
                        // not end the worker.
                        poolJob.Run(this);
                        if (this.PoolJobFinished != null)
                        {
                            this.PoolJobFinished(this, poolJob);
                        }
                    }
                    finally
                    {
                        currentThread.CurrentJob = null;
                        lock (workingThreads)
                        {
                            workingThreads.Remove(currentThread);
                        }
                    }
                }
            }
            catch (PoolThreadMustExitException)
            {
            }
            catch (Exception e)
            {
                Logging.Log(e);
            }
            finally
            {
                lock (poolThreads)
                {
                    poolThreads.Remove(currentThread);
                }
            }
        }

        /// <summary>
        /// Only asks each running job to abort; to stop early, a job must check JobAbortRequested
        /// or be interrupted while it is blocked.
        /// </summary>
        public void Abort()
        {
            lock(poolThreads)
            {
                foreach (var poolThread in poolThreads)
                {
                    poolThread?.CurrentJob?.RequestAbort();
                }
            }
        }

        private bool AmIPoolThread()
        {
            return PoolThread.CurrentPoolThread.Value != null;
        }

        public PoolThread FindPoolThread(PoolJob job)
        {
            lock (poolThreads)
            {
                foreach (var poolThread in poolThreads)
                {
                    if (poolThread.CurrentJob == job)
                    {
                        return poolThread;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The PoolThread constructor starts its thread at once, and the thread adds itself to
        /// poolThreads only when WorkerThreadLoop begins, so CurrentPoolSize can lag behind.
        /// </summary>
        protected virtual PoolThread CreatePoolThread()
        {
            return new PoolThread(WorkerThreadLoop);
        }

        public void Dispose()
        {
            if (State == PoolState.RUN)
            {
                Stop();
            }
        }
    }

    /// <summary>
    /// Unit of work for a Pool: either a plain JobDelegate or an ExtendedJobDelegate that receives
    /// the job itself, for progress, state text, abort checks and SplitJob. JobState goes from
    /// PREPARED to RUNNING and then to DONE or FAILED.
    /// </summary>
    public class PoolJob
    {
        public string Name { get; set; }

        public JobDelegate Job { get; }
        public ExtendedJobDelegate ExtendedJob { get; }

        public double Progress { get; set; }

        public string State { get; set; }

        public PoolJobState JobState { get; private set; }
        public bool JobAbortRequested { get; private set; }

        private Pool Pool { get; set; }

        protected PoolJob()
        {
            JobState = PoolJobState.PREPARED;
        }

        public PoolJob(JobDelegate job) : this()
        {
            Job = job;
            ExtendedJob = null;
            Name = "N/A";
        }

        public PoolJob(ExtendedJobDelegate job) : this()
        {
            Job = null;
            ExtendedJob = job;
            Name = "N/A";
        }

        public PoolJob(string name, ExtendedJobDelegate job) : this()
        {
            Job = null;
            ExtendedJob = job;
            Name = name;
        }

        /// <summary>
        /// Sets the flag that a job can poll. If the job is running, its worker thread is also
        /// interrupted when it is blocked in a wait, sleep or join; the ThreadInterruptedException
        /// this raises is recorded by Run as FAILED if it leaves the job.
        /// </summary>
        public void RequestAbort()
        {
            JobAbortRequested = true;
            if (this.Pool != null)
            {
                PoolThread poolThread = this.Pool.FindPoolThread(this);
                if (poolThread != null)
                {
                    if (poolThread.Thread.ThreadState == ThreadState.WaitSleepJoin)
                    {
                        poolThread.Thread.Interrupt();
                    }
                }
            }
        }

        public void ForceFail()
        {
            this.JobState = PoolJobState.FAILED;
        }

        public void setState(string state, params object[] p)
        {
            this.State = String.Format(state, p);
        }

        public virtual void RunJob()
        {
            if (this.Job != null)
            {
                Job();
            }
            else if (ExtendedJob != null)
            {
                ExtendedJob(this);
            }
            else
            {
                Logging.Log(LogLevel.DEBUG, "PoolJob without JobDelegate tried to run");
                this.JobState = PoolJobState.FAILED;
            }
        }

        /// <summary>
        /// Pool is set only for the length of the run; SplitJob and the interrupt in RequestAbort
        /// depend on it.
        /// </summary>
        public void Run(Pool pool)
        {
            this.Pool = pool;

            try
            {
                this.JobState = PoolJobState.RUNNING;

                RunJob();

                // A FAILED set by ForceFail or by a job that has no delegate is kept.
                if (this.JobState == PoolJobState.RUNNING) this.JobState = PoolJobState.DONE;

                if (Pool.DEBUG && State != null && !(string.Empty.Equals(State)))
                {
                    Logging.Log(LogLevel.INFO, "PoolJob exited normally with State={0}", this.State);
                }
            }
            catch (Exception e)
            {
                this.JobState = PoolJobState.FAILED;
                Logging.Log(LogLevel.DEBUG, "PoolJob: {0} caught exception {1}", this, e);
                Logging.Log(e);
            }

            this.Pool = null;
        }

        /// <summary>
        /// Must be called from inside this job's own run, as Pool is null otherwise. Queues every
        /// sub-job; if one is refused as a duplicate, it asks all of them to abort and throws. It
        /// then polls once a second until each sub-job is DONE or FAILED, setting Progress to their
        /// mean and passing an abort request for this job on to them. For example, sub-job progress
        /// of 1, 0.5, 0 and 0 gives 0.375. The calling worker stays busy the whole time.
        /// </summary>
        public void SplitJob(PoolJob[] jobs)
        {
            if (Pool == null)
            {
                throw new ArgumentNullException();
            }

            foreach (var job in jobs)
            {
                if (!Pool.Enqueue(job))
                {
                    Logging.Log(LogLevel.DEBUG, "PoolJob.SplitJob(): Failed to enqueue splitted Job");
                    foreach (var rqJob in jobs)
                    {
                        rqJob.RequestAbort();
                    }

                    throw new Exception("Failed to enqueue splitted Job");
                }
            }

            while (true)
            {
                int done = 0;
                int failed = 0;
                double progress = 0d;

                foreach (var job in jobs)
                {
                    progress += job.Progress;
                    switch (job.JobState)
                    {
                        case PoolJobState.DONE:
                            done++;
                            break;

                        case PoolJobState.FAILED:
                            failed++;
                            break;
                    }

                    if (this.JobAbortRequested)
                    {
                        job.RequestAbort();
                    }
                }

                Progress = progress / jobs.Length;

                if (failed + done == jobs.Length)
                {
                    break;
                }

                Thread.Sleep(1000);
            }
        }

        public virtual void Prepare()
        {
        }
    }

    public class PoolThreadMustExitException : Exception
    {
        public PoolThreadMustExitException() : base()
        {
        }
    }

    public enum PoolJobState
    {
        PREPARED,
        RUNNING,
        DONE,
        FAILED
    }

    /// <summary>
    /// Creating one starts a thread that puts the instance in CurrentPoolThread for that thread,
    /// runs the loop and clears the slot when the loop returns.
    /// </summary>
    public class PoolThread
    {
        private Action ThreadLoop;

        public Pool Pool { get; internal set; }
        public Thread Thread { get; }
        public PoolJob CurrentJob { get; internal set; }

        public static ThreadLocal<PoolThread> CurrentPoolThread { get; } = new ThreadLocal<PoolThread>();

        public PoolThread(Action threadLoop)
        {
            ThreadLoop = threadLoop;
            Thread = new Thread(thread);
            Thread.Start();
        }

        private void thread()
        {
            lock (this)
            {
                CurrentPoolThread.Value = this;
            }

            ThreadLoop();

            lock (this)
            {
                CurrentPoolThread.Value = null;
            }
        }
    }
}
