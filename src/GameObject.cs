/*
 * Base game component for physics-driven models that cast a flat projected shadow onto a
 * heightmap. Position, velocity, orientation and the alive flag are not stored here; they are read
 * and written through the JigLibX body and collision skin of theBullet, so that actor must be
 * assigned before any of them, Update or DrawShadows is used. Update rebuilds the shadow
 * projection, turns the object back when its position one second ahead would leave the heightmap,
 * and samples terrain height and normal. DrawShadows then renders the model flattened onto that
 * plane, while the virtual Unload disposes both sound cues and drops references.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Storage;
using Innovation;
using Cue = Microsoft.Xna.Framework.Audio.Cue;
using SoundBank = Microsoft.Xna.Framework.Audio.SoundBank;
using AudioEngine = Microsoft.Xna.Framework.Audio.AudioEngine;
using WaveBank = Microsoft.Xna.Framework.Audio.WaveBank;
using AudioCategory = Microsoft.Xna.Framework.Audio.AudioCategory;
using JigLibX.Geometry;
using JigLibX.Physics;
using JigLibX.Collision;

namespace Xbox360Game1
{
    public class GameObject : Microsoft.Xna.Framework.DrawableGameComponent
    {
        public Microsoft.Xna.Framework.Vector3 scale;
        public Cue blowSound = null;
        public Cue terrainSound = null;
        public PhysicsActor theBullet = null;
        public AudioListener listener = new AudioListener();
        public AudioEmitter emitter = new AudioEmitter();
        
        public int animal = 0;
        public List<GameObject> ourGameObjects = null;
        public float factor = 1.0f;

        public Effect bumpmapEffect = null;
        public ContentManager content = null;
        public Model carModel = null;
        public Vector3 sunDirection = new Vector3();
        public Vector3 sunColor = new Vector3();
        public Matrix shadowMatrix = new Matrix();
        public Game game = null;
        public HeightMapInfo heightMapInfo = null;
        public Innovation.Camera camera = null;

        /// <summary>
        /// Wraps the collision skin's flag and throws if theBullet is null, as the three properties
        /// below also do.
        /// </summary>
        public bool alive
        {
            get { return theBullet.PhysicsObject.CollisionSkin.alive; }
            set { theBullet.PhysicsObject.CollisionSkin.alive = value; }
        }

        /// <summary>
        /// Reads come from the physics body, but writes go through the actor's own Position setter
        /// rather than the body.
        /// </summary>
        public Vector3 Position
        {
            get { return theBullet.PhysicsObject.Body.Position; }
            set { theBullet.Position = value; }
        }
        public Vector3 Velocity
        {
            get { return theBullet.PhysicsObject.Body.Velocity; }
            set { theBullet.PhysicsObject.Body.Velocity = value; }
        }
        public Matrix Orientation
        {
            get { return theBullet.PhysicsObject.Body.Orientation; }
            set { theBullet.PhysicsObject.Body.Orientation = value; }
        }

        /// <summary>
        /// Position2 and Orientation2 are plain fields, independent of the physics body behind the
        /// properties above.
        /// </summary>
        public Vector3 Position2 = Vector3.Zero;
        public float damage = 0;
        public Vector4 LightColor = Color.White.ToVector4();
        public bool isMoving = false;
        public Matrix Orientation2 = Matrix.Identity;
        public Matrix[] boneTransforms = null;
        public Matrix wvp = Matrix.Identity;
        public Matrix world = Matrix.Identity;
        public bool hasShadow = true;
        public int ourIndex;
        /// <summary>
        /// hh and nn hold the terrain height and normal under Position, refreshed in Update. hh
        /// also sets the height of the shadow plane.
        /// </summary>
        public float hh = 0;
        public Vector3 nn = Vector3.Up;
        public Random random = new Random();

        public GameObject(Game game)
            : base(game)
        {
            this.game = game;
            // The camera is fetched from the engine's service registry at construction, so it must
            // be registered before any GameObject is created.
            camera = Engine.Services.GetService<Camera>();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public virtual void Unload()
        {
            content = null;//Unused contents
            ourGameObjects = null;

            bumpmapEffect = null;
            // Cues are disposed before their references are cleared, so their audio resources are
            // released rather than just dropped.
            if(blowSound !=null)
                blowSound.Dispose();
            blowSound = null;

            if (terrainSound != null)
                terrainSound.Dispose();
            terrainSound = null;

            terrainSound = null;
            game = null;
            theBullet = null;
            listener = null;
            emitter = null;
            heightMapInfo = null;
            camera = null;
            carModel = null;
            random = null;
            boneTransforms = null;

            if (heightMapInfo != null)
                heightMapInfo.Unload();
            heightMapInfo = null;
        }

        public override void Update(GameTime gameTime)
        {

            // Builds a matrix that flattens geometry onto the horizontal plane y = hh along the
            // sun direction. Because hh is updated further down, the plane uses the height from
            // the previous Update, and on the first call it is 0.
            shadowMatrix = Matrix.CreateShadow(-sunDirection, new Microsoft.Xna.Framework.Plane(Vector3.Up, -hh));

            if (heightMapInfo != null)
            {
                // Looks one second ahead. If that point leaves the heightmap, velocity becomes a
                // unit vector pointing back, e.g. (20,0,0) → (-1,0,0). A resting object has no
                // direction to turn back, so it keeps its zero velocity.
                if (!heightMapInfo.IsOnHeightmap(Position + 1f * Velocity) && Velocity != Vector3.Zero)
                {
                    Velocity = -Vector3.Normalize(Velocity);

                }

                // Samples the terrain at the current position after any velocity change; the
                // results feed the next frame's shadow plane.
                heightMapInfo.GetHeightAndNormal(Position, out hh, out nn);
            }

            base.Update(gameTime);
        }

        public void DrawShadows()
        {
            // Skips dead or shadowless objects. Otherwise bumpmapEffect, carModel, boneTransforms
            // and world must already be set.
            if(alive && hasShadow)
            {
                bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["ShadowMap"];
                // The camera's view and projection are passed as the light's view-projection, so
                // the shadow is drawn from the camera's viewpoint.
                bumpmapEffect.Parameters["xLightsViewProjection"].SetValue(camera.View * camera.Projection);

                foreach (ModelMesh mesh in carModel.Meshes)
                {
                    foreach (ModelMeshPart part in mesh.MeshParts)
                    {
                        // Each mesh part binds its own vertex and index buffers before drawing.
                        game.GraphicsDevice.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
                        game.GraphicsDevice.Indices = part.IndexBuffer;

                        // Order matters: the bone transform places the part within the model,
                        // world places the model, and shadowMatrix flattens the result onto the
                        // ground plane.
                        bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world * shadowMatrix);

                        // Every pass of the ShadowMap technique is applied and draws the same
                        // part.
                        foreach (EffectPass pass in bumpmapEffect.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                                                          0, 0, part.NumVertices,
                                                                          part.StartIndex, part.PrimitiveCount);
                        }
                    }
                }
            }
        }
        
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }

        /// <summary>
        /// Default collision callback that returns true for every pair; subclasses can override it
        /// to react to specific collisions.
        /// </summary>
        public virtual bool handleCollisionDetection(CollisionSkin owner, CollisionSkin collidee)
        {
            return true;
        }
    }
}
