/*
 * Times a delegate with a Stopwatch and logs the elapsed milliseconds at INFO level, labelled with
 * the prefix; the generic forms pass the delegate's result back. If the delegate throws, the
 * exception passes through and nothing is logged.
 */
using bralatra.logging;

namespace bralatra.threading
{
    public static class Timing
    {
        public delegate void VoidDelegate();
        public delegate T TypedDelegate<T>();

        public static void Meassure(VoidDelegate f)
        {
            Meassure("", f);
        }

        public static void Meassure(string prefix, VoidDelegate f)
        {
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            f();
            stopWatch.Stop();
            // Argument {1} is the prefix and {0} the elapsed time, so the text reads as
            // Timing(prefix): Nms.
            Logging.Log(LogLevel.INFO, "Timing({1}): {0}ms", stopWatch.ElapsedMilliseconds, prefix);
        }

        public static T Meassure<T>(TypedDelegate<T> f)
        {
            return Meassure<T>("", f);
        }

        public static T Meassure<T>(string prefix, TypedDelegate<T> f) 
        {
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            T result = f();
            stopWatch.Stop();
            Logging.Log(LogLevel.INFO, "Timing({1}): {0}ms", stopWatch.ElapsedMilliseconds, prefix);
            return result;
        }
    }
}
