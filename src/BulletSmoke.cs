/*
 * Configures a smoke particle effect through ParticleSystem's settings override: one-second
 * particles that drift a little sideways and upward, do not spin, and swell from a fixed start
 * size. The constructor only passes game and content to the base class, so all the behaviour here
 * lives in InitializeSettings.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Xbox360Game1
{
    class BulletSmoke : ParticleSystem
    {
        public BulletSmoke(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\Smoke01";

            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(1);

            settings.MinHorizontalVelocity = -0.1f;
            settings.MaxHorizontalVelocity = 0.1f;

            // The vertical range is 0 to 0.2, so no particle starts moving downward (-0.0 equals
            // 0).
            settings.MinVerticalVelocity = -0.0f;
            settings.MaxVerticalVelocity = 0.2f;

            settings.EndVelocity = 1f;

            // Both colour bounds lean toward beige: the minimum is 10% orange and 90% beige, the
            // maximum 30% orange and 70% beige, so the tint changes only slightly.
            settings.MinColor = new Color(Color.Orange.ToVector3() * 0.1f + Color.Beige.ToVector3() * 0.9f);
            settings.MaxColor = new Color(Color.Orange.ToVector3() * 0.3f + Color.Beige.ToVector3() * 0.7f);

            settings.MinRotateSpeed = 0f;
            settings.MaxRotateSpeed = 0f;

            // Start size is fixed at 0.5 because both bounds match. End size lies between 1 and 3,
            // so every particle at least doubles in size.
            settings.MinStartSize = 0.5f;
            settings.MaxStartSize = 0.5f;

            settings.MinEndSize = 1f;
            settings.MaxEndSize = 3f;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
