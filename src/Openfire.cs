using System;


using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    /// <summary>
    /// Muzzle smoke: brief grey puffs growing from tiny to 2-4 over 0.2 s.
    /// </summary>
    class Openfire : ParticleSystem
    {
        public Openfire(Game game, ContentManager content) : base(game, content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\explosion";

            settings.MaxParticles = 500;

            settings.Duration = TimeSpan.FromSeconds(.2);

            // No randomness, so every puff lasts exactly 0.2 s.
            settings.DurationRandomness = 0.0f;

            // Horizontal range is positive only, so puffs drift to one side.
            settings.MinHorizontalVelocity = 0.2f;
            settings.MaxHorizontalVelocity = 0.5f;

            settings.MinVerticalVelocity = -.5f;
            settings.MaxVerticalVelocity = .5f;

            settings.EndVelocity = 0.8f;

            settings.MinColor = Color.DarkGray;
            settings.MaxColor = Color.Gray;
            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinStartSize = 0.025f;
            settings.MaxStartSize = 0.05f;

            settings.MinEndSize = 2f;
            settings.MaxEndSize = 4f;

            // Use additive blending.
            settings.BlendState = BlendState.Additive;
        }
    }
}
