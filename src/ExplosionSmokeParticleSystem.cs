/*
 * Sets up explosion smoke by filling in the base ParticleSystem's settings: a smoke texture, up to
 * 10000 particles with a four-second duration, slow sideways and upward launch speeds, upward
 * gravity, a white-to-grey colour range and additive blending. The settings also grow each
 * particle from a start size of 1 to 2 up to an end size of 10 to 20.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Innovation;

namespace Xbox360Game1
{
    class ExplosionSmokeParticleSystem : ParticleSystem
    {
        public ExplosionSmokeParticleSystem(Game game , ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\Smoke01";

            settings.MaxParticles = 10000;

            settings.Duration = TimeSpan.FromSeconds(4);

            settings.DurationRandomness = 3;

            settings.MinHorizontalVelocity = -2f;
            settings.MaxHorizontalVelocity = 2f;

            settings.MinVerticalVelocity = 0;
            settings.MaxVerticalVelocity = 2f;

            // Set gravity upside down, so the smoke will 'fall' upward.
            settings.Gravity = new Vector3(0, 0.25f, 0);

            settings.EndVelocity = 1f;

            // MinColor is pure white, and MaxColor blends white and black equally into mid-grey.
            settings.MinColor = new Color(Color.White.ToVector3() * 1 + Color.Black.ToVector3() * 0);
            settings.MaxColor = new Color(Color.White.ToVector3() * 0.5f + Color.Black.ToVector3() * 0.5f);

            settings.MinRotateSpeed = 0;
            settings.MaxRotateSpeed = 0;


            settings.MinStartSize = 1f;
            settings.MaxStartSize = 2f;

            settings.MinEndSize = 10;
            settings.MaxEndSize = 20;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }

    }
}
