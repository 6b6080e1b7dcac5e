/*
 * Configures slow, rising smoke puffs by overriding InitializeSettings on the shared
 * ParticleSystem base class.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Xbox360Game1
{
    public class dust : ParticleSystem
    {
        public dust(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleSystemsTextures\\Smoke01";
            settings.MaxParticles = 1000;

            // Particles last 5 seconds, with a randomness factor of 1 applied to that lifetime.
            settings.Duration = TimeSpan.FromSeconds(5);

            settings.DurationRandomness = 1;

            settings.MinHorizontalVelocity = -0.01f;
            settings.MaxHorizontalVelocity = 0.01f;

            settings.MinVerticalVelocity = 0.25f;
            settings.MaxVerticalVelocity = 0.5f;
            // Gravity points upward, so the puffs keep climbing on top of their 0.25–0.5 upward
            // start speed.
            settings.Gravity = new Vector3(0, 0.1f, 0);
            settings.EndVelocity = 0.5f;
            settings.MinColor = new Color(Color.Orange.ToVector3()*0.25f + Color.Beige.ToVector3()*0.5f + Color.Black.ToVector3()*0.075f);
            // The two orange terms add up to 0.075 of orange, so MaxColor is far darker than
            // MinColor.
            settings.MaxColor = new Color(Color.Orange.ToVector3() * 0.015f + Color.Orange.ToVector3() * 0.06f + Color.Black.ToVector3() * 0.65f); ;

            settings.MinRotateSpeed = -0.25f;
            settings.MaxRotateSpeed = 0.25f;

            settings.MinStartSize = 1f;
            settings.MaxStartSize = 2f;

            // Particles grow about tenfold, from 1–2 at the start to 10–20 at the end.
            settings.MinEndSize = 10;
            settings.MaxEndSize = 20;
            settings.BlendState = BlendState.Additive;
        }
    }
}
