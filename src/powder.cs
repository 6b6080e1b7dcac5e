/*
 * Configures quick sparks: up to 1000 additively blended particles ranging from red to yellow,
 * each lasting about 0.35 seconds. They are thrown at speeds of up to 3 on both axes and pulled
 * downward by gravity.
 */
using System;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Innovation;


namespace Xbox360Game1
{
    class powder : ParticleSystem
    {
        public powder(Microsoft.Xna.Framework.Game game, ContentManager content) : base(game, content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\GlowSpark01";

            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(0.35);

            settings.DurationRandomness = 0.20f;

            settings.MinHorizontalVelocity = -3f;
            settings.MaxHorizontalVelocity = 3f;

            settings.MinVerticalVelocity = -3f;
            settings.MaxVerticalVelocity = 3f;

            // Gravity points down at 1.5, unlike the upward gravity in the explosion settings.
            settings.Gravity = new Vector3(0, -1.5f, 0);

            settings.EndVelocity = 4f;

            settings.MinColor = Color.Red;
            settings.MaxColor = Color.Yellow;

            settings.MinRotateSpeed = -2;
            settings.MaxRotateSpeed = 2;

            // Start and end sizes have no range, so every spark grows from 0.1 to 0.35, which is
            // 3.5 times.
            settings.MinStartSize = 0.1f;
            settings.MaxStartSize = 0.1f;

            settings.MinEndSize = 0.35f;
            settings.MaxEndSize = 0.35f;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
