using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Xbox360Game1.Tests.ByName", "Xbox360Game1.Tests")]

namespace Xbox360Game1.Tests
{
    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name);
        }
    }

    /// <summary>
    /// The game as Program starts it, stepped frame by frame with its window active. Keys are held
    /// in MonoGame's keyboard state, which the game and the stand-in pad both read. One game runs
    /// for the whole test run, as MonoGame allows one per process.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public static readonly string Storage = Path.Combine(Path.GetTempPath(), "Xbox360Game1.Tests." + Environment.ProcessId);
        public readonly Game1 Game;
        readonly List<Keys> keys;

        public GameFixture()
        {
            Environment.SetEnvironmentVariable("XBOX360GAME1_STORAGE", Storage);
            Game = new Game1();
            keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            SetActive(true);
            Assert.True(Until(() => profile.profileLoaded && Settled && Menus.activeMenu == Menus.menuMain), "the profile was not loaded");
        }

        /// <summary>No storage request is waiting or under way.</summary>
        public bool Settled
        {
            get
            {
                return profile.devicePending == 0 && !profile.saveRequest && !profile.loadRequest && !profile.filesRequest
                    && !profile.showSelector && Menus.activeMenu.runningState == WindowState.Active;
            }
        }

        public menuControl Menus { get { return OurContent.menuControl; } }

        public void SetActive(bool active)
        {
            object platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            platform.GetType().GetProperty("IsActive").SetValue(platform, active);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Game.RunOneFrame();
        }

        /// <summary>Runs frames until the condition holds; false if it did not within the time.</summary>
        public bool Until(Func<bool> condition, double seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Game.RunOneFrame();
            }
            return true;
        }

        public void Hold(Keys key, int frames = 2)
        {
            keys.Add(key);
            Frames(frames);
            keys.Remove(key);
        }

        public void Press(Keys key)
        {
            Hold(key);
            Frames(2);
        }

        /// <summary>Presses a key on the menus and waits until the window it opens is active.</summary>
        public void Choose(Keys key, MenuWindow expected)
        {
            Press(key);
            Assert.True(Until(() => Menus.activeMenu == expected && expected.runningState == WindowState.Active), "menu did not open");
        }

        public T Get<T>(string field)
        {
            return (T)typeof(Game1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(Game);
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
