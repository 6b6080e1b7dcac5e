/*
 * Builds a bronze sphere that physics moves as a sphere of mass 1 and radius scale.X, and draws it
 * with its own copy of the bump-map effect. The constructor loads the model and sets the effect's
 * fixed textures and light. It also registers the physics body. Update turns Position and
 * Orientation into cached world and world-view-projection matrices, which Draw feeds to the effect
 * for each mesh part.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Innovation;
using JigLibX.Collision;

namespace Xbox360Game1
{
    /// <summary>
    /// A ball lying on the track. It rolls freely, so buggies push it around.
    /// </summary>
    public class Ball : GameObject
    {
        /// <summary>
        /// Sun colour with alpha 1; scaled by 1.25 for LightColor, a sunColor of (0.8, 0.8, 0.8)
        /// gives (1, 1, 1, 1.25).
        /// </summary>
        public Vector4 sun2;

        /// <summary>
        /// The sphere model has a radius of 10, so it is drawn at a tenth of the ball's radius.
        /// </summary>
        public Ball(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor)
            : base(game)
        {
            heightMapInfo = heightMap;
            ourGameObjects = ogo;
            // Count taken before this object is in the list, so it is the next free slot.
            ourIndex = ourGameObjects.Count;
            animal = id;
            this.scale = scale;
            factor = 0.1f;
            content = cont;
            this.game = game;
            this.sunDirection = sunDirection;
            this.sunColor = sunColor;
            sun2 = new Vector4(sunColor, 1.0f);
            camera = Engine.Services.GetService<Camera>();

            carModel = game.Content.Load<Model>("Models\\sphere");
            // Filled once here and reused by every Draw, where each mesh's entry goes before world
            // and wvp.
            boneTransforms = new Matrix[carModel.Bones.Count];
            carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);

            // Cloned so this ball's textures and light do not overwrite those of other objects
            // using OurContent.bumpmapEffect.
            bumpmapEffect = OurContent.bumpmapEffect.Clone();
            bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight2"];
            // Read through the virtual property, so a subclass's texture is chosen here, before
            // its own constructor body runs.
            bumpmapEffect.Parameters["xTexture"].SetValue(content.Load<Texture2D>(TextureName));
            bumpmapEffect.Parameters["xBumpMap"].SetValue(content.Load<Texture2D>("Bumpmaps\\rockNormal"));
            bumpmapEffect.Parameters["xLightDirection"].SetValue(sunDirection);
            bumpmapEffect.Parameters["xTex"].SetValue(1.0f);
            bumpmapEffect.Parameters["LightColor"].SetValue(sun2 * 1.25f);

            theBullet = new PhysicsActor(null, new SphereObject(scale.X, translation, rotation));
            theBullet.PhysicsObject.CollisionSkin.callbackFn += new CollisionCallbackFn(handleCollisionDetection);
            // IDs are 200 plus the list slot, so an object with ourIndex 3 gets 203.
            theBullet.PhysicsObject.CollisionSkin.ID = 200 + ourIndex;
            theBullet.PhysicsObject.Mass = 1.0f;
            alive = true;
        }

        protected virtual string TextureName
        {
            get { return "Textures\\bronze"; }
        }

        public override void Update(GameTime gameTime)
        {
            // Uniform scale from X only: a scale.X of 10 draws the model at 1.
            world = Matrix.CreateScale(factor * scale.X) * Orientation * Matrix.CreateTranslation(Position);
            // Cached for Draw, which uses the matrices from the latest Update.
            wvp = world * camera.View * camera.Projection;
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            if (!alive)
                return;
            bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight2"];
            bumpmapEffect.Parameters["cameraPos"].SetValue(camera.Position);
            // The point light sits 25 units from the ball, against sunDirection, and follows the
            // ball.
            bumpmapEffect.Parameters["vecLightPos"].SetValue(Position - sunDirection * 25);
            bumpmapEffect.Parameters["theShade"].SetValue(1.0f);
            foreach (ModelMesh mesh in carModel.Meshes)
                foreach (ModelMeshPart part in mesh.MeshParts)
                {
                    game.GraphicsDevice.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
                    game.GraphicsDevice.Indices = part.IndexBuffer;
                    // The bone transform comes first, placing the part within the model before the
                    // ball's world and camera transforms apply.
                    bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world);
                    bumpmapEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);
                    foreach (EffectPass pass in bumpmapEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, part.StartIndex, part.PrimitiveCount);
                    }
                }
        }
    }
}
