/*
 * Places a stationary fire on the terrain that is heard through a positioned 3D sound and seen
 * only through a separate particle emitter component. The constructor lifts the position to the
 * terrain height, builds an inactive, immovable box collider, and creates a FireEmitterBase seeded
 * with 25 scattered points. It then starts the crackle cue. Update re-aims the sound every frame
 * from the camera and the first entry of ourGameObjects. Unload stops the cue and tears down the
 * emitter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Innovation;
using Microsoft.Xna.Framework.Graphics;
using JigLibX.Collision;
using JigLibX.Geometry;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace Xbox360Game1
{
    public class Fire : GameObject
    {
        /// <summary>
        /// Scratch value written by RandomPointOnCircle before rotation; CreateFire reads it right
        /// after each call, so the stored points are unrotated.
        /// </summary>
        private Vector3 pointLocation;
        private FireEmitterBase fireEffect = null;
        /// <summary>
        /// Created and started in the constructor, re-spatialised in Update, stopped and released
        /// in Unload.
        /// </summary>
        private Cue crackle;

        public Fire(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor)
            : base(game)
        {
            heightMapInfo = heightMap;
            ourGameObjects = ogo;
            // The list's current count, which equals this object's slot if it is appended next.
            ourIndex = ourGameObjects.Count;

            animal = id;

            // Scale is divided by the inherited factor, e.g. scale (4,4,4) with factor 2 gives
            // (2,2,2).
            this.scale = scale / factor;
            
            factor = factor;

            content = cont;
            this.game = game;
            camera = Innovation.Engine.Services.GetService<Innovation.Camera>();

            // Height becomes terrain height plus 1, e.g. ground 12.3 gives 13.3. The 2-high box
            // below is centred half a unit lower, so it spans from 0.5 below the ground to 1.5
            // above it.
            translation.Y = heightMapInfo.GetHeight(translation) + 1.0f;

            theBullet = new Innovation.PhysicsActor(null, new Innovation.BoxObject(new Vector3(4, 2, 4), translation - Vector3.Up * 0.5f, rotation));

            theBullet.PhysicsObject.CollisionSkin.callbackFn += new CollisionCallbackFn(handleCollisionDetection);

            // 300 plus the list index, e.g. index 5 gives skin ID 305.
            theBullet.PhysicsObject.CollisionSkin.ID = 300 + ourIndex;
            theBullet.PhysicsObject.Mass = 1.0f;
            // The body is made inactive and immovable, so the simulation does not move the fire
            // even though it has a mass.
            theBullet.PhysicsObject.Body.SetInactive();
            theBullet.PhysicsObject.Body.Immovable = true;

            hasShadow = false;
            alive = true;

            // fireEffect is still null here, so the emitter is always created before its offset
            // and rotation are set below.
            CreateFire();

            if(fireEffect != null)
            {
                fireEffect.ourOffset = translation;
                fireEffect.myRotation = Orientation;
            }

            // The listener follows the camera's position, but takes velocity and facing (its Right
            // vector) from ourGameObjects[0], so that list must not be empty.
            listener.Position = camera.Position;
            listener.Velocity = ourGameObjects[0].Velocity;
            listener.Forward = ourGameObjects[0].Orientation.Right;
            listener.Up = Vector3.Up;

            emitter.Position = this.Position;
            emitter.Velocity = this.Velocity;
            // The emitter faces from the fire toward the camera.
            emitter.Forward = Vector3.Normalize(-Position + camera.Position);
            emitter.Up = Vector3.Up;

            crackle = OurContent.soundBank.GetCue("775");
            // 3D settings are applied before Play so the cue starts out already positioned.
            crackle.Apply3D(listener, emitter);
            crackle.Play();

        }
        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Unload()
        {
            crackle.Stop(AudioStopOptions.AsAuthored);
            crackle = null;

            // The emitter is removed from the game's components before it is unloaded and
            // disposed.
            game.Components.Remove(fireEffect);

            if (fireEffect != null)
            {
                fireEffect.Unload();
                fireEffect.Dispose();
            }

            fireEffect = null;
            base.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            // Repeats the constructor's listener and emitter setup each frame so the sound tracks
            // the moving camera and player.
            listener.Position = camera.Position;
            listener.Velocity = ourGameObjects[0].Velocity;
            listener.Forward = ourGameObjects[0].Orientation.Right;
            listener.Up = Vector3.Up;

            emitter.Position = Position;
            emitter.Velocity = Velocity;
            emitter.Forward = Vector3.Normalize(-Position + camera.Position);
            emitter.Up = Vector3.Up;
            // The audible effect of this value depends on how the cue's Pitch variable is authored
            // in the sound bank.
            crackle.SetVariable("Pitch", 1000);
            crackle.Apply3D(listener, emitter);
        }

        public override void Draw(GameTime gameTime)
        {
            // Nothing is drawn here; the flames come from the FireEmitterBase component added in
            // CreateFire.
            return;
        }

        /// <summary>
        /// x is uniform in [-2,2) and y in [-0.6,0.6). The height is 0.2·sqrt(1+x²+y²)−1, which
        /// ranges from −0.8 at the centre to about −0.54 at the corners, giving a shallow bowl; y
        /// is stored as the Z component. Example: x=1, y=0 gives about (1, −0.717, 0).
        /// </summary>
        private Vector3 RandomPointOnCircle()
        {
            float radius = 1.0f;
            double x = 2.0 * (random.NextDouble() * 2 * radius - radius) - 0.0f;
            double y = 0.6 * (random.NextDouble() * 2 * radius - radius);
            double z = 0.2 * Math.Sqrt(radius * radius + x * x + y * y) + -1.0;
            pointLocation = new Vector3((float)x, (float)z, (float)y);
            return Vector3.Transform(pointLocation, this.Orientation);
        }

        public void CreateFire()
        {
            if (fireEffect == null)
            {
                // 25 points, matching the particle count passed to FireEmitterBase.
                Vector3[] fire = new Vector3[25];
                for (int i = 0; i < 25; ++i)
                {
                    RandomPointOnCircle();
                    fire[i] = pointLocation;
                }


                fireEffect = new FireEmitterBase(game, 25, ref fire, Vector3.Zero, new Color(Color.Orange.ToVector4()));
                game.Components.Add(fireEffect);
            }
        }

        public override bool handleCollisionDetection(JigLibX.Collision.CollisionSkin owner, JigLibX.Collision.CollisionSkin collidee)
        {
            // Returns false for every pair of skins.
            return false;
        }
    }
}
