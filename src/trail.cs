/*
 * Configures long, gray smoke trails by overriding InitializeSettings on ParticleSystem, with a
 * large particle budget so many trails can coexist.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Xbox360Game1
{
    class trail : ParticleSystem
    {
        public trail(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\smoke";
            // Up to 10000 particles, ten times the dust and mud systems.
            settings.MaxParticles = 10000;

            settings.Duration = TimeSpan.FromSeconds(2.5);

            settings.DurationRandomness = 2;

            // A factor of 0.15 ties part of each particle's starting velocity to the emitter's
            // velocity.
            settings.EmitterVelocitySensitivity = 0.15f;

            // Random velocities of only ±0.1 on both axes keep the trail close to where it was
            // emitted.
            settings.MinHorizontalVelocity = -0.1f;
            settings.MaxHorizontalVelocity = 0.1f;

            settings.MinVerticalVelocity = -0.1f;
            settings.MaxVerticalVelocity = 0.1f;

            settings.MinColor = new Color(Color.DarkGray.ToVector3());
            settings.MaxColor = new Color(Color.LightGray.ToVector3());

            settings.MinRotateSpeed = 0;
            settings.MaxRotateSpeed = 0;
            settings.MinStartSize = 2;
            settings.MaxStartSize = 3;

            // Each puff grows from 2–3 to 15–25, widening the trail as it ages.
            settings.MinEndSize = 15;
            settings.MaxEndSize = 25;

            settings.BlendState = BlendState.NonPremultiplied;
        }
    }

}
