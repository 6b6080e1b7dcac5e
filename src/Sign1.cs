/*
 * A road sign placed in the world. The full constructor loads a sign model, picks a face texture
 * from the id, prepares its own copy of the bump-map effect and builds a thin box body for
 * collisions. Update rebuilds the world and world-view-projection matrices from the current scale,
 * orientation and position. Draw renders every mesh part with those matrices, lighting from the
 * sun direction and a shade value read from the heightmap under the sign. Update must run before
 * Draw so the matrices are current, and an exception while drawing marks the sign not alive.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Innovation;

namespace Xbox360Game1
{
    public class Sign1 : GameObject
    {
        public Vector3 xColor;
        public Vector4 sun2;
        private Texture2D sign;

        public Sign1(Game game)
            : base(game)
        {
        }

        public Sign1(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Game game, Vector3 scale, Vector3 rotation,
            Vector3 translation, Vector3 sunDirection, Vector3 sunColor)
            : base(game)
        {
            heightMapInfo = heightMap;
            ourGameObjects = ogo;
            // The count before this sign joins the list becomes its index. With 3 objects already
            // present, ourIndex is 3 and the collision skin ID is 203.
            ourIndex = ourGameObjects.Count;
            animal = id;
            this.scale = scale / factor;
            factor = factor;
            content = cont;
            // The clone lets this sign set its own face texture and lighting without changing the
            // shared effect.
            bumpmapEffect = OurContent.bumpmapEffect.Clone();
            this.game = game;
            carModel = game.Content.Load<Model>(@"Models\bw_sign_25mph");

            this.sunDirection = sunDirection;
            sun2 = new Vector4(sunColor, 1);
            this.sunColor = sunColor;
            camera = Engine.Services.GetService<Camera>();

            // Bone transforms are read once; Draw multiplies each mesh's parent-bone transform by
            // the current world matrix.
            boneTransforms = new Matrix[carModel.Bones.Count];
            carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

            // Ids 5 to 12 each select a face texture; any other id leaves sign null.
            if (id == 5)
                sign = game.Content.Load<Texture2D>(@"Models\signStraight");
            else if (id == 6)
                sign = game.Content.Load<Texture2D>(@"Models\signLeft");
            else if (id == 7)
                sign = game.Content.Load<Texture2D>(@"Models\signRight");
            else if (id == 8)
                sign = game.Content.Load<Texture2D>(@"Models\signLeftU");
            else if (id == 9)
                sign = game.Content.Load<Texture2D>(@"Models\signRightU");
            else if (id == 10)
                sign = game.Content.Load<Texture2D>(@"Models\signJump");
            else if (id == 11)
                sign = game.Content.Load<Texture2D>(@"Models\bw_sign_25mph_512");
            else if (id == 12)
                sign = game.Content.Load<Texture2D>(@"Models\signCurve");

            // These parameters stay fixed for the sign's life; Draw sets only the camera position,
            // light position and shade each frame.
            bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight3"];
            bumpmapEffect.Parameters["xTexture"].SetValue(sign);
            bumpmapEffect.Parameters["xBumpMap"].SetValue(game.Content.Load<Texture2D>(@"Bumpmaps\rockNormal2"));
            bumpmapEffect.Parameters["xLightDirection"].SetValue(sunDirection);
            bumpmapEffect.Parameters["xTex"].SetValue(1.0f);
            bumpmapEffect.Parameters["LightColor"].SetValue(sun2 * .5f);

            // The physics body has no model of its own. It is a box of scale.X times (0.1, 7, 2)
            // at the given translation and rotation, while carModel supplies the visuals.
            theBullet = new PhysicsActor(null as Model, new BoxObject((scale.X * new Vector3(0.1f, 7, 2)), translation, rotation));
            theBullet.PhysicsObject.CollisionSkin.ID = 200 + ourIndex;

            theBullet.PhysicsObject.Mass = 1.0f;
            theBullet.PhysicsObject.Body.SetInactive();
            hasShadow = false;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// The face texture comes from the game's content manager and other signs share it, so it
        /// is only let go here, not disposed.
        /// </summary>
        public void Unload()
        {
            sign = null;
            base.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            // Scale is applied first, then orientation, then translation, so the sign turns about
            // its own origin before being moved into place.
            world = Matrix.CreateScale(scale) * Orientation * Matrix.CreateTranslation(Position);
            wvp = world * camera.View * camera.Projection;
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            try
            {
                if (alive)
                {
                    bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight3"];
                    bumpmapEffect.Parameters["cameraPos"].SetValue(camera.Position);
                    // The point light sits 25 units from the sign, opposite to sunDirection.
                    bumpmapEffect.Parameters["vecLightPos"].SetValue(Position - sunDirection * 25);
                    // The shade is read at the truncated X and Z of the sign, so Position (12.7,
                    // 0, 40.2) reads shade[12, 40]. A position outside the array throws, and the
                    // catch below handles it.
                    bumpmapEffect.Parameters["theShade"].SetValue(heightMapInfo.shade[(int)Position.X, (int)Position.Z] + 0.1f);

                    foreach (ModelMesh mesh in carModel.Meshes)
                    {
                        foreach (ModelMeshPart meshPart in mesh.MeshParts)
                        {
                            // The part's vertex offset is applied here, which is why the draw call
                            // passes 0 as its base vertex.
                            game.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
                            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

                            bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world);
                            bumpmapEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);

                            foreach (EffectPass pass in bumpmapEffect.CurrentTechnique.Passes)
                            {
                                pass.Apply();
                                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                                    meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure while drawing sets alive to false; both Draw and the physics setup
                // in Update elsewhere check alive before acting.
                alive = false;
            }
        }
    }
}
