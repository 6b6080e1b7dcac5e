/*
 * Camera-facing particle effects and a projectile that drives them. ParticleVertex is the
 * per-corner GPU record. ParticleSystem keeps these records in a ring of MaxParticles slots:
 * Initialize fixes each slot's four corners, LoadContent builds the quad indices, AddParticle
 * writes start values at the tail, Update retires expired slots at the head, and Draw uploads and
 * draws the live range in at most two runs. Bullet holds ten particle systems handed over by
 * Projectile and spawns bursts into them when fired, on terrain hits, on leaving the heightmap,
 * and as a trail. Subclasses fill settings in InitializeSettings, and Projectile must precede any
 * emitting Bullet call.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Innovation;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;

namespace Xbox360Game1
{
    /// <summary>
    /// The field order and the VertexDeclaration offsets must match. 4 (Short2) + 12 + 12 + 4
    /// (Color) + 4 (float) = 36, which is SizeInBytes, and Draw uses that value as the vertex
    /// stride and to compute byte offsets.
    /// </summary>
    internal struct ParticleVertex
    {
        // Stores where the corner of the particle sprite should be
        // positioned: (-1,-1), (1,-1), (1,1), or (-1,1).
        public Short2 Corner;

        // Stores the starting position of the particle.
        public Vector3 Position;

        // Stores the starting velocity of the particle.
        public Vector3 Velocity;

        // Four random values, used to make each particle look slightly different.
        public Color Random;

        // The time (in seconds) at which this particle was created.
        public float Time;

        // Describe the layout of this vertex structure.
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
            new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
            new VertexElement(4 + 12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(4 + 12 + 12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(4 + 12 + 12 + 4, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
        );

        // Describe the size of this vertex structure.
        public const int SizeInBytes = 36 ;
    }

    /// <summary>
    /// A particle effect drawn as camera-facing quads. Particles live in a fixed-size circular
    /// queue: a new one is dropped while the queue is full, and the oldest retire after their
    /// Duration. The GPU moves, grows, turns and fades each particle from its start values, so
    /// AddParticle only writes them, and may be called from any thread.
    /// </summary>
    public abstract class ParticleSystem : DrawableGameComponent
    {
        /// <summary>
        /// Starts with default values and is filled by the subclass's InitializeSettings during
        /// Initialize. The fields read later (MaxParticles, texture, ranges) are fixed from then
        /// on.
        /// </summary>
        private ParticleSettings settings = new ParticleSettings();
        private ContentManager content;
        private Effect particleEffect;
        private Texture2D texture;
        /// <summary>
        /// Holds four vertices per particle slot; slot s uses entries s * 4 to s * 4 + 3.
        /// </summary>
        private ParticleVertex[] particles;
        private DynamicVertexBuffer vertexBuffer;
        private IndexBuffer indexBuffer;
        private static Random random = new Random();

        /// <summary>
        /// The live particles are the count entries from firstActive on, wrapping.
        /// </summary>
        private int firstActive = 0;
        private int count = 0;
        /// <summary>
        /// Seconds accumulated by Update; each new particle is stamped with it, and its age is
        /// measured against it.
        /// </summary>
        private float currentTime = 0;
        /// <summary>
        /// Guards the ring indices and the particle array, because AddParticle may run on another
        /// thread than Update and Draw.
        /// </summary>
        private readonly object locker = new object();

        protected ParticleSystem(Game game, ContentManager content)
            : base(game)
        {
            this.content = content;
        }

        protected abstract void InitializeSettings(ParticleSettings settings);

        internal int ParticleCount
        {
            get { return count; }
        }

        public override void Initialize()
        {
            InitializeSettings(settings);
            // base.Initialize on a DrawableGameComponent calls LoadContent, which sizes the vertex
            // buffer from particles.Length. The array therefore has to exist first.
            particles = new ParticleVertex[settings.MaxParticles * 4];
            for (int i = 0; i < settings.MaxParticles; i++)
            {
                // Corners are written once here; AddParticle never touches them, and the effect
                // uses them to expand each point into a quad.
                particles[i * 4 + 0].Corner = new Short2(-1, -1);
                particles[i * 4 + 1].Corner = new Short2(1, -1);
                particles[i * 4 + 2].Corner = new Short2(1, 1);
                particles[i * 4 + 3].Corner = new Short2(-1, 1);
            }
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // ContentManager returns one cached Effect per asset name, so the clone gives this
            // system its own parameter values.
            particleEffect = content.Load<Effect>("Effects\\ParticleEffect").Clone();
            texture = content.Load<Texture2D>(settings.TextureName);
            vertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleVertex.VertexDeclaration, particles.Length, BufferUsage.WriteOnly);
            // Two triangles per quad, (0,1,2) and (0,2,3) within the slot. Slot 1 gives
            // 4,5,6,4,6,7. The indices are 32-bit because MaxParticles * 4 vertices can exceed the
            // 16-bit range.
            int[] indices = new int[settings.MaxParticles * 6];
            for (int i = 0; i < settings.MaxParticles; i++)
            {
                indices[i * 6 + 0] = i * 4 + 0;
                indices[i * 6 + 1] = i * 4 + 1;
                indices[i * 6 + 2] = i * 4 + 2;
                indices[i * 6 + 3] = i * 4 + 0;
                indices[i * 6 + 4] = i * 4 + 2;
                indices[i * 6 + 5] = i * 4 + 3;
            }
            indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices);
        }

        /// <summary>
        /// Starts a particle at position, moving with the emitter's velocity scaled by the
        /// settings' sensitivity plus a random spread.
        /// </summary>
        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            lock (locker)
            {
                // A particle is dropped, not queued, when the ring is full or when Initialize has
                // not yet allocated the array.
                if (particles == null || count >= settings.MaxParticles)
                    return;
                // The final velocity is the scaled emitter velocity plus a random push in a random
                // XZ direction plus a random vertical amount. For example, horizontal 2 at angle
                // π/2 adds about 0 to X and 2 to Z.
                velocity *= settings.EmitterVelocitySensitivity;
                float horizontal = MathHelper.Lerp(settings.MinHorizontalVelocity, settings.MaxHorizontalVelocity, (float)random.NextDouble());
                double angle = random.NextDouble() * MathHelper.TwoPi;
                velocity.X += horizontal * (float)Math.Cos(angle);
                velocity.Z += horizontal * (float)Math.Sin(angle);
                velocity.Y += MathHelper.Lerp(settings.MinVerticalVelocity, settings.MaxVerticalVelocity, (float)random.NextDouble());
                // random.Next(255) returns 0 to 254, so each channel stays below 255.
                Color randomValues = new Color((byte)random.Next(255), (byte)random.Next(255), (byte)random.Next(255), (byte)random.Next(255));

                // The tail slot wraps around the ring. With MaxParticles 100, firstActive 98 and
                // count 5, the new particle goes to slot 3.
                int slot = (firstActive + count) % settings.MaxParticles;
                // All four corners get the same start values; only their fixed Corner differs.
                for (int i = 0; i < 4; i++)
                {
                    particles[slot * 4 + i].Position = position;
                    particles[slot * 4 + i].Velocity = velocity;
                    particles[slot * 4 + i].Random = randomValues;
                    particles[slot * 4 + i].Time = currentTime;
                }
                count++;
            }
        }

        /// <summary>
        /// Advances the clock and retires the particles older than Duration.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            lock (locker)
            {
                currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                // Particles are added in time order, so the oldest is at firstActive. Retiring
                // stops at the first one still younger than Duration, and corner 0 stands for the
                // whole slot.
                while (count > 0 && currentTime - particles[firstActive * 4].Time > settings.Duration.TotalSeconds)
                {
                    firstActive = (firstActive + 1) % settings.MaxParticles;
                    count--;
                }
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the live particles with the camera the engine holds at this moment.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // The camera is looked up on every draw; with no camera, or with no live particles,
            // nothing is uploaded or drawn.
            Camera camera = Engine.Services.GetService<Camera>();
            int first, live;
            lock (locker)
            {
                // first and live are copied under the lock, so the upload and both draw calls
                // describe the same range even if AddParticle runs afterwards.
                first = firstActive;
                live = count;
                if (live == 0 || camera == null)
                    return;
                // A wrapped range is uploaded in two pieces. With MaxParticles 100, first 98 and
                // live 5, slots 98-99 go to byte offset 98 * 4 * 36 and slots 0-2 go to offset 0.
                int end = Math.Min(first + live, settings.MaxParticles);
                vertexBuffer.SetData(first * 4 * ParticleVertex.SizeInBytes, particles, first * 4, (end - first) * 4, ParticleVertex.SizeInBytes, SetDataOptions.NoOverwrite);
                if (first + live > settings.MaxParticles)
                    vertexBuffer.SetData(0, particles, 0, (first + live - settings.MaxParticles) * 4, ParticleVertex.SizeInBytes, SetDataOptions.NoOverwrite);
            }

            particleEffect.Parameters["View"].SetValue(camera.View);
            particleEffect.Parameters["Projection"].SetValue(camera.Projection);
            particleEffect.Parameters["CurrentTime"].SetValue(currentTime);
            particleEffect.Parameters["Duration"].SetValue((float)settings.Duration.TotalSeconds);
            particleEffect.Parameters["DurationRandomness"].SetValue(settings.DurationRandomness);
            particleEffect.Parameters["Gravity"].SetValue(settings.Gravity);
            particleEffect.Parameters["EndVelocity"].SetValue(settings.EndVelocity);
            particleEffect.Parameters["MinColor"].SetValue(settings.MinColor.ToVector4());
            particleEffect.Parameters["MaxColor"].SetValue(settings.MaxColor.ToVector4());
            particleEffect.Parameters["RotateSpeed"].SetValue(new Vector2(settings.MinRotateSpeed, settings.MaxRotateSpeed));
            particleEffect.Parameters["StartSize"].SetValue(new Vector2(settings.MinStartSize, settings.MaxStartSize));
            particleEffect.Parameters["EndSize"].SetValue(new Vector2(settings.MinEndSize, settings.MaxEndSize));
            particleEffect.Parameters["Texture"].SetValue(texture);

            GraphicsDevice.BlendState = settings.BlendState;
            // DepthRead lets scene geometry hide particles while the particles themselves do not
            // write depth.
            GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            GraphicsDevice.SetVertexBuffer(vertexBuffer);
            GraphicsDevice.Indices = indexBuffer;
            particleEffect.CurrentTechnique.Passes[0].Apply();
            // The first run draws from the head to the end of the ring, two triangles per slot. In
            // the example above, 2 slots give 4 triangles starting at index 588, and the remaining
            // 3 slots give 6 triangles starting at index 0.
            int firstRun = Math.Min(live, settings.MaxParticles - first);
            GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, first * 6, firstRun * 2);
            if (live > firstRun)
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, (live - firstRun) * 2);
            // Restores opaque blending and default depth so later drawing is not affected by the
            // particle settings.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }
    }

    /// <summary>
    /// A projectile game object that emits muzzle, trail and impact effects into the particle
    /// systems supplied by Projectile. It also explodes itself once when its physics body leaves
    /// the heightmap.
    /// </summary>
    public class Bullet : GameObject
    {
        const float trailParticlesPerSecond = 500;
        const int numExplosionParticles = 30;
        const int numExplosionSmokeParticles = 20;
        const float projectileLifespan = 0.5f;     // How long the projectile lives
        const float sidewaysVelocityRange = 60;     // Range of x and z components of projectile velocity
        const float verticalVelocityRange = 40;     // Range of y component of projectile velocity
        const float gravity = 0.015f;               // Downward acceleration of gravity

        /// <summary>
        /// All ten references stay null until Projectile is called, so FireGun, FireGunHelo, the
        /// Kill methods and a trailing Update depend on it.
        /// </summary>
        ParticleSystem trailp;
        ParticleSystem explosionParticles;
        ParticleSystem smokePlumeParticles;
        ParticleSystem explosionSmokeParticles;
        ParticleSystem projectileTrailParticles;

        ParticleSystem powderG;
        ParticleSystem mudG;
        ParticleSystem Opensmoke;
        ParticleSystem Openfire;
        ParticleSystem explosion2;

        Vector3 position;
        public Vector3 velocity;
        Vector3 trajectory;

        public Cue fire = null;
        public Cue fire2 = null;

        ParticleEmitter trailEmitter = null;
        /// <summary>
        /// While set, each Update spawns 25 trail particles. FireGunHelo sets it, and firing,
        /// collision and every Kill method clear it.
        /// </summary>
        public bool trail = false;


        public Bullet(Game game, ref HeightMapInfo h) 
            : base(game)
        {
            heightMapInfo = h;
            camera = Innovation.Engine.Services.GetService<Camera>();
        }

        public override void Update(GameTime gameTime)
        {
            // The alive check makes this run once: it explodes at the current position with no
            // drift, switches off the collision skin, fixes the body in place and marks the bullet
            // dead.
            if (!heightMapInfo.IsOnHeightmap(theBullet.Position) && alive)
            {
                Kill(Vector3.Zero, Position);
                theBullet.PhysicsObject.CollisionSkin.alive = false;
                theBullet.PhysicsObject.Body.Immovable = true;
                alive = false;
            }

            if (trail)
            {
                // Scatters 25 particles between Position and half a body velocity ahead. A
                // velocity of (0, 0, 40) places them anywhere from Position to Position + (0, 0,
                // 20).
                for (int j = 0; j < 25; j++)
                    trailp.AddParticle(Position + theBullet.PhysicsObject.Body.Velocity * 0.5f * (float)random.NextDouble(), Vector3.Zero);
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// Always stops the trail. It returns true and marks the bullet dead only when the owner
        /// body is immovable and its skin is still alive; otherwise it returns false.
        /// </summary>
        public bool missileCollisionDetection(JigLibX.Collision.CollisionSkin owner, JigLibX.Collision.CollisionSkin collidee)
        {
            trail = false;
            trailEmitter = null;
            if (owner.Owner.Immovable && owner.alive)
            {
                alive = false;
                return true; // collision is permitted only if the owner WAS alive and there had to be a collision
            }
            else
                return false;
        }

        /// <summary>
        /// The trail parameter is the particle system stored in trailp; it is separate from the
        /// bool field named trail.
        /// </summary>
        public void Projectile(ParticleSystem explosionParticles, ParticleSystem trail, ParticleSystem explosionSmokeParticles,
            ParticleSystem smokePlumeParticles, ParticleSystem projectileTrailParticles, ParticleSystem powder, ParticleSystem openfire, ParticleSystem opensmoke,
            ParticleSystem muddy,
            ParticleSystem explosion)
        {
            this.trailp = trail;
            this.smokePlumeParticles = smokePlumeParticles;
            this.explosionParticles = explosionParticles;
            this.explosionSmokeParticles = explosionSmokeParticles;
            this.mudG = muddy;
            this.powderG = powder;
            this.Openfire = openfire;
            this.Opensmoke = opensmoke;
            this.explosion2 = explosion;
            this.projectileTrailParticles = projectileTrailParticles;
        }

        /// <summary>
        /// Muzzle effect with the trail off. The loop bound 7.5 gives 8 fire particles with speed
        /// multipliers in [1, 4). There are 5 smoke particles in [1, 3), and 4 smoke puffs at 0.05
        /// to 0.2 of the velocity along the barrel.
        /// </summary>
        public void FireGun(Vector3 pos, Vector3 vel, Vector3 offset)
        {
            trailEmitter = null;
            trail = false;
            position = pos;
            velocity = vel;

            for (int i = 0; i < 7.5f; i++)
                Openfire.AddParticle(position + velocity * 0.0f, ((float)random.NextDouble() * (3.0f) + 1.0f) * velocity + offset);

            for (int i = 0; i < 5; i++)
                Opensmoke.AddParticle(position + velocity * 0.0f, ((float)random.NextDouble() * (2.0f) + 1.0f) * velocity + offset);

            for (int i = 1; i < 5; i++)
                explosionSmokeParticles.AddParticle(position + velocity * i * 0.05f, (float)random.NextDouble() * velocity + offset);

        }

        public void FireGunHelo(Vector3 pos, Vector3 vel, Vector3 offset)
        {
            trailEmitter = null;
            position = pos;
            velocity = vel;
            // The emitter is created at the muzzle position, but the per-frame trail comes from
            // trail being set to true at the end of this method.
            trailEmitter = new ParticleEmitter(projectileTrailParticles, trailParticlesPerSecond, pos);

            for (int i = 0; i < 7.5f; i++)
                Openfire.AddParticle(position + velocity * 0.0f, ((float)random.NextDouble() * (3.0f) + 1.0f) * velocity + offset);

            for (int i = 0; i < 5; i++)
                Opensmoke.AddParticle(position + velocity * 0.0f, ((float)random.NextDouble() * (2.0f) + 1.0f) * velocity + offset);

            trail = true;

        }

        /// <summary>
        /// Explodes at the position stored by the last FireGun, FireGunHelo or two-argument Kill,
        /// using traj as the velocity of every particle. It emits 30 explosion particles and 40
        /// explosion smoke particles (two loops of 20).
        /// </summary>
        public void Kill(Vector3 traj)
        {
            trajectory = traj;
            velocity = Vector3.Zero;

            trailEmitter = null;
            trail = false;

            for (int i = 0; i < numExplosionParticles; i++)
                explosionParticles.AddParticle(position, trajectory);

            for (int i = 0; i < numExplosionSmokeParticles; i++)
                explosionSmokeParticles.AddParticle(position, trajectory);

            for (int i = 0; i < numExplosionSmokeParticles; i++)
                explosionSmokeParticles.AddParticle(position, trajectory);
        }

        public void Kill(Vector3 traj, Vector3 pos)
        {
            // Halves the trajectory for drift. It emits 23 explosion particles (the loop runs
            // while i < 22.5), 10 smoke plume particles and 15 particles into explosion2.
            trajectory = traj * .5f;
            position = pos;
            velocity = Vector3.Zero;

            trailEmitter = null;
            trail = false;

            for (int i = 0; i < 22.5f; i++)
                explosionParticles.AddParticle(position, trajectory);

            for (int i = 0; i < 10.0f; i++)
                smokePlumeParticles.AddParticle(position, trajectory);

            for (int i = 0; i < 15; i++)
                explosion2.AddParticle(position, trajectory);
        }

        public void KillTerrain(Vector3 traj, Vector3 pos)
        {
            trajectory = traj;
            position = pos;
            velocity = Vector3.Zero;

            trail = false;
            trailEmitter = null;

            // velocity is reused as scratch jitter and keeps the last random value after this
            // method returns. Fire and smoke get 8 particles each, jittered by [-0.5, 0.5) in X
            // and Z and [0, 0.25) in Y.
            for (int i = 0; i < 7.5f; i++)
            {
                velocity.X = 1.0f * ((float)random.NextDouble() - 0.5f);
                velocity.Y = ((float)random.NextDouble()) * 0.25f;
                velocity.Z = 1.0f * ((float)random.NextDouble() - 0.5f);

                Openfire.AddParticle(position, trajectory + velocity);
                Opensmoke.AddParticle(position, trajectory + velocity);
            }
            for (int i = 0; i < 10.0f; i++)
            {
                // The powder jitter is wider: [-1, 1) in X and Z and [0, 0.5) upward, added to
                // half the trajectory.
                velocity.X = 2.0f * (float)random.NextDouble() - 1.0f;
                velocity.Y = ((float)random.NextDouble()) * 0.5f;
                velocity.Z = 2.0f * (float)random.NextDouble() - 1.0f;

                powderG.AddParticle(position, trajectory * .5f + velocity);
            }

            // 480 mud particles share the same velocity, the trajectory plus 2 units upward. Any
            // beyond the mud system's free slots are dropped by AddParticle.
            for (int i = 0; i < 480; i++)
                mudG.AddParticle(position, trajectory * 1.0f + 2 * Vector3.Up);
        }
    }
}
