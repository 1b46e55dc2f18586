/*
 * Keeps one Stopwatch per key in a shared dictionary, and locks that dictionary around each lookup
 * and change so calls from several threads can share it. Start creates the watch on first use and
 * resumes it after that, so repeated Start and Stop pairs add up elapsed time. Stop does nothing
 * for an unknown key, GetStopwatch returns null for one, and Remove drops the watch so a later
 * Start begins again from zero.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace PrileFen
{
    // Named stopwatches for timing log entries.
    public static class StopwatchUtil
    {
        private static readonly Dictionary<object, Stopwatch> s_watches = new Dictionary<object, Stopwatch>();

        public static void Start(object key)
        {
            lock (s_watches)
            {
                Stopwatch watch;
                if (!s_watches.TryGetValue(key, out watch))
                    s_watches[key] = watch = new Stopwatch();
                watch.Start();
            }
        }

        public static void Stop(object key)
        {
            Stopwatch watch = GetStopwatch(key);
            if (watch != null)
                watch.Stop();
        }

        // The stopwatch of the key, or null.
        public static Stopwatch GetStopwatch(object key)
        {
            lock (s_watches)
            {
                Stopwatch watch;
                return s_watches.TryGetValue(key, out watch) ? watch : null;
            }
        }

        public static void Remove(object key)
        {
            lock (s_watches)
                s_watches.Remove(key);
        }
    }
}
