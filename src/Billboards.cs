/*
 * Builds clusters of tree billboards and draws them with a shared effect. The terrain constructor
 * stores the terrain vertices and the grid size packed in a Vector4. LoadContent then picks five
 * independent sets of positions with GenerateTreePositions and turns each set into its own vertex
 * buffer, with six vertices per tree, through CreateBillboardVerticesFromList.
 * DrawBillboards(GameTime) takes the view and projection from the camera service and draws each
 * buffer under its own technique, Billboards through Billboards5. The point constructor fills only
 * the first buffer, which DrawBillboard draws, and Unload releases the buffers and the effect.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Innovation;
using JigLibX.Vehicles;

namespace Xbox360Game1
{
    public class Billboards
    {
        GraphicsDevice device;
        ContentManager content;
        //After generating our positions, we store them into a vertex buffer.
        VertexBuffer treeVertexBuffer;
        /// <summary>
        /// Only the terrain constructor fills buffers two to five, and each is drawn under its own
        /// technique, Billboards2 to Billboards5.
        /// </summary>
        VertexBuffer treeVertexBuffer2;
        VertexBuffer treeVertexBuffer3;
        VertexBuffer treeVertexBuffer4;
        VertexBuffer treeVertexBuffer5;

        Microsoft.Xna.Framework.Vector3 absoluteWorldScale =
            new Vector3(1, 1, -1);

        /// <summary>
        /// The terrain grid, indexed as z + x * terrainWidth in GenerateTreePositions.
        /// </summary>
        VertexMultitextured[] terrainVertices;
        private Vector4 vector4;
        /// <summary>
        /// Reference height: outside the forced centre tree, only terrain vertices whose Y lies
        /// within 3 units of this value can receive a tree.
        /// </summary>
        float posY = 0;

        Effect bbEffect;
        Camera camera;

        int terrainWidth, terrainLength, terrainX, terrainY;
        public float strength = 1;
        /// <summary>
        /// One generator serves all five position sets, so each set continues the same random
        /// sequence.
        /// </summary>
        Random random = new Random();
        /// <summary>
        /// Position and up hold the terrain position and normal, both with Z negated, while Normal
        /// carries per-tree values rather than a surface normal.
        /// </summary>
        struct posnorm
        {
            public Vector3 Position;
            public Vector3 Normal;
            public Vector3 up;
            public posnorm(Vector3 p, Vector3 n)
            {
                this.Position = p;
                this.Normal = n;
                this.up = Vector3.One;
            }
        }
        /// <summary>
        /// Fills only the first buffer with ten points stacked one unit apart, from p up to p + 9 *
        /// Up. The other buffers stay null and the terrain sizes stay zero, so only DrawBillboard
        /// uses this result.
        /// </summary>
        public Billboards(ref Effect bb, GraphicsDevice d, Vector3 p)
        {
            // The Camera must already be registered with Engine.Services, because both draw
            // methods read its View and Projection.
            camera = Engine.Services.GetService<Camera>();
            bbEffect = bb;
            this.device = d;
            List<posnorm> Positions = new List<posnorm>();
            for (int i = 0; i < 10; ++i)
            {
                posnorm pn;
                pn.Position = p + Vector3.Up * i;
                pn.Normal = Vector3.One;
                pn.up = Vector3.Down;

                Positions.Add(pn);
            }


            CreateBillboardVerticesFromList(Positions, ref treeVertexBuffer);

        }
        public Billboards(ref Effect bbe,
            GraphicsDevice dev, ContentManager Content,
            VertexMultitextured[] terrainVertices, Vector4 vector4, float posY)
        {
            bbEffect = bbe;
            device = dev;
            content = Content;
            random = new Random();
            this.terrainVertices = terrainVertices;
            this.vector4 = vector4;
            this.posY = posY;
            // The Vector4 packs the grid as X and Y for terrainX and terrainY, Z for the width and
            // W for the length. The int casts drop any fraction.
            terrainWidth = (int)vector4.Z;
            terrainLength = (int)vector4.W;
            terrainX = (int)vector4.X;
            terrainY = (int)vector4.Y;
            // LoadContent reads every field assigned above, so it has to run last.
            LoadContent();
        }

        private void LoadContent()
        {
            camera = Engine.Services.GetService<Camera>();
            // Every set gets its own random scatter: sets 1, 3 and 5 pass max 1, and sets 2 and 4
            // pass max 1.5, which widens their size range.
            List<posnorm> Positions =
                GenerateTreePositions(terrainVertices, 0, 1, 0.5f, MathHelper.ToRadians(60));
            CreateBillboardVerticesFromList(Positions, ref treeVertexBuffer);
            List<posnorm> Positions2 =
                GenerateTreePositions(terrainVertices, 0, 1.5f, 0.25f, MathHelper.ToRadians(60));
            CreateBillboardVerticesFromList(Positions2, ref treeVertexBuffer2);
            List<posnorm> Positions3 =
                GenerateTreePositions(terrainVertices, 0, 1, 0.25f, MathHelper.ToRadians(60));
            CreateBillboardVerticesFromList(Positions3, ref treeVertexBuffer3);
            List<posnorm> Positions4 =
                GenerateTreePositions(terrainVertices, 0, 1.5f, 0.25f, MathHelper.ToRadians(60));
            CreateBillboardVerticesFromList(Positions4, ref treeVertexBuffer4);
            List<posnorm> Positions5 =
                GenerateTreePositions(terrainVertices, 0, 1, 0.25f, MathHelper.ToRadians(60));
            CreateBillboardVerticesFromList(Positions5, ref treeVertexBuffer5);

        }

        private void CreateBillboardVerticesFromList(List<posnorm> Positions, ref VertexBuffer treeVertexBuffer)
        {
            // Each position becomes two triangles, six vertices that share the corners (0,0) and
            // (1,1). All six vertices carry the same position, so only the texture coordinate
            // tells the corners apart.
            TerrainMap.VertPosTexNormTan[] billboardVertices = new TerrainMap.VertPosTexNormTan[Positions.Count * 6];
            int i = 0;
            foreach (posnorm currentV3 in Positions)
            {
                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(0, 0), currentV3.Normal, currentV3.up);
                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(1, 0), currentV3.Normal, currentV3.up);
                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(1, 1), currentV3.Normal, currentV3.up);

                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(0, 0), currentV3.Normal, currentV3.up);
                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(1, 1), currentV3.Normal, currentV3.up);
                billboardVertices[i++] = new TerrainMap.VertPosTexNormTan(
                    currentV3.Position, new Vector2(0, 1), currentV3.Normal, currentV3.up);

            }

            // The product is zero only for an empty list. In that case no buffer is made and the
            // ref target keeps its previous value, which is null for a buffer that was never set.
            if (billboardVertices.Length * VertexPositionNormalTexture.VertexDeclaration.VertexStride != 0)
            {
                treeVertexBuffer = new VertexBuffer(device, typeof(TerrainMap.VertPosTexNormTan), billboardVertices.Length, BufferUsage.WriteOnly);
                treeVertexBuffer.SetData(billboardVertices);
            }
        }

        private List<posnorm> GenerateTreePositions(VertexMultitextured[] 
            terrainVertices, 
            float min, float max, float angle1, float angle2)
        {
            List<posnorm> Positions = new List<posnorm>();

            int count = 0;

            bool bypass = false;
            // The scan runs z in the outer loop and x in the inner one, so the cap of 75 fills
            // from the earliest rows first.
            for (int z = 0; z < terrainWidth; z++)
            {
                for (int x = 0; x < terrainLength; x++)
                {
                    posnorm p;
                    p.Position =
                        terrainVertices[(z) +
                        (x) * terrainWidth].Position;
                    // Z is flipped here, and the normal's Z is flipped below, so position and up
                    // share the same axis.
                    p.Position.Z *= -1;

                    // Each offset is uniform in (-1, 1) and scatters the tree around its grid
                    // vertex.
                    p.Position.X += (2 * (float)random.NextDouble() - 1);
                    p.Position.Z += (2 * (float)random.NextDouble() - 1);

                    p.up = terrainVertices[(z) +
                        (x) * terrainWidth].Normal;
                    p.up.Z *= -1;


                    // iRand falls in [0, 2 * max). For example, max 1 gives a value from 0 up to
                    // 2.
                    float iRand = max * (float)random.NextDouble() * 2;
                    // The centre cell forces one tree even after the cap is reached, so a set
                    // holds at most 76 positions.
                    if (z == terrainWidth / 2 && x == terrainLength / 2) bypass = true;
                    if (count < 75 || bypass == true)
                    {
                        // && binds tighter than ||. Bypass alone is enough; otherwise the vertex
                        // must lie within 3 of posY, pass a 5% roll and have TexWeights.X below
                        // 0.5.
                        if (bypass == true || Math.Abs(posY - terrainVertices[(z) +
                            (x) * terrainWidth].Position.Y) < 3 && random.NextDouble() < 0.05f && terrainVertices[(z) +
                            (x) * terrainWidth].TexWeights.X < 0.5f)
                        {
                            // For example, a shade of 0.3 gives 5 * 0.09 + 0.2 = 0.65. A shade of
                            // 0 gives 0.2, which is clamped up to 0.25.
                            p.Normal.X = MathHelper.Clamp(
                                5 * terrainVertices[(z) +
                            (x) * terrainWidth].shade * terrainVertices[(z) +
                            (x) * terrainWidth].shade +
                            0.2f, 0.25f, 1.5f);
                            // Y and Z both fall in [max, 3 * max), for example 1 to 3 when max is
                            // 1.
                            p.Normal.Y = max + iRand;
                            p.Normal.Z = max + iRand;

                            // The forced centre tree has all three values scaled to a tenth.
                            if (bypass == true) p.Normal *= 0.1f;


                            Positions.Add(p);
                            count++;
                            // Clearing the flag keeps the forcing to the centre cell alone.
                            bypass = false;
                        }
                    }
                }
            }
            return Positions;
        }


        #region "Drawing"

        public void DrawBillboards(GameTime gameTime)
        {
            // View and Projection are set once here, and all five techniques share these effect
            // parameters.
            bbEffect.Parameters["View"].SetValue(
                camera.View);
            bbEffect.Parameters["Projection"].SetValue(
                camera.Projection);

            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards"];

            DrawBillboards(ref treeVertexBuffer);
            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards2"];
            DrawBillboards(ref treeVertexBuffer2);

            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards3"];
            DrawBillboards(ref treeVertexBuffer3);

            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards4"];
            DrawBillboards(ref treeVertexBuffer4);

            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards5"];
            DrawBillboards(ref treeVertexBuffer5);

        }

        public void DrawBillboards(ref VertexBuffer treeVertexBuffer)
        {
            device.SetVertexBuffer(treeVertexBuffer);
            // Six vertices per tree give two triangles each. For example, 76 trees make 456
            // vertices and 152 triangles.
            int numTriangles = treeVertexBuffer.VertexCount / 3;

            // Only the first pass of the current technique is applied.
            bbEffect.CurrentTechnique.Passes[0].Apply();
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, numTriangles);
        }


        /// <summary>
        /// Draws only the first buffer with the Billboards technique, so it works after either
        /// constructor.
        /// </summary>
        public void DrawBillboard()
        {
            bbEffect.Parameters["View"].SetValue(
                camera.View);
            bbEffect.Parameters["Projection"].SetValue(
                camera.Projection);

            bbEffect.CurrentTechnique = bbEffect.Techniques["Billboards"];

            device.SetVertexBuffer(treeVertexBuffer);
            int numTriangles = treeVertexBuffer.VertexCount / 3;

            bbEffect.CurrentTechnique.Passes[0].Apply();
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, numTriangles);


        }
        #endregion


        /// <summary>
        /// This also disposes the effect the caller passed in, so the caller's reference to it is
        /// disposed as well. Device and camera are nulled, so no draw call may follow.
        /// </summary>
        public void Unload()
        {
            device = null;
            content = null;
            if (treeVertexBuffer != null) treeVertexBuffer.Dispose();
            treeVertexBuffer = null;
            if (treeVertexBuffer2 != null) treeVertexBuffer2.Dispose();
            treeVertexBuffer2 = null;
            if (treeVertexBuffer3 != null) treeVertexBuffer3.Dispose();
            treeVertexBuffer3 = null;
            if (treeVertexBuffer4 != null) treeVertexBuffer4.Dispose();
            treeVertexBuffer4 = null;
            if (treeVertexBuffer5 != null) treeVertexBuffer5.Dispose();
            treeVertexBuffer5 = null;

            terrainVertices = null;
            if (bbEffect != null) bbEffect.Dispose();
            bbEffect = null;
            camera = null;
            random = null;
        }
    }
}
