using System.Diagnostics;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// Logs how long each load stage took: the time since the previous mark.
    /// </summary>
    internal static class LoadTimer
    {
        private static readonly Stopwatch watch = Stopwatch.StartNew();
        private static double last;

        internal static void Mark(string stage)
        {
            double now = watch.Elapsed.TotalMilliseconds;
            Log.Info("[Silver load] " + stage + ": " + (now - last).ToString("F0") + " ms");
            last = now;
        }
    }
}
