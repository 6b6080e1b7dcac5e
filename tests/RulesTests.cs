/*
 * Checks game behaviour from outside: heights read from a small fixed height map, a managed thread
 * that repeats until killed, timer requests made from a worker task while the timer's action runs
 * on a managed thread, and a whole game process started from a copy of the build output with one
 * content file corrupted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Xunit;

namespace Xbox360Game1.Tests
{
    public class HeightMapInfoTests
    {
        /// <summary>
        /// Heights rise by 2 along the second index and by 6 along the first, so each expected
        /// value below can be worked out by hand.
        /// </summary>
        readonly HeightMapInfo map = new HeightMapInfo(new float[,] { { 0, 2, 4 }, { 6, 8, 10 }, { 12, 14, 16 } },
            new Vector3[3, 3], new float[3, 3], 1);

        [Fact]
        public void HeightsAtAndBetweenGridPoints()
        {
            Assert.Equal(8, map.GetHeight(new Vector3(1, 0, 1)));
            // Midway between cells 0, 2, 6 and 8 the expected height is their average, (0 + 2 + 6
            // + 8) / 4 = 4.
            Assert.Equal(4, map.GetHeight(new Vector3(0.5f, 0, 0.5f)));
            // A point far past the last cell must read the corner 16; the last argument compares
            // to one decimal place.
            Assert.Equal(16, map.GetHeight(new Vector3(9, 0, 9)), 1);
        }

        [Fact]
        public void OnlyPointsInsideTheMapAreOnIt()
        {
            Assert.True(map.IsOnHeightmap(new Vector3(1.5f, 0, 0)));
            Assert.False(map.IsOnHeightmap(new Vector3(-0.5f, 0, 1)));
            Assert.False(map.IsOnHeightmap(new Vector3(1, 0, 2.5f)));
        }
    }

    public class ThreadManagerTests
    {
        [Fact]
        public void ThreadRunsItsCodeAgainUntilKilled()
        {
            ThreadManager threads = new ThreadManager(null);
            int runs = 0;
            // Interlocked is used because the delegate runs on the manager's thread while the test
            // reads the count.
            int index = threads.AddThread2(gameTime => Interlocked.Increment(ref runs), 1, 3);
            Thread.Sleep(200);
            threads.KillThread(index);
            int stopped = runs;
            Assert.True(stopped > 3);
            Thread.Sleep(100);
            // An unchanged count after more waiting shows that no run follows KillThread.
            Assert.Equal(stopped, runs);
            // An index that was never handed out must not throw.
            threads.KillThread(5);
        }
    }

    public class Timer2Tests
    {
        /// <summary>Requests through the *2 methods are served by the timer thread, with or without timers.</summary>
        [Fact]
        public void RequestsFromAnotherThreadAreServedOnTheTimerThread()
        {
            ThreadManager threads = new ThreadManager(null);
            int index = threads.AddThread2(Timer2.actionTimer, 1, 3);
            Task requests = Task.Run(() =>
            {
                Timer2.TimerKill2();
                Timer3 timer = Timer2.TimerGet2(10);
                timer.Enabled = true;
                Timer2.TimerPause2();
                Assert.False(timer.Enabled);
                Timer2.TimerResume2();
                Assert.True(timer.Enabled);
                Timer2.TimerKill2();
            });
            bool served = requests.Wait(5000);
            if (served)
                threads.KillThread(index);
            Assert.True(served, "a request was never served");
            // Rethrows, inside an AggregateException, any assert that failed in the task.
            requests.Wait();
        }
    }

    public class ExceptionGameTests
    {
        /// <summary>The game with broken level data stays on the error screen.</summary>
        [Fact]
        public void CrashShowsTheErrorScreenInsteadOfVanishing()
        {
            DirectoryInfo tests = new DirectoryInfo(AppContext.BaseDirectory);
            // Going four levels up from the test output and then down through the same last two
            // folder names reaches the matching game build.
            string built = Path.Combine(tests.FullName, "..", "..", "..", "..", "bin", tests.Parent.Name, tests.Name);
            string copy = Path.Combine(Path.GetTempPath(), "Xbox360Game1.Crash." + Environment.ProcessId);
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            File.WriteAllText(Path.Combine(copy, "Content", "DataTest", "campaigns.xml"), "<broken");

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Xbox360Game1.dll") { WorkingDirectory = copy };
            start.Environment["XBOX360GAME1_STORAGE"] = Path.Combine(copy, "storage");
            using (Process crashed = Process.Start(start))
            {
                // False means the game was still running after 8 seconds rather than exiting on
                // the bad data.
                Assert.False(crashed.WaitForExit(8000));
                crashed.Kill();
            }
            Assert.False(Directory.Exists(Path.Combine(copy, "storage")));
        }
    }
}
