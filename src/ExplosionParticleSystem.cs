/*
 * Configures a particle system for fiery bursts by filling in the ParticleSettings it is given: up
 * to 1000 additively blended fire-textured particles that spread in every direction, drift upward
 * and swell over their lifetime.
 */
using System;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Innovation;

namespace Xbox360Game1
{
    class ExplosionParticleSystem : ParticleSystem
    {
          public ExplosionParticleSystem(Game game, ContentManager content) : base(game, content){}

          protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\fire";

            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(1.5);

            settings.DurationRandomness = 0.5f;

            settings.MinHorizontalVelocity = -2.75f;
            settings.MaxHorizontalVelocity = 2.75f;

            settings.MinVerticalVelocity = -2.75f;
            settings.MaxVerticalVelocity = 2.75f;

            settings.EndVelocity = 1f;
 
            // Set gravity upside down, so the flames will 'fall' upward.
            settings.Gravity = new Vector3(0, 0.5f, 0);

            // Mixes 90% DarkGray with 10% White, giving a grey of about 178 per channel (0.9 ×
            // 169/255 + 0.1 ≈ 0.70).
            settings.MinColor = new Color(Color.DarkGray.ToVector3() * 0.9f + Color.White.ToVector3() * 0.1f);
            // Mixes 20% Red with 80% Orange, giving roughly (255, 132, 0), since green is 0.8 ×
            // 165/255 ≈ 0.52.
            settings.MaxColor = new Color(Color.Red.ToVector3() * 0.2f + Color.Orange.ToVector3() * 0.8f);
            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinStartSize = 5.01f;
            settings.MaxStartSize = 7.025f;

            // End sizes of 10 to 15 are about double the 5 to 7 start sizes, so each particle
            // grows over its lifetime.
            settings.MinEndSize = 10f;
            settings.MaxEndSize = 15f;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
