using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Xbox360Game1
{
    /// <summary>
    /// Exhaust smoke: small grey puffs that drift up behind the buggy and spread out.
    /// </summary>
    class SmokePlumeParticleSystem : ParticleSystem
    {
        public SmokePlumeParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\smoke";

            // A puff every 50 ms from each buggy lasts 2 seconds, so 400 is plenty.
            settings.MaxParticles = 400;

            settings.Duration = TimeSpan.FromSeconds(2);

            settings.DurationRandomness = 0.5f;

            // Only a little of the buggy's own speed is kept, so the smoke trails behind.
            settings.EmitterVelocitySensitivity = 0.1f;

            settings.MinHorizontalVelocity = -0.25f;
            settings.MaxHorizontalVelocity = 0.25f;

            settings.MinVerticalVelocity = 0.25f;
            settings.MaxVerticalVelocity = 0.5f;

            settings.Gravity = new Vector3(0, 0.5f, 0);

            settings.EndVelocity = 0.5f;

            settings.MinColor = new Color(Color.Gray.ToVector3() * 0.75f);
            settings.MaxColor = new Color(Color.DarkGray.ToVector3());

            settings.MinRotateSpeed = -0.5f;
            settings.MaxRotateSpeed = 0.5f;

            settings.MinStartSize = 0.25f;
            settings.MaxStartSize = 0.5f;

            settings.MinEndSize = 1.5f;
            settings.MaxEndSize = 3f;

            settings.BlendState = BlendState.NonPremultiplied;
        }
    }
}
