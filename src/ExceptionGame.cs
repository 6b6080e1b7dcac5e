using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Xbox360Game1
{
    /// <summary>
    /// Shown when the game fails: the exception's message and stack trace, until a key or button
    /// is pressed.
    /// </summary>
    public class ExceptionGame : Game
    {
        private Exception exception;
        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;
        private SpriteFont font;
        private bool released = false;

        public ExceptionGame(Exception e)
        {
            exception = e;
            // The failed game's window is gone, but MonoGame still holds its OpenGL context to
            // delete on this game's first frame, which would crash. The context is let go instead.
            ((System.Collections.IList)typeof(GraphicsDevice).GetField("_disposeContexts",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            font = Content.Load<SpriteFont>(@"Font\Texture");
        }

        /// <summary>
        /// Exits on a press that begins after everything was let go, so the key that was down when
        /// the game failed does not close the screen at once.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            bool pressed = Keyboard.GetState().GetPressedKeys().Length > 0 || GamePad.GetState(PlayerIndex.One).Buttons != new GamePadButtons();
            if (pressed && released)
                Exit();
            released |= !pressed;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.DarkBlue);
            spriteBatch.Begin();
            spriteBatch.DrawString(font, "The game has stopped because of an error:\n\n" + exception.Message + "\n\n" + exception.StackTrace + "\n\nPress any key or button to exit.",
                new Vector2(40, 40), Color.White, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
            spriteBatch.End();
            base.Draw(gameTime);
        }
    }
}
