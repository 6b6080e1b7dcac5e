/*
 * Builds one quad per point at construction and draws them all in one call with a cloned flame
 * effect, additive blending and a running time for flicker. The constructor bakes offset into each
 * point. Draw then moves the whole set by myRotation followed by ourOffset, so callers move the
 * fire through those fields, not the vertices. Unload clears the buffers and effect, after which
 * Draw does nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Innovation;

namespace Xbox360Game1
{
    /// <summary>
    /// A group of flickering flame billboards around given points. The points are placed by
    /// myRotation and moved to ourOffset every frame, so the flames follow what is burning.
    /// </summary>
    public class FireEmitterBase : DrawableGameComponent
    {
        public Vector3 ourOffset = Vector3.Zero;
        public Matrix myRotation = Matrix.Identity;

        private Effect flameEffect;
        private VertexPositionNormalTexture[] vertices;
        private int[] indices;
        private Color tint;
        /// <summary>
        /// Seconds since creation, never reset; passed to the effect as Time.
        /// </summary>
        private float time = 0;
        private static Random random = new Random();

        /// <summary>
        /// One flame per point, each point shifted by offset. A flame's normal holds its flicker
        /// phase (X), width (Y) and height (Z).
        /// </summary>
        public FireEmitterBase(Game game, int count, ref Vector3[] points, Vector3 offset, Color tint)
            : base(game)
        {
            this.tint = tint;
            flameEffect = OurContent.flameEffect.Clone();
            // Four vertices and six indices per flame; count must not exceed points.Length.
            vertices = new VertexPositionNormalTexture[count * 4];
            indices = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                // Phase 0 to 1, width 0.75 to 1.5, height 1.5 to 3; if each draw is 0.5 this gives
                // (0.5, 1.125, 2.25).
                Vector3 shape = new Vector3((float)random.NextDouble(), 0.75f + (float)random.NextDouble() * 0.75f, 1.5f + (float)random.NextDouble() * 1.5f);
                // All four corners share one position and differ only in texture coordinate, so
                // the flame's size comes from the effect.
                vertices[i * 4 + 0] = new VertexPositionNormalTexture(points[i] + offset, shape, new Vector2(0, 0));
                vertices[i * 4 + 1] = new VertexPositionNormalTexture(points[i] + offset, shape, new Vector2(1, 0));
                vertices[i * 4 + 2] = new VertexPositionNormalTexture(points[i] + offset, shape, new Vector2(1, 1));
                vertices[i * 4 + 3] = new VertexPositionNormalTexture(points[i] + offset, shape, new Vector2(0, 1));
                // Two triangles per quad, 0-1-2 and 0-2-3; for i = 2 these are 8, 9, 10, 8, 10,
                // 11.
                indices[i * 6 + 0] = i * 4;
                indices[i * 6 + 1] = i * 4 + 1;
                indices[i * 6 + 2] = i * 4 + 2;
                indices[i * 6 + 3] = i * 4;
                indices[i * 6 + 4] = i * 4 + 2;
                indices[i * 6 + 5] = i * 4 + 3;
            }
            DrawOrder = 400;
        }

        public override void Update(GameTime gameTime)
        {
            time += (float)gameTime.ElapsedGameTime.TotalSeconds;
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            Camera camera = Engine.Services.GetService<Camera>();
            // Nothing is drawn after Unload or while no Camera service exists.
            if (vertices == null || camera == null)
                return;
            flameEffect.Parameters["World"].SetValue(myRotation * Matrix.CreateTranslation(ourOffset));
            flameEffect.Parameters["View"].SetValue(camera.View);
            flameEffect.Parameters["Projection"].SetValue(camera.Projection);
            flameEffect.Parameters["Time"].SetValue(time);
            flameEffect.Parameters["Tint"].SetValue(tint.ToVector4());
            flameEffect.Parameters["FlameTexture"].SetValue(OurContent.flameTexture);
            flameEffect.Parameters["NoiseTexture"].SetValue(OurContent.noiseTexture);

            GraphicsDevice.BlendState = BlendState.Additive;
            // Flames are hidden by solid geometry but write no depth, so overlapping flames all
            // add up; no culling keeps quads visible from either side.
            GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            flameEffect.CurrentTechnique.Passes[0].Apply();
            GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length, indices, 0, indices.Length / 3);
            // Restores the default states for whatever draws next.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        public void Unload()
        {
            vertices = null;
            indices = null;
            // Only this emitter's clone is disposed; OurContent.flameEffect stays usable.
            if (flameEffect != null) flameEffect.Dispose();
            flameEffect = null;
        }
    }
}
