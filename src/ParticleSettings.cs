using System;


using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    /// <summary>
    /// Settings class describes all the tweakable parameters
    /// used to control the appearance of a particle system.
    /// </summary>
    public class ParticleSettings
    {
        // Name of the texture used to render particles.
        public string TextureName = null;

        // Maximum number of particles that can be displayed at one time.
        public int MaxParticles = 100;

        // How long these particles will last.
        public TimeSpan Duration = TimeSpan.FromSeconds(1);

        // If greater than zero, some particles will last a shorter time than others.
        public float DurationRandomness = 0;

        // Controls how much particles are influenced by the velocity of the object
        // that created them.
        public float EmitterVelocitySensitivity = 1;

        // Range of values controlling the particle horizontal velocity.
        public float MinHorizontalVelocity = 0;
        /// <summary>
        /// Each Min/Max pair is a range; a particle picks a value between them, so equal ends give
        /// a fixed value.
        /// </summary>
        public float MaxHorizontalVelocity = 0;

        // Range of values controlling the particle vertical velocity.
        public float MinVerticalVelocity = 0;
        public float MaxVerticalVelocity = 0;

        // Direction and strength of the gravity effect.
        public Vector3 Gravity = Vector3.Zero;

        // Controls how the particle velocity changes over its lifetime.
        public float EndVelocity = 1f;

        // Range of values controlling the particle color and alpha.
        public Color MinColor = Color.White;
        /// <summary>
        /// MinColor and MaxColor bound the tint and alpha, so a particle's colour falls between the
        /// two.
        /// </summary>
        public Color MaxColor = Color.White;

        // Range of values controlling how much particles rotate.
        public float MinRotateSpeed = 0;
        public float MaxRotateSpeed = 0;

        // Range of values controlling how big particles are when first created.
        public float MinStartSize = 100;
        /// <summary>
        /// The 100 defaults only suit very large scenes; the systems here override them with much
        /// smaller sizes.
        /// </summary>
        public float MaxStartSize = 100;

        // Range of values controlling how big particles are when they retire.
        public float MinEndSize = 100;
        /// <summary>
        /// End size is the size a particle reaches when it retires, so growth runs from the start
        /// range to this range.
        /// </summary>
        public float MaxEndSize = 100;

        // Alpha blending settings.
        public BlendState BlendState = BlendState.NonPremultiplied;
    }
}
