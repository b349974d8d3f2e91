/*
 * Thrown by CCALock.ReleaseLock when, in WRITE state, a lock other than the writer's is released.
 */
using System;

namespace bralatra.threading
{
    public class LockingException : Exception
    {
        public LockingException() : base()
        {
        }
    }
}
