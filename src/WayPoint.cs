/*
 * Builds a flattened glowing box waypoint that takes part in a chasing-light pattern. The
 * constructor gives each mesh part its own point-light shader clone, adds an inactive physics
 * sphere with a collision callback, and gives each waypoint a random starting xIndex value. Update
 * picks the lit slot from game time in 100 ms steps across eight slots, eases this waypoint's size
 * and spin toward its lit or unlit state, and bounces olTime between 0 and 1. Draw then passes
 * olTime and the matrices to each mesh's effects.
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
    public class WayPoint : GameObject
    {
        public Vector4 xColor;
        Texture2D m1Texture;

        float olTime = 0.0f;
        float olTime2 = 1.0f;
        float floorLength = 0.0f;
        int theTime = 0;
        int theIndex = 1;
        float sc = 0.0f;

        public WayPoint(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Microsoft.Xna.Framework.Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor) : base(game )
        {
            // floorLength is OurContent.choice modulo the length of the floor array of the level
            // selected in the menu, so choice 7 with 3 floors gives 1.
            floorLength = OurContent.choice % OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].floor.Length;
 
          
                ourGameObjects = ogo;
                animal = id;
                ourIndex = ourGameObjects.Count;
                this.scale = scale;
                this.scale.Y *= 0.25f;
                content = cont;
                carModel = game.Content.Load<Model>("Models\\ig_box");

                bumpmapEffect = content.Load<Effect>("Effects\\Shader").Clone();
                m1Texture = content.Load<Texture2D>("ParticleSystemsTextures\\glow");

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
                        part.Effect = bumpmapEffect.Clone();

                        part.Effect.CurrentTechnique = part.Effect.Techniques["PointLight3"];
                        part.Effect.Parameters["xTexture"].SetValue(m1Texture);
                    }

                // The sphere gets scale.X, which the Y quartering leaves untouched, and its
                // collision ID is 200 + ourIndex.
                theBullet = new PhysicsActor(null, new SphereObject(scale.X, translation, Vector3.Zero));
                theBullet.PhysicsObject.CollisionSkin.callbackFn += new CollisionCallbackFn(handleCollisionDetection2);
                theBullet.PhysicsObject.CollisionSkin.ID = 200 + ourIndex;
                theBullet.PhysicsObject.Body.SetInactive();

                // Random start in [0, 1), so the waypoints' xIndex values begin out of step.
                olTime = (float)random.NextDouble();

               
                alive = true;
                hasShadow = false;
           

        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// The glow texture is shared through the content manager, so it is only let go here.
        /// </summary>
        public void Unload()
        {
            m1Texture = null;
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                if (alive)
                {
                    // Game time in tenths of a second, wrapped to 0–7. At 1234 ms, 12.34 % 8 =
                    // 4.34, which truncates to 4. A full cycle takes 800 ms.
                    theTime = (int)(((float)gameTime.TotalGameTime.TotalMilliseconds / 100.0f) % 8);
                    // This waypoint's slot is counted from OurContent.numBuggy, so consecutive
                    // objects light up one after another.
                    theIndex = (ourIndex - OurContent.numBuggy) % 8;

                    // Lerp closes 10% of the remaining gap per update, so sc moving from 0.25
                    // toward 1 becomes 0.325, then about 0.39.
                    if (theTime == theIndex)
                        sc = MathHelper.Lerp(sc, 1.0f, 0.1f);
                    else
                        sc = MathHelper.Lerp(sc, 0.25f, 0.1f); 
                    // Reverses direction if the next step would leave [0, 1). At 0.98 moving up,
                    // the next value would be 1.005, so the direction flips and olTime becomes
                    // 0.955.
                    if (olTime + (0.025f * olTime2) < 0.0f || olTime + (0.025f * olTime2) >= 1.0f)
                        olTime2 *= -1;

                    olTime += (0.025f * olTime2);

                    // The size factor is (sc + 0.05) × 4.5, giving 4.725 fully lit and 1.35 at
                    // rest. The spin about Orientation.Up is sc × 2π, so a full turn at sc 1 looks
                    // the same as no turn, and the spin shows while sc is changing.
                    world = Matrix.CreateScale((sc+0.05f)*4.5f * scale) * Orientation * Matrix.CreateFromAxisAngle(Orientation.Up, sc*2.0f*(float)Math.PI) * Matrix.CreateTranslation(Position);

                    base.Update(gameTime);
                }
            }
            catch { alive = false; }
        }
        public override void Draw(GameTime gameTime)
        {
            try
            {
                if (alive)
                {
                    wvp = world * camera.View * camera.Projection;

                   
                        foreach (ModelMesh mesh in carModel.Meshes)
                            foreach (Effect currentEffect in mesh.Effects)
                            {
                                currentEffect.Parameters["xIndex"].SetValue(new Vector2(olTime, olTime));
                                currentEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);
                                // Four times Gold is about (4, 3.37, 0, 4), an overbright gold.
                                currentEffect.Parameters["LightColor"].SetValue(4.0f * Color.Gold.ToVector4());
                            }
                        
                        foreach (ModelMesh mesh in carModel.Meshes)
                        {
                            mesh.Draw();
                        }
                    



                    base.Draw(gameTime);
                }
            }
            catch { alive = false; }
        }

        public bool handleCollisionDetection2(CollisionSkin owner, CollisionSkin collidee)
        {
            // Returns false for every contact, whatever collidee's ID or the value of alive.
            if (collidee.ID >= 100)
            {
                if (alive)
                {
                 
                }
            }
            return false;
        }
    }
}
