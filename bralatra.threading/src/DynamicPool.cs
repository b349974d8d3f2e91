/*
 * Pool variant that starts no threads up front. A worker is created when a job is enqueued, no
 * worker is waiting and fewer than PoolSize exist, and a worker left idle for Timeout milliseconds
 * exits. The threads counter rises before CreatePoolThread and falls when WorkerThreadLoop ends,
 * so it tracks the live workers.
 */
using bralatra.logging;
using System;
using System.Threading;

namespace bralatra.threading
{
    public class DynamicPool : Pool
    {
        public int Timeout { get; set; }

        int threads;

        public DynamicPool() : this(Environment.ProcessorCount)
        {
        }

        public DynamicPool(int maxPoolSize) : base(maxPoolSize)
        {
            Timeout = 15000;
        }

        public override void Start()
        {
            if (State == PoolState.RUN || State == PoolState.SHUTDOWN)
            {
                throw new NotSupportedException("Pool can only be started if not running");
            }

            State = PoolState.RUN;
        }

        /// <summary>
        /// Waits only once, not in a loop: if no job arrives within Timeout (15000 ms by default)
        /// this returns null, and the base WorkerThreadLoop then ends the thread.
        /// </summary>
        protected override PoolJob WaitForJob(PoolThread poolThread)
        {
            if (State != PoolState.RUN)
            {
                return null;
            }

            lock (waitingThreads)
            {
                var job = Dequeue(poolThread);
                if (job != null)
                {
                    return job;
                }
                waitingThreads.Add(poolThread);
                Monitor.Wait(waitingThreads, Timeout);
                waitingThreads.Remove(poolThread);

                return Dequeue(poolThread);
            }
        }

        protected override void WorkerThreadLoop()
        {
            try
            {
                base.WorkerThreadLoop();
            }
            finally
            {
                Interlocked.Decrement(ref threads);
            }
        }

        protected override void PulseWaitingThread()
        {
            lock (waitingThreads)
            {
                // An idle worker is reused first; a new thread is started only when none is
                // waiting and the count is below PoolSize.
                if (waitingThreads.Count > 0)
                {
                    Monitor.Pulse(waitingThreads);
                    return;
                }

                if (threads < PoolSize)
                {
                    Interlocked.Increment(ref threads);
                    CreatePoolThread();
                }
            }
        }
    }
}
