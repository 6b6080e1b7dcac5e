/*
 * Couples a System.Threading.Timer with a Stopwatch so that ticks are handled on the game's own
 * thread. The threading callback only records a sender. doStuff, called from the game loop, raises
 * Elapsed with that sender and the stopwatch time. Start, Pause and Stop drive the stopwatch and
 * the threading timer together.
 */
using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    public class Timer3
    {
        public delegate void ElapsedEventHandler(object sender, ElapsedEventArgs e);
        public class ElapsedEventArgs : System.EventArgs
        {
            private readonly double elapsedTime;
            public ElapsedEventArgs(double elapsedTime)
            {
                this.elapsedTime = elapsedTime;
            }

            public double ElapsedTime
            {
                get { return elapsedTime; }
            }
        }

        /// <summary>
        /// In milliseconds. The default of -1 equals Timeout.Infinite, so a timer started with it
        /// never ticks.
        /// </summary>
        protected int interval;
        protected System.Threading.TimerCallback timerDelegate;
        protected System.Threading.Timer timer;
        protected System.Diagnostics.Stopwatch stopwatch;

        /// <summary>
        /// Written by the callback on a thread-pool thread and read by doStuff; holds the timer
        /// itself after a tick, else null.
        /// </summary>
        public object sender2 = null; 
        public Timer3()
        {
            Initialize(-1);
        }
        public Timer3(int interval)
        {
            Initialize(interval);
        }

        public void Initialize(int interval)
        {
            stopwatch = new System.Diagnostics.Stopwatch();
            this.interval = interval;
            timerDelegate = new System.Threading.TimerCallback(OnElapsedEvent);
            // Due time Infinite keeps the timer idle until Start; the state argument, this,
            // becomes the sender passed to OnElapsedEvent.
            timer = new System.Threading.Timer(timerDelegate, this, System.Threading.Timeout.Infinite, interval);
        }

        public event ElapsedEventHandler Elapsed;
        /// <summary>
        /// Runs on a thread-pool thread and raises nothing itself; a tick with no handler attached
        /// is dropped.
        /// </summary>
        protected virtual void OnElapsedEvent(object sender)
        {
            if (Elapsed != null)
            {
                sender2 = sender;
            }
        }

        /// <summary>
        /// Raises Elapsed on every call with the stopwatch milliseconds. The sender is this timer
        /// only if a tick arrived since the last call while a handler existed; otherwise it is
        /// null. It is taken and cleared in one step, so a tick during the handler is kept for the
        /// next call. At least one Elapsed handler must be attached.
        /// </summary>
        public void doStuff(GameTime gameTime)
        {
            ElapsedEventArgs eventArgs = new ElapsedEventArgs(stopwatch.ElapsedMilliseconds);
            Elapsed(System.Threading.Interlocked.Exchange(ref sender2, null), eventArgs);
        }

        /// <summary>
        /// Setting this does not reschedule a running timer; the value takes effect on the next
        /// Start.
        /// </summary>
        public int Interval
        {
            get
            {
                return this.interval;
            }
            set
            {
                interval = value;
            }
        }

        /// <summary>
        /// Reads the stopwatch, so Pause and Stop both make it false.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return stopwatch.IsRunning;
            }
            set
            {
                if (value)
                    Start();
                else
                    Stop();
            }
        }

        public virtual void Start()
        {
            try
            {
                stopwatch.Start();
                // First tick after Interval ms, then every Interval ms. Failures are swallowed
                // here, unlike in Start(int).
                timer.Change(Interval, Interval);
            }
            catch
            {
            }
        }
        public virtual void Start(int interval)
        {
            Interval = interval;
            stopwatch.Start();
            timer.Change(Interval, Interval);
        }
        public virtual void Pause()
        {
            stopwatch.Stop();
            // Due time 0 schedules one callback at once, so a tick is recorded when pausing. The
            // stopwatch keeps its elapsed time.
            timer.Change(0, System.Threading.Timeout.Infinite);
        }
        public virtual void Stop()
        {
            try
            {
                // Reset zeroes the elapsed milliseconds, unlike Pause.
                stopwatch.Reset();
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            catch
            {
            }
        }
        public virtual void Dispose()
        {
            timer.Dispose();
        }
    }
}
