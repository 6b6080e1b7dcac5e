/*
 * Defines a smoke-textured trail system whose InitializeSettings allows up to 10000 particles.
 * Each particle lasts 2.5 seconds with a DurationRandomness of 2. The settings give a small random
 * drift between -0.1 and 0.1 on both axes and an EmitterVelocitySensitivity of 0.15.
 */
#region Using Statements

using System;


using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;

#endregion

namespace Xbox360Game1

{
    class ProjectileTrailParticleSystem : ParticleSystem

    {

        public ProjectileTrailParticleSystem(Game game, ContentManager content)

            : base(game, content)

        {

        }



        protected override void InitializeSettings(ParticleSettings settings)

        {

            settings.TextureName = @"ParticleSystemsTextures\smoke";



            settings.MaxParticles = 10000;



            settings.Duration = TimeSpan.FromSeconds(2.5);



            settings.DurationRandomness = 2;



            settings.EmitterVelocitySensitivity = 0.15f;



            settings.MinHorizontalVelocity = -.1f;

            settings.MaxHorizontalVelocity = .1f;



            settings.MinVerticalVelocity = -.1f;

            settings.MaxVerticalVelocity = .1f;



            // Set sets of colors for the particles to fade between

            settings.MinColor = new Color(

                Color.White.ToVector3() * 0.9f +

                Color.Black.ToVector3() * 0.1f);



            // The darker color bound mixes gray and black half and half. The lighter bound above
            // is 90% white and 10% black.
            settings.MaxColor = new Color(

            Color.Gray.ToVector3() * 0.50f +

            Color.Black.ToVector3() * 0.50f);


            settings.MinRotateSpeed = 0;

            settings.MaxRotateSpeed = 0;

            // Sizes start between 10 and 15 and end between 20 and 25. Rotation speed is fixed at
            // zero.
            settings.MinStartSize = 10;

            settings.MaxStartSize = 15;

            settings.MinEndSize = 20;

            settings.MaxEndSize = 25;

            settings.BlendState = BlendState.Additive;        }    }

}
