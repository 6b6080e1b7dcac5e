using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Xbox360Game1
{
    /// <summary>
    /// The sun: a glow where the light comes from, and flares along the line from it through the
    /// middle of the screen. LightDirection is the way the light travels, so the sun lies the
    /// other way.
    /// </summary>
    public class LensFlareComponent : DrawableGameComponent
    {
        public Vector3 LightDirection = Vector3.Down;
        public Vector3 sunColor = Vector3.One;
        public Matrix View = Matrix.Identity;
        public Matrix Projection = Matrix.Identity;

        private string glowName;
        internal Texture2D glow;
        private Texture2D[] flares;
        private SpriteBatch spriteBatch;

        /// <summary>
        /// Where each flare sits along the line (0 the sun, 1 the middle, 2 opposite) and its size.
        /// </summary>
        private static readonly Vector2[] flarePlaces = { new Vector2(0.5f, 0.4f), new Vector2(1.3f, 0.25f), new Vector2(1.8f, 0.6f) };

        public LensFlareComponent(Game game)
            : this(game, "glow")
        {
        }

        public LensFlareComponent(Game game, string glowTexture)
            : base(game)
        {
            glowName = glowTexture;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            glow = Game.Content.Load<Texture2D>(@"Textures\lensflare\" + glowName);
            flares = new Texture2D[flarePlaces.Length];
            for (int i = 0; i < flares.Length; i++)
                flares[i] = Game.Content.Load<Texture2D>(@"Textures\lensflare\flare" + (i + 1));
        }

        public override void Draw(GameTime gameTime)
        {
            // Only the view's rotation matters, as the sun is infinitely far away.
            Matrix rotation = View;
            rotation.Translation = Vector3.Zero;
            Vector4 clip = Vector4.Transform(new Vector4(-LightDirection, 1), rotation * Projection);
            if (clip.W <= 0 || glow == null)
                return;
            Viewport viewport = GraphicsDevice.Viewport;
            Vector2 sun = new Vector2((clip.X / clip.W + 1) * 0.5f * viewport.Width, (1 - clip.Y / clip.W) * 0.5f * viewport.Height);
            Vector2 middle = new Vector2(viewport.Width, viewport.Height) * 0.5f;
            Color color = new Color(sunColor);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            spriteBatch.Draw(glow, sun, null, color, 0, new Vector2(glow.Width, glow.Height) * 0.5f, 1, SpriteEffects.None, 0);
            for (int i = 0; i < flares.Length; i++)
            {
                Vector2 place = Vector2.Lerp(sun, middle, flarePlaces[i].X);
                spriteBatch.Draw(flares[i], place, null, color * 0.5f, 0, new Vector2(flares[i].Width, flares[i].Height) * 0.5f, flarePlaces[i].Y, SpriteEffects.None, 0);
            }
            spriteBatch.End();
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        public void Unload()
        {
            glow = null;
            flares = null;
        }
    }
}
