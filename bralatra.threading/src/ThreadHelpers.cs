/*
 * Runs a getter while holding an object's monitor and returns its value, so a read takes a
 * snapshot under that lock.
 */
using System;

namespace bralatra.threading
{
    public static class ThreadHelpers
    {
        public static T GetLockedValue<T>(object lockObject, Func<T> getter)
        {
            lock (lockObject)
            {
                return getter();
            }
        }
    }
}
