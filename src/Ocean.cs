/*
 * Renders an animated water surface. LoadContent builds a flat grid of vertices once, joins it
 * into a single triangle strip and uploads both to GPU buffers. Draw then hands the camera,
 * elapsed time and four wave settings to the effect's OceanWater technique each frame. The grid
 * never moves on the CPU, so any wave motion comes from the effect. LoadContent must run before
 * Draw, because Draw uses the device, effect, buffers and wave directions that LoadContent stores.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Innovation;

namespace Xbox360Game1
{
    public class Ocean
    {
        GraphicsDevice device;
        Effect effect;
        VertexBuffer waterVertexBuffer;
        IndexBuffer waterIndexBuffer;
        Texture waterBumps;
        /// <summary>
        /// Grid size in vertices; LoadContent replaces both defaults with its w and h before any
        /// geometry is built.
        /// </summary>
        int waterWidth = 256;
        int waterHeight = 256;
        /// <summary>
        /// Each vector holds one value per wave for four waves, matching the four entries of
        /// waveDirs; Draw passes them to the effect unchanged.
        /// </summary>
        Vector4 waveFreqs = new Vector4(.5f, .3f, .25f, .5f);
        Vector4 waveHeights = new Vector4(.2f, .2f, .2f, .2f);
        Vector4 waveLengths = new Vector4(10, 5f, 15, 7);
        Vector2[] waveDirs;
        /// <summary>
        /// The negative Z scale mirrors the grid, which is built along -Z, back onto +Z. Vertex (x,
        /// 0, -z) becomes (x, 0, z) before the caller's scale is applied. Mirroring also reverses
        /// triangle winding, and Draw culls clockwise while the water is drawn.
        /// </summary>
        Vector3 absoluteWorldScale = new Vector3(1, 1, -1);

        Model skyboxModel;
        TextureCube skyboxTexture;
        Matrix worldMatrix;

        public Ocean()
        {
        }

        public void LoadContent(GraphicsDevice device, Effect effect,
            Texture waterBumps, Model skyboxModel, TextureCube skyboxTexture, Matrix scale, int w, int h)
        {
            waterWidth = w;
            waterHeight = h;
            // The flip is applied first and the caller's scale second, so scale works on the
            // already mirrored grid.
            worldMatrix = Matrix.CreateScale(absoluteWorldScale) * scale;
            // The device must be stored before CreateBuffers, which creates the GPU buffers on it.
            this.device = device;
            this.effect = effect;
            this.waterBumps = waterBumps;
            this.skyboxModel = skyboxModel;
            this.skyboxTexture = skyboxTexture;
            VertexPositionTexture[] waterVertices = CreateWaterVertices();
            short[] waterIndices = CreateWaterIndices();
            CreateBuffers(waterVertices, waterIndices);

            // The wave directions are normalized so that only their direction reaches the shader.
            // For example, (-1, .5) has length about 1.118 and becomes about (-0.894, 0.447).
            waveDirs = new Vector2[4];
            waveDirs[0] = new Vector2(-1, 0);
            waveDirs[1] = new Vector2(-1, .5f);
            waveDirs[2] = new Vector2(-1, .7f);
            waveDirs[3] = new Vector2(-1, -.5f);
            for (int i = 0; i < 4; i++)
                waveDirs[i].Normalize();
        }

        private void CreateBuffers(VertexPositionTexture[] vertices, short[] indices)
        {
            waterVertexBuffer = new VertexBuffer(device, typeof(VertexPositionTexture),
                vertices.Length, BufferUsage.WriteOnly);
            waterVertexBuffer.SetData(vertices);
            waterIndexBuffer = new IndexBuffer(device, typeof(short),
                indices.Length, BufferUsage.WriteOnly);
            waterIndexBuffer.SetData(indices);
        }

        /// <summary>
        /// Vertex (x, z) lands at array index x + z * waterWidth, the same formula
        /// CreateWaterIndices uses. Texture coordinates grow by 1 every 30 grid units.
        /// </summary>
        private VertexPositionTexture[] CreateWaterVertices()
        {
            VertexPositionTexture[] waterVertices = new VertexPositionTexture[waterWidth * waterHeight];
            int i = 0;
            for (int z = 0; z < waterHeight; z++)
            {
                for (int x = 0; x < waterWidth; x++)
                {
                    // The cast to short is needed because indices are stored as 16-bit values.
                    // Every index value x + z * waterWidth must stay at or below 32767 to keep its
                    // value.
                    Vector3 position = new Vector3(x, 0, -z);
                    Vector2 texCoord = new Vector2((float)x / 30.0f, (float)z / 30.0f);
                    waterVertices[i++] = new VertexPositionTexture(position, texCoord);
                }
            }

            return waterVertices;
        }

        /// <summary>
        /// Builds one strip that runs each band of rows left to right and then the next band right
        /// to left. At each turn, the three repeated or collinear vertices in the last column form
        /// zero-area triangles, so no extra surface appears. The array holds exactly 2 * waterWidth
        /// indices per band.
        /// </summary>
        private short[] CreateWaterIndices()
        {
            short[] waterIndices = new short[waterWidth * 2 * (waterHeight - 1)];
            int i = 0;
            for (int z = 0; z < waterHeight - 1; z++)
            {
                for (int x = 0; x < waterWidth; x++)
                {
                    waterIndices[i++] = (short)(x + z * waterWidth);
                    waterIndices[i++] = (short)(x + (z + 1) * waterWidth);
                }

                // Advances to the next band inside the loop body, so each outer iteration covers
                // two bands. For waterHeight 3: band 0-1 runs forward, band 1-2 runs backward,
                // then z reaches 2 and the loop ends after 4 * waterWidth indices.
                z++;
                // With an odd number of bands the last forward band is the final one, so the
                // backward pass is skipped.
                if (z == waterHeight - 1) break;

                for (int x = waterWidth - 1; x >= 0; x--)
                {
                    // The pair order is swapped relative to the forward pass, so the right-to-left
                    // triangles keep the same facing as the left-to-right ones.
                    waterIndices[i++] = (short)(x + (z + 1) * waterWidth);
                    waterIndices[i++] = (short)(x + z * waterWidth);
                }
            }

            return waterIndices;
        }

        public void Draw(GameTime gameTime, Camera fpsCam)
        {
            // Clockwise culling is set only for the water and reset to counter-clockwise at the
            // end of Draw, so other drawing keeps counter-clockwise culling.
            device.RasterizerState = RasterizerState.CullClockwise;
            // start of Water
            float time = (float)gameTime.TotalGameTime.TotalMilliseconds / 1000.0f;
            // Converts total game time to seconds for xTime, so the waves keep moving across
            // frames.
            effect.CurrentTechnique = effect.Techniques["OceanWater"];
            effect.Parameters["xWorld"].SetValue(worldMatrix);
            effect.Parameters["xView"].SetValue(fpsCam.View);
            effect.Parameters["xBumpMap"].SetValue(waterBumps);
            effect.Parameters["xProjection"].SetValue(fpsCam.Projection);
            effect.Parameters["xBumpStrength"].SetValue(0.5f);
            effect.Parameters["waterColor"].SetValue(Color.DarkBlue.ToVector4());
            effect.Parameters["xCubeMap"].SetValue(skyboxTexture);
            effect.Parameters["xTexStretch"].SetValue(4f);
            effect.Parameters["xCameraPos"].SetValue(fpsCam.Position);
            effect.Parameters["xTime"].SetValue(time);
            effect.Parameters["xWaveSpeeds"].SetValue(waveFreqs);
            effect.Parameters["xWaveHeights"].SetValue(waveHeights);
            effect.Parameters["xWaveLengths"].SetValue(waveLengths);
            effect.Parameters["xWaveDir0"].SetValue(waveDirs[0]);
            effect.Parameters["xWaveDir1"].SetValue(waveDirs[1]);
            effect.Parameters["xWaveDir2"].SetValue(waveDirs[2]);
            effect.Parameters["xWaveDir3"].SetValue(waveDirs[3]);

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.SetVertexBuffer(waterVertexBuffer, 0);
                device.Indices = waterIndexBuffer;

                // A strip of n indices forms n - 2 triangles. For example, a 3 by 3 grid has 12
                // indices and therefore 10 triangles.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0, waterWidth * waterHeight, 0, waterWidth * 2 * (waterHeight - 1) - 2);
            }
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            // end of water
        }


    }
}
