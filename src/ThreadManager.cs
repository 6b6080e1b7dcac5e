using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    public delegate void ThreadCode(GameTime gameTime);

    /// <summary>
    /// Runs game code on worker threads. Each thread calls its code again and again until it is
    /// killed; the threads do not depend on this component being updated.
    /// </summary>
    public class ThreadManager : GameComponent
    {
        private class Worker
        {
            public Thread thread;
            public volatile bool running = true;
        }

        private List<Worker> workers = new List<Worker>();

        public ThreadManager(Game game)
            : base(game)
        {
        }

        public int Count
        {
            get { lock (workers) return workers.Count; }
        }

        /// <summary>
        /// Starts code on a new thread, which rests sleep milliseconds (at least one, as it shares
        /// the processor) between calls. The Xbox hardware thread number is not used on a PC.
        /// Returns the thread's index for KillThread.
        /// </summary>
        public int AddThread2(ThreadCode code, int sleep, int hardwareThread)
        {
            Worker worker = new Worker();
            Stopwatch clock = Stopwatch.StartNew();
            worker.thread = new Thread(() =>
            {
                TimeSpan last = TimeSpan.Zero;
                while (worker.running)
                {
                    TimeSpan now = clock.Elapsed;
                    code(new GameTime(now, now - last));
                    last = now;
                    Thread.Sleep(Math.Max(sleep, 1));
                }
            });
            worker.thread.IsBackground = true;
            int index;
            lock (workers)
            {
                workers.Add(worker);
                index = workers.Count - 1;
            }
            worker.thread.Start();
            return index;
        }

        /// <summary>
        /// Stops the thread and waits for its current call to finish. Unknown indices are ignored.
        /// </summary>
        public void KillThread(int index)
        {
            Worker worker;
            lock (workers)
            {
                if (index < 0 || index >= workers.Count)
                    return;
                worker = workers[index];
            }
            worker.running = false;
            if (worker.thread != Thread.CurrentThread)
                worker.thread.Join();
        }
    }
}
