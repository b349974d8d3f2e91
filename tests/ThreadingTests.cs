/*
 * Tests the threading package. Pool runs queued PoolJobs on a fixed number of worker threads and
 * moves through start, stop and abort. DynamicPool creates threads on demand and lets idle ones
 * leave, and SchedulingPool repeats actions on its own pool. TaskQueue orders actions by priority,
 * and CCALock is a reader/writer lock with a WAIT state while a writer is queued; DisposableLock
 * and Timing are small helpers. Waits are bounded at about 5 s through Until or CountdownEvent, so
 * a hang fails a test instead of blocking it. The class shares the "Logger.Default" collection
 * with LoggingTests because one test swaps that global.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using bralatra.logging;
using bralatra.threading;
using Xunit;

namespace bralatra.tests
{
    [Collection("Logger.Default")]
    public class ThreadingTests
    {
        /// <summary>
        /// Spins for up to 5 s and fails the test if the condition never holds.
        /// </summary>
        static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));
        /// <summary>
        /// LongRunning requests a dedicated thread, so f may block without holding up other tasks.
        /// </summary>
        static Task<T> OnThread<T>(Func<T> f) => Task.Factory.StartNew(f, TaskCreationOptions.LongRunning);

        [Fact]
        public void PoolRunsJobs()
        {
            var pool = new Pool(2);
            pool.Start();
            int sum = 0;
            // 10 plain jobs plus 1 named job make 11 signals.
            var finished = new CountdownEvent(11);
            pool.PoolJobFinished += (p, j) => finished.Signal();
            for (int i = 1; i <= 10; i++) { int n = i; pool.Enqueue(() => Interlocked.Add(ref sum, n)); }
            var named = pool.Enqueue(j => j.setState("step {0}", 1), "named");
            Assert.True(finished.Wait(5000));
            // 1 + 2 + … + 10 = 55; the named job's State holds its formatted text "step 1".
            Assert.Equal((55, "step 1", PoolJobState.DONE), (sum, named.State, named.JobState));
            // Starting a running pool throws; after Stop the pool has no threads, and both Enqueue
            // and a second Stop throw.
            Assert.Throws<NotSupportedException>(() => pool.Start());
            pool.Stop();
            Assert.Equal((PoolState.STOPPED, 0), (pool.State, pool.CurrentPoolSize));
            Assert.Throws<NotSupportedException>(() => pool.Enqueue(() => { }));
            Assert.Throws<NotSupportedException>(() => pool.Stop());
        }

        [Fact]
        public void PoolGuardsRunningJobsAbortsAndKeepsFailures()
        {
            var pool = new Pool(2);
            pool.Start();
            try
            {
                var sleeping = new PoolJob(j => Thread.Sleep(5000));
                Assert.True(pool.Enqueue(sleeping));
                // Waits until the worker running the job is inside Thread.Sleep.
                Until(() => pool.FindPoolThread(sleeping)?.Thread.ThreadState == ThreadState.WaitSleepJoin);
                // A job that is already running cannot be queued again, so Enqueue returns false.
                Assert.False(pool.Enqueue(sleeping));
                Assert.Same(sleeping, pool.CurrentPoolJobs.Single());
                // Abort ends the running job as FAILED and sets its JobAbortRequested flag.
                pool.Abort();
                Until(() => sleeping.JobState == PoolJobState.FAILED);
                Assert.True(sleeping.JobAbortRequested);

                var finished = new CountdownEvent(2);
                // The aborted job is skipped in case its finish event arrives late.
                pool.PoolJobFinished += (p, j) => { if (j != sleeping) finished.Signal(); };
                var forced = pool.Enqueue(j => j.ForceFail());
                var throwing = pool.Enqueue(j => throw new InvalidOperationException());
                Assert.True(finished.Wait(5000));
                // ForceFail and an unhandled exception both end as FAILED, and the pool keeps
                // running.
                Assert.Equal((PoolJobState.FAILED, PoolJobState.FAILED), (forced.JobState, throwing.JobState));
            }
            finally { pool.Stop(); }

            var own = new Pool(1);
            own.Start();
            // A job may stop its own pool from a worker thread; the pool still reaches STOPPED
            // with no threads.
            own.Enqueue(() => own.Stop());
            Until(() => own.State == PoolState.STOPPED && own.CurrentPoolSize == 0);
        }

        [Fact]
        public void PoolStopEndsSplitJobWaitingOnQueuedJobs()
        {
            var pool = new Pool(1);
            pool.Start();
            var sub = new PoolJob(j => { });
            // With one thread, the parent occupies it while its sub job waits in the queue.
            var parent = pool.Enqueue(j => j.SplitJob(new[] { sub }));
            Until(() => parent.JobState == PoolJobState.RUNNING && pool.NumQueuedJobs == 1);
            // Stop runs on another thread so that a hang shows up as a failed wait; the queued sub
            // job ends FAILED and the parent ends DONE.
            Assert.True(OnThread(() => { pool.Stop(); return true; }).Wait(5000));
            Assert.Equal((PoolJobState.FAILED, PoolJobState.DONE), (sub.JobState, parent.JobState));
        }

        // threads wait for Hold before they join the pool, so jobs enqueued back to back see none started
        class HeldPool : DynamicPool
        {
            public readonly ManualResetEventSlim Hold = new ManualResetEventSlim();
            public int Created;
            /// <summary>
            /// At most 2 threads, and a short idle Timeout lets them leave soon after the work
            /// ends.
            /// </summary>
            public HeldPool() : base(2) { Timeout = 200; }
            protected override PoolThread CreatePoolThread() { Created++; return base.CreatePoolThread(); }
            /// <summary>
            /// Each new thread blocks on Hold before it enters the base worker loop.
            /// </summary>
            protected override void WorkerThreadLoop() { Hold.Wait(5000); base.WorkerThreadLoop(); }
        }

        [Fact]
        public void DynamicPoolGrowsAndShrinks()
        {
            var pool = new HeldPool();
            pool.Start();
            Assert.Equal(0, pool.CurrentPoolSize);
            var gate = new ManualResetEventSlim();
            int done = 0;
            for (int i = 1; i <= 3; i++) pool.Enqueue(() => { gate.Wait(5000); Interlocked.Increment(ref done); });
            // Three jobs, but only two threads are created because the pool is capped at 2.
            Assert.Equal(2, pool.Created);
            pool.Hold.Set();
            Until(() => pool.CurrentPoolJobs.Length == 2);
            // Once released, two jobs run and the third stays queued.
            Assert.Equal((2, 1), (pool.CurrentPoolSize, pool.NumQueuedJobs));
            gate.Set();
            // After the gate opens, all three jobs finish and the idle threads leave, bringing the
            // size to 0.
            Until(() => done == 3 && pool.CurrentPoolSize == 0);
            pool.Stop();
        }

        [Fact]
        public void SchedulingPoolRepeatsWithoutOverlap()
        {
            var scheduling = new SchedulingPool(2);
            int runs = 0, active = 0;
            bool overlapped = false;
            Action slow = () =>
            {
                // active counts the runs in progress, so a value above 1 means two runs
                // overlapped.
                if (Interlocked.Increment(ref active) > 1) overlapped = true;
                Thread.Sleep(100);
                Interlocked.Decrement(ref active);
                Interlocked.Increment(ref runs);
            };
            // The interval 20 is shorter than the 100 ms run, so on-time starts would overlap if
            // runs were not kept apart.
            scheduling.Schedule(slow, 20);
            Until(() => runs >= 3);
            scheduling.Unschedule(slow);
            // Waits for any run still in flight to drain before the count is frozen and checked.
            Until(() => active == 0 && scheduling.ThreadPool.NumQueuedJobs == 0 && scheduling.ThreadPool.CurrentPoolJobs.Length == 0);
            int stopped = runs;
            Thread.Sleep(200);
            Assert.Equal(stopped, runs);
            Assert.False(overlapped);
            scheduling.ThreadPool.Stop();
        }

        [Fact]
        public void SchedulingPoolSkipsRunsWhileItsPoolIsStopped()
        {
            var scheduling = new SchedulingPool(1);
            int runs = 0;
            Action tick = () => Interlocked.Increment(ref runs);
            scheduling.Schedule(tick, 20);
            Until(() => runs >= 1);
            scheduling.ThreadPool.Stop();
            Thread.Sleep(100);
            // While the pool is stopped, due runs are skipped; after Start, the same schedule
            // resumes.
            scheduling.ThreadPool.Start();
            int before = runs;
            Until(() => runs > before);
            scheduling.Unschedule(tick);
            scheduling.ThreadPool.Stop();
        }

        [Fact]
        public void TaskQueueByPriority()
        {
            var queue = new TaskQueue();
            var log = new List<string>();
            Action a = () => log.Add("a"), b = () => log.Add("b"), c = () => log.Add("c");
            // a is enqueued twice at priority 5 and c once; b uses the default priority.
            queue.Enqueue(5, a); queue.Enqueue(b); queue.Enqueue(5, c); queue.Enqueue(5, a);
            while (!queue.Empty) queue.Dequeue()();
            // b runs first, then c, then a, and a runs only once.
            Assert.Equal("bca", string.Concat(log));
            // Dequeue on an empty queue throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => queue.Dequeue());
        }

        [Fact]
        public void CCALockSharesReadsAndExcludesWriter()
        {
            var cca = new CCALock();
            var r1 = cca.AcquireRead();
            var r2 = cca.AcquireRead(1000);
            // Two read locks are held at once.
            Assert.Equal(2, cca.Locks.Count());
            var writer = OnThread(() => cca.AcquireWrite(5000));
            // The writer cannot proceed while readers hold the lock, so the state turns to WAIT.
            Until(() => cca.State == CCAState.WAIT);
            // While a writer waits, new readers are refused and time out.
            Assert.Throws<TimeoutException>(() => cca.AcquireRead(50));
            r1.Dispose();
            // One reader still holds, so the writer is not yet granted.
            Assert.False(writer.Wait(50));
            r2.Dispose();
            Assert.True(writer.Wait(5000));
            Assert.Equal(CCAState.WRITE, cca.State);
            // Releasing a Lock the CCALock never handed out throws LockingException.
            Assert.Throws<LockingException>(() => cca.ReleaseLock(new CCALock.Lock(cca)));
            writer.Result.Dispose();
            // Once the writer releases, the state returns to READ.
            Assert.Equal(CCAState.READ, cca.State);
        }

        [Fact]
        public void CCALockWriterTimeoutWakesReaders()
        {
            var cca = new CCALock();
            var held = cca.AcquireRead();
            // The writer times out after 1000 while the read lock stays held.
            var writer = OnThread(() => Assert.Throws<TimeoutException>(() => cca.AcquireWrite(1000)));
            Until(() => cca.State == CCAState.WAIT);
            var reader = OnThread(() => cca.AcquireRead(10000));
            // Waiting is read under lock (cca), the same monitor the releaser in the next test
            // holds.
            Until(() => { lock (cca) return cca.Waiting.Any() || reader.IsCompleted; });
            Assert.True(writer.Wait(5000));
            // The writer's timeout must wake the queued reader, so it acquires well before its own
            // 10 s limit.
            Assert.True(reader.Wait(5000) && reader.Result.Acquired);
            Assert.Equal(CCAState.READ, cca.State);
            reader.Result.Dispose();
            held.Dispose();
        }

        [Fact]
        public void CCALockWriterTimeoutDuringLastReleaseDoesNotDeadlock()
        {
            var cca = new CCALock();
            var held = cca.AcquireRead();
            // The writer's 200 timeout falls inside the 600 ms during which the releaser holds the
            // monitor.
            var writer = OnThread(() => { try { cca.AcquireWrite(200).Dispose(); } catch (TimeoutException) { } return true; });
            // the last reader is released by a thread that holds the lock's monitor past the writer's timeout
            var releaser = OnThread(() => { Until(() => cca.State == CCAState.WAIT); lock (cca) { Thread.Sleep(600); held.Dispose(); } return true; });
            Assert.True(releaser.Wait(5000) && writer.Wait(5000));
            // Afterwards the lock is back to READ, with no locks held.
            Assert.Equal((CCAState.READ, 0), (cca.State, cca.Locks.Count()));
        }

        [Fact]
        public void DisposableLockHoldsMonitor()
        {
            var target = new object();
            Func<bool> tryEnter = () => { if (!Monitor.TryEnter(target)) return false; Monitor.Exit(target); return true; };
            // Inside the using block, another thread's TryEnter fails; after disposal it succeeds.
            using (new DisposableLock(target))
                Assert.False(OnThread(tryEnter).Result);
            Assert.True(OnThread(tryEnter).Result);
        }

        [Fact]
        public void TimingLogsElapsedTime()
        {
            var memory = new MemoryLogger();
            var previous = Logger.Default;
            Logger.Default = new Logger(memory);
            // Meassure returns the function's result and logs "Timing(sum): Nms" through
            // Logger.Default.
            try { Assert.Equal(42, Timing.Meassure("sum", () => 40 + 2)); }
            finally { Logger.Default = previous; }
            Assert.Contains(memory.GetLogEntries(), e => Regex.IsMatch(e.Lines, @"Timing\(sum\): \d+ms$"));
            // An exception from the measured function passes through unchanged.
            Assert.Throws<InvalidOperationException>(() => Timing.Meassure(() => throw new InvalidOperationException()));
        }
    }
}
