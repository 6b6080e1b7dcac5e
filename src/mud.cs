/*
 * Configures small, dark, heavy particles that spray out and drop quickly by overriding
 * InitializeSettings on ParticleSystem.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Xbox360Game1
{
    class mud : ParticleSystem
    {
        public mud(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\smoke02";
            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(3);

            settings.DurationRandomness = 0.5f;

            // Horizontal speeds of ±1 spread the particles sideways while upward speeds of 0.5–2
            // lift them briefly.
            settings.MinHorizontalVelocity = -1;
            settings.MaxHorizontalVelocity = 1;

            settings.MinVerticalVelocity = 0.5f;
            settings.MaxVerticalVelocity = 2;
            // Strong downward gravity of 12 pulls each particle back down well within its 3-second
            // life.
            settings.Gravity = new Vector3(0, -12, 0);
            settings.EndVelocity = 4;
            settings.MinColor = Color.DarkGray;
            settings.MaxColor = Color.Black;

            // Both rotate speeds are zero, so particles never spin.
            settings.MinRotateSpeed = 0;
            settings.MaxRotateSpeed = 0;

            // Particles stay tiny, growing from 0.02–0.05 to 0.15–0.25.
            settings.MinStartSize = 0.02f;
            settings.MaxStartSize = 0.05f;

            settings.MinEndSize = 0.15f;
            settings.MaxEndSize = 0.25f;

            settings.BlendState = BlendState.AlphaBlend;
        }
    }
}
