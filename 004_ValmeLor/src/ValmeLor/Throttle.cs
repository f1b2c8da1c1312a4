using System.Diagnostics;
using System.Threading;

namespace ValmeLor
{
    /// <summary>
    /// Paces a loop to at most one pass per interval: nextInterval() sleeps until the interval that
    /// began at start() (or the previous nextInterval) has passed.
    /// </summary>
    class Throttle
    {
        private readonly int interval_ms;
        private readonly Stopwatch watch = new Stopwatch();

        public Throttle(int interval_ms)
        {
            this.interval_ms = interval_ms;
        }

        public void start()
        {
            watch.Restart();
        }

        public void reset()
        {
            watch.Reset();
        }

        public void nextInterval()
        {
            long left = interval_ms - watch.ElapsedMilliseconds;
            if (left > 0)
                Thread.Sleep((int)left);
            watch.Restart();
        }
    }
}
