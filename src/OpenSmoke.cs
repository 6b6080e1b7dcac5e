/*
 * Two particle effects are defined by overriding InitializeSettings on ParticleSystem. Each fills
 * a ParticleSettings object with a texture, a particle cap, a lifetime, and min and max ranges for
 * velocity, color, rotation and size. OpenSmoke uses the smoke texture with dark gray to black
 * colors. BulletFire uses the explosion2 texture with yellow to gold colors and a shorter
 * lifetime. Neither constructor does anything beyond passing game and content to the base class.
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
       class OpenSmoke : ParticleSystem

 {
     public OpenSmoke(Game game, ContentManager content)
         : base(game, content)
        {

     }




     protected override void InitializeSettings(ParticleSettings settings)
     {
         settings.TextureName = @"ParticleSystemsTextures\smoke";

         settings.MaxParticles = 1000;

         // Each particle is set to last 0.3 seconds. DurationRandomness is not assigned here, so
         // it keeps whatever value the ParticleSettings object already holds.
         settings.Duration = TimeSpan.FromSeconds(.3);

         settings.MinHorizontalVelocity = 0.2f;

         settings.MaxHorizontalVelocity = 0.5f;


             settings.MinVerticalVelocity = -0.5f;

            settings.MaxVerticalVelocity = 0.5f;


            settings.EndVelocity = 1f;

            settings.MinColor = Color.DarkGray;

            settings.MaxColor = Color.Black;

            // With both rotate bounds at 0, zero is the only rotation speed that can be chosen.
            settings.MinRotateSpeed = 0f;

            settings.MaxRotateSpeed = 0f;

            // Equal bounds pin the start size at 0.05. The end size ranges from 1 to 2.5, which is
            // 20 to 50 times the start size.
            settings.MinStartSize = 0.05f;
            settings.MaxStartSize = 0.05f;

            settings.MinEndSize = 1f;
            settings.MaxEndSize = 2.5f;

            settings.BlendState = BlendState.Additive;
        }

    }

           class BulletFire : ParticleSystem
 {
     public BulletFire(Game game, ContentManager content)
         : base(game, content)
        {

     }




     protected override void InitializeSettings(ParticleSettings settings)
     {
         settings.TextureName = @"ParticleSystemsTextures\explosion2";

         settings.MaxParticles = 500;

         settings.Duration = TimeSpan.FromSeconds(.10000000149011612);

         // A DurationRandomness of 0 leaves no randomness in the 0.1-second-scale duration set
         // above.
         settings.DurationRandomness = 0f;

         // Horizontal speed has equal bounds of 0.01, and vertical speed spans only -0.01 to 0.01,
         // so the starting velocities are almost zero.
         settings.MinHorizontalVelocity = 0.01f;

            settings.MaxHorizontalVelocity = 0.01f;


            settings.MinVerticalVelocity = -0.01f;

            settings.MaxVerticalVelocity = 0.01f;


            settings.EndVelocity = 2f;

         settings.MinColor = Color.Yellow;

         settings.MaxColor = Color.Gold;

         settings.MinRotateSpeed = 0f;

         settings.MaxRotateSpeed = 0f;

         // Both size pairs have equal bounds, so the start size is always 0.5 and the end size is
         // always 2.
         settings.MinStartSize = 0.5f;

         settings.MaxStartSize = 0.5f;


            settings.MinEndSize = 2f;
            settings.MaxEndSize = 2f;

            settings.BlendState = BlendState.Additive;

        }


    }

}
