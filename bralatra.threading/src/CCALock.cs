/*
 * Reader-writer lock: read locks may be held together, while a write lock waits for every held
 * lock to go and then holds the lock alone. Every acquire first waits in WaitForRead until State
 * is READ, so new callers block while a writer waits (WAIT) or holds (WRITE). ReleaseLock, usually
 * reached through Lock.Dispose, pulses the waiting writer when the last lock goes. A write release
 * returns the lock to READ and wakes all blocked callers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace bralatra.threading
{
    public enum CCAState
    {
        READ,
        WAIT,
        WRITE
    }

    public class CCALock
    {
        public CCAState State { get; private set; }

        /// <summary>
        /// Held locks, the writer's own lock included; a writer goes ahead only once this set is
        /// empty.
        /// </summary>
        private HashSet<Lock> locks = new HashSet<Lock>();
        private HashSet<Lock> waiting = new HashSet<Lock>();
        /// <summary>
        /// Lock of the writer that is waiting or holding; ReleaseLock pulses its monitor in WAIT
        /// and checks against it in WRITE.
        /// </summary>
        private Lock writeWait;

        public IEnumerable<Lock> Waiting { get => waiting; }
        public IEnumerable<Lock> Locks { get => locks; }

        public CCALock()
        {
        }

        public Lock AcquireRead()
        {
            return AcquireLock(false, -1);
        }

        public Lock AcquireWrite()
        {
            return AcquireLock(true, -1);
        }

        public Lock AcquireRead(int timeout)
        {
            return AcquireLock(false, timeout);
        }

        public Lock AcquireWrite(int timeout)
        {
            return AcquireLock(true, timeout);
        }

        /// <summary>
        /// A timeout of -1 waits without limit, as Monitor.Wait treats it as infinite; when a wait
        /// runs out, TimeoutException is thrown and no Lock is returned.
        /// </summary>
        public Lock AcquireLock(bool writeaccess, int timeout)
        {
            var newLock = new Lock(this);

            lock (this)
            {
                WaitForRead(newLock, timeout);

                if (writeaccess)
                {
                    writeWait = newLock;
                    if (locks.Count > 0)
                    {
                        State = CCAState.WAIT;
                        // The writeWait monitor is entered before this one is released. A pulse
                        // from ReleaseLock therefore cannot arrive between the Exit and the Wait
                        // and be lost. writeWait is left before this monitor is taken back, since
                        // ReleaseLock enters writeWait while it holds this one.
                        bool pulsed;
                        lock (writeWait)
                        {
                            Monitor.Exit(this);
                            pulsed = Monitor.Wait(writeWait, timeout);
                        }
                        Monitor.Enter(this);
                        if (!pulsed)
                        {
                            // On timeout the lock returns to READ and the threads blocked in
                            // WaitForRead are woken.
                            State = CCAState.READ;
                            Monitor.PulseAll(this);
                            throw new TimeoutException();
                        }
                    }
                    State = CCAState.WRITE;
                }

                locks.Add(newLock);
                newLock.Acquired = true;
            }

            return newLock;
        }

        private void WaitForRead(Lock lck, int timeout)
        {
            // Woken callers race for the monitor and one of them may take WRITE first, so State is
            // checked again after each wake.
            while (State != CCAState.READ)
            {
                waiting.Add(lck);
                if (!Monitor.Wait(this, timeout))
                {
                    throw new TimeoutException();
                }
                waiting.Remove(lck);
            }
        }

        public void ReleaseLock(Lock lck)
        {
            lock (this)
            {
                locks.Remove(lck);
                // The last held lock going during WAIT hands over to the writer; State stays WAIT
                // here, and the writer sets WRITE itself once it wakes.
                if (State == CCAState.WAIT && locks.Count == 0)
                {
                    lock (writeWait)
                    {
                        Monitor.Pulse(writeWait);
                    }
                    return;
                }
                // In WRITE only the writer's lock may be released; releasing it restores READ and
                // wakes every caller blocked in WaitForRead.
                if (State == CCAState.WRITE)
                {
                    if (writeWait != lck)
                    {
                        throw new LockingException();
                    }
                    writeWait = null;
                    State = CCAState.READ;
                    Monitor.PulseAll(this);
                }
            }
        }

        public class Lock : IDisposable
        {
            public CCALock CCALock { get; }
            public bool Acquired { get; internal set; }

            public Lock(CCALock cca)
            {
                CCALock = cca;
            }

            /// <summary>
            /// A Lock that never became Acquired releases nothing.
            /// </summary>
            public void Dispose()
            {
                if (Acquired)
                {
                    CCALock.ReleaseLock(this);
                }
            }
        }
    }
}
