/*
 * Configures a dark, smoky explosion through ParticleSystem's settings override. Flame-textured
 * particles spread evenly in all directions, spin either way and swell from tiny to large over
 * about one second. The constructor only passes game and content to the base class.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Xbox360Game1
{
    class Explosion2 : ParticleSystem
    {
        public Explosion2(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\Flame02";

            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(1);

            // DurationRandomness of 0.5 lets particle lifetimes vary around the one-second
            // Duration, so they do not all end together.
            settings.DurationRandomness = 0.5f;

            settings.MinHorizontalVelocity = -0.25f;
            settings.MaxHorizontalVelocity = 0.25f;

            settings.MinVerticalVelocity = -0.25f;
            settings.MaxVerticalVelocity = 0.25f;

            settings.EndVelocity = 1;

            // The minimum colour is 90% dark gray and 10% black, and the maximum is 10% red and
            // 90% black. Under additive blending black adds nothing, so particles near the maximum
            // barely brighten the scene.
            settings.MinColor = new Color(Color.DarkGray.ToVector3() * 0.9f + Color.Black.ToVector3() * 0.1f);
            settings.MaxColor = new Color(Color.Red.ToVector3() * 0.1f + Color.Black.ToVector3() * 0.9f);

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            // Start sizes of 0.01 to 0.025 against end sizes of 2.5 to 5 make each particle grow
            // by a factor of at least 100.
            settings.MinStartSize = 0.01f;
            settings.MaxStartSize = 0.025f;

            settings.MinEndSize = 2.5f;
            settings.MaxEndSize = 5f;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
