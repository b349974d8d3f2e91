/*
 * Enters an object's monitor when constructed and exits it on Dispose, so a using block holds that
 * lock; both steps must run on the same thread.
 */
using System;
using System.Threading;

namespace bralatra.threading
{
    public class DisposableLock : IDisposable
    {
        public object LockedObject { get; }

        public DisposableLock(object lockedObject)
        {
            LockedObject = lockedObject;
            Monitor.Enter(lockedObject);
        }

        public void Dispose()
        {
            Monitor.Exit(LockedObject);
        }
    }
}
