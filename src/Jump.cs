/*
 * Builds a flattened box marker. The constructor loads a box model, gives every mesh part its own
 * point-light shader with a glow texture, and registers an inactive physics box whose collision ID
 * comes from the object's list position. It also builds an orientation facing along the rotation
 * vector. Update rebuilds the world matrix, and Draw combines it with the camera matrices, so
 * Update must run before Draw for the current pose to be used.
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
    public class Jump : GameObject
    {
        Vector4 xColor;

        public Jump(Microsoft.Xna.Framework.Game game)
            : base(game)
        {     }

        public Jump(ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Microsoft.Xna.Framework.Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor) : base(game )
        {
            
                ourGameObjects = ogo;
                animal = id;
                // ourIndex is the list's count at construction, so with 7 objects already present
                // it is 7.
                ourIndex = ourGameObjects.Count;
                this.scale = scale;
                // Only the drawn height is quartered, so (4, 4, 4) becomes (4, 1, 4).
                this.scale.Y *= 0.25f;
                content = game.Content;
                carModel = game.Content.Load<Model>("Models\\ig_box");

                bumpmapEffect = content.Load<Effect>("Effects\\Shader").Clone();
                Texture2D m1Texture = content.Load<Texture2D>("ParticleSystemsTextures\\glow");

                this.game = game;
                this.sunDirection = sunDirection;
                this.sunColor = sunColor;


                camera = Engine.Services.GetService<Camera>();
                boneTransforms = new Matrix[carModel.Bones.Count];
                carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

                xColor = Color.Yellow.ToVector4();

                foreach (ModelMesh mesh in carModel.Meshes)
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        // Each part gets its own clone, so setting a parameter on one part does
                        // not reach other parts or other instances.
                        part.Effect = bumpmapEffect.Clone();

                        part.Effect.CurrentTechnique = part.Effect.Techniques["PointLight3"];
                        part.Effect.Parameters["xTexture"].SetValue(m1Texture);
                    }

                // The collision box is built from the scale argument, so its Y extent is not
                // quartered like the drawn model.
                theBullet = new PhysicsActor(null, new BoxObject(scale, translation, rotation));
                // The collision ID is 1000 plus ourIndex, for example 1007 for index 7.
                theBullet.PhysicsObject.CollisionSkin.ID = 1000 + ourIndex;
                theBullet.PhysicsObject.Body.SetInactive();


                alive = true;
                hasShadow = false;

                Orientation2 = Orientation;
                Orientation2.Up = Vector3.Up;
                // Builds a basis around world up, with Right = rotation × Up and Forward = Up ×
                // Right. For rotation (0, 0, -1), Right is (1, 0, 0) and Forward is (0, 0, -1). A
                // zero or vertical rotation gives a zero cross product, which Normalize turns into
                // NaN.
                Orientation2.Right = Vector3.Cross(rotation, Orientation2.Up);
                Orientation2.Right=Vector3.Normalize(Orientation2.Right);
                Orientation2.Forward = Vector3.Cross(Orientation2.Up, Orientation2.Right);
                Orientation2.Forward = Vector3.Normalize(Orientation2.Forward);
                Orientation = Orientation2;

        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            // Rebuilt on every update whether or not the object is alive, applying scale first,
            // then orientation, then translation.
            world = Matrix.CreateScale(scale) * Orientation * Matrix.CreateTranslation(Position);

            base.Update(gameTime);
        }
        public override void Draw(GameTime gameTime)
        {
            if (alive)
            {
                wvp = world * camera.View * camera.Projection;

                foreach (ModelMesh mesh in carModel.Meshes)
                    foreach (Effect currentEffect in mesh.Effects)
                    {
                        currentEffect.Parameters["xIndex"].SetValue(new Vector2(0.5f, 0.5f));
                        // The mesh's absolute bone transform goes ahead of world-view-projection,
                        // so submeshes keep their place in the model.
                        currentEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);
                        // Twice Red as a Vector4 is (2, 0, 0, 2), an overbright red.
                        currentEffect.Parameters["LightColor"].SetValue(2.0f * Color.Red.ToVector4());
                    }

                foreach (ModelMesh mesh in carModel.Meshes)
                {
                    mesh.Draw();
                }



                
                      
                base.Draw(gameTime);
            }
        }
    }

  
}
