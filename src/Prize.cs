/*
 * Drives a rocking sphere that hides for a while after any collision. The constructor clones the
 * bump-map shader, choosing the texture by whether id is 22, and builds an immovable, inactive
 * physics sphere whose collision callback resets count. Update keeps the sphere hidden while count
 * is below 300 and otherwise rocks the physics body with a spring-like oscillator. Draw renders
 * part by part using the world and wvp matrices that Update computed.
 */
using System;
using System.Collections.Generic;

using Nuclex.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using JigLibX.Collision;
using JigLibX.Physics;
using JigLibX.Geometry;
using Innovation;           


namespace Xbox360Game1
{
    public class Prize : GameObject
    {
        public Vector4 sun2;
        float nod = 0.0f;
        float acc = 0.025f;

        Matrix oldOrientation = Matrix.Identity;
        Vector3 oldAngle = Vector3.Zero;

        /// <summary>
        /// Starts at 300 so the prize is visible from the first update.
        /// </summary>
        int count = 300;

        public Prize(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Microsoft.Xna.Framework.Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor) : base(game )
        {


            heightMapInfo = heightMap;

                ourGameObjects = ogo;
                ourIndex = ourGameObjects.Count;
                animal = id;
                // Scale is fixed at 3 on every axis regardless of the scale argument. Drawing
                // multiplies it by factor 0.09, giving a uniform 0.27.
                this.scale = 3.0f*Vector3.One;
                factor = 0.09f;
                content = cont;
                bumpmapEffect = OurContent.bumpmapEffect.Clone();
                this.game = game;
                this.sunDirection = sunDirection;
                sun2 = new Vector4(sunColor, 1.0f);
                this.sunColor = sunColor;
                carModel = game.Content.Load<Model>("Models\\sphere");

                camera = Engine.Services.GetService<Camera>();

                boneTransforms = new Matrix[carModel.Bones.Count];
                carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

                bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight2"];
                if (animal == 22)
                    bumpmapEffect.Parameters["xTexture"].SetValue(game.Content.Load<Texture2D>("Textures\\sadface"));
                else
                    bumpmapEffect.Parameters["xTexture"].SetValue(game.Content.Load<Texture2D>("Textures\\happy"));
                bumpmapEffect.Parameters["xBumpMap"].SetValue(game.Content.Load<Texture2D>("Bumpmaps\\rockNormal"));
                bumpmapEffect.Parameters["xLightDirection"].SetValue(sunDirection);
                bumpmapEffect.Parameters["xTex"].SetValue(1.0f);
                bumpmapEffect.Parameters["LightColor"].SetValue(sun2 * 1.25f);

                // The sphere is given scale.X (3) and no rotation; the body is then turned 90°
                // about X and by rotation.Y about Y.
                theBullet = new PhysicsActor(null, new SphereObject(this.scale.X,translation, Vector3.Zero));
                theBullet.PhysicsObject.Body.Orientation *= Matrix.CreateRotationX((float)Math.PI / 2) * Matrix.CreateRotationY(rotation.Y);
                theBullet.PhysicsObject.CollisionSkin.callbackFn += new CollisionCallbackFn(handleCollisionDetection);
                // The collision ID is 500 + ourIndex when id is 22 and 600 + ourIndex otherwise,
                // for example 512 or 612 for index 12.
                if (animal == 22)
                    theBullet.PhysicsObject.CollisionSkin.ID = 500 + ourIndex;
                else
                    theBullet.PhysicsObject.CollisionSkin.ID = 600 + ourIndex;
                theBullet.PhysicsObject.Mass = 1.0f;
                theBullet.PhysicsObject.Body.SetInactive();
                theBullet.PhysicsObject.Body.Immovable = true;

             
                hasShadow = false;



                // Each Update multiplies a rotation onto this saved orientation rather than onto
                // the previous frame's, so rotations do not accumulate. oldAngle equals
                // Orientation.Left and serves as the rocking axis.
                oldOrientation = theBullet.PhysicsObject.Body.Orientation;
                oldAngle = Orientation.Left + 0.0f*Orientation.Forward;                   
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                // alive is recomputed on every call, so an exception that set it false lasts only
                // until the next Update once count is 300. After a collision, count climbs from 0
                // to 300 over 300 hidden updates, and then the prize shows again.
                if (count < 300)
                    alive = false;
                else
                    alive = true;

                if (alive)
                {
                    world = Matrix.CreateScale(factor * scale.X) * Orientation * Matrix.CreateTranslation(Position);
                    wvp = world * camera.View * camera.Projection;

                    // The acceleration always pulls nod back toward zero. Starting from nod 0 and
                    // acc 0.025, acc drops by 0.0025 per update and reaches 0 after 10 updates,
                    // where nod peaks at 0.1125, then swings back past zero.
                    if (nod >= 0)
                      
                        acc -= 0.0025f;
                    else
                       
                        acc += 0.0025f;

                    nod += acc;
                    
                    // For id 22 the body spins about Y by twice nod; for other ids it rocks about
                    // oldAngle by nod.
                    if (animal == 22)
                        theBullet.PhysicsObject.Body.Orientation = oldOrientation * Matrix.CreateRotationY(2.0f * nod);
                    else
                        theBullet.PhysicsObject.Body.Orientation = oldOrientation * Matrix.CreateFromAxisAngle(oldAngle, nod);
                }
                else
                    count++;

                
                base.Update(gameTime);
            }
            catch { alive = false; }
        }

        public override void Draw(GameTime gameTime)
        {
            try
            {
                if (alive)
                {
                    bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight2"];
                    bumpmapEffect.Parameters["cameraPos"].SetValue(camera.Position);
                    // The light sits 25 units against sunDirection from the prize, so sunDirection
                    // (0, -1, 0) at (10, 5, 0) gives (10, 30, 0).
                    bumpmapEffect.Parameters["vecLightPos"].SetValue(Position - (sunDirection * 25));
                    bumpmapEffect.Parameters["theShade"].SetValue(1.0f);

                    foreach (ModelMesh mesh in carModel.Meshes)
                        foreach (ModelMeshPart part in mesh.MeshParts)
                        {
                            // The clone is not assigned to the mesh parts, so each part's buffers
                            // are bound by hand and every pass is applied before drawing.
                            game.GraphicsDevice.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
                            game.GraphicsDevice.Indices = part.IndexBuffer;
                            bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world);
                            bumpmapEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);

                            foreach (EffectPass pass in bumpmapEffect.CurrentTechnique.Passes)
                            {
                                pass.Apply();
                                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
                            }
                        }
                }
            }
            catch { alive = false; }

        }

        public override bool handleCollisionDetection(CollisionSkin owner, CollisionSkin collidee)
        {
            // Any contact, whatever collidee is, restarts the 300-update hidden period; both
            // branches return true.
            count = 0;

            if (animal == 22)
                return true;
            else
                return true;


        }
    }
}
