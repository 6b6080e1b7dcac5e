using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Xbox360Game1.Tests
{
    /// <summary>
    /// The jobs a player does, in the order a player does them, on one running game.
    /// </summary>
    [Collection("game")]
    public class JobTests
    {
        readonly GameFixture game;

        public JobTests(GameFixture fixture)
        {
            game = fixture;
        }

        [Fact]
        public void J01_StartShowsMainMenuThatKeysAndPadMove()
        {
            Assert.True(game.Until(() => game.Menus.activeMenu == game.Menus.menuMain && game.Menus.menuMain.runningState == WindowState.Active));
            game.Press(Keys.Down);
            Assert.Equal(1, game.Menus.menuMain.selectedItem);
            game.Hold(Keys.W, 12);
            Assert.Equal(0, game.Menus.menuMain.selectedItem);
        }
    }
}
