/*
 * Turns a moving position into an evenly timed stream of particles. Each Update spaces particles
 * at a fixed time interval along the straight segment from the last position to the new one, and
 * passes them to a ParticleSystem. Time that does not fill a whole interval carries over to the
 * next call.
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
    public class ParticleEmitter

    {

        ParticleSystem particleSystem;

        float timeBetweenParticles;

        Vector3 previousPosition;


        float timeLeftOver;



        public ParticleEmitter(ParticleSystem particleSystem,float particlesPerSecond, Vector3 initialPosition)

        {this.particleSystem = particleSystem;

            // At 10 particles per second the gap is 0.1 s. A rate of 0 makes the float division
            // give infinity, so the loop below never adds a particle.
            timeBetweenParticles = 1.0f / particlesPerSecond;

            previousPosition = initialPosition;}





        public void Update(GameTime gameTime, Vector3 newPosition)
        {
            if (gameTime == null)
                throw new ArgumentNullException("gameTime");

            float timeSinceUpdate = (float)gameTime.ElapsedGameTime.TotalSeconds;

            Vector3 velocity = Vector3.Zero;
            float timeToSpend = 0;
            float currentT = 0;
            Vector3 particlePosition;
            if (timeSinceUpdate > 0)
            {
                // Every particle added in one call gets this same velocity, which is the average
                // velocity over the frame.
                velocity = (newPosition - previousPosition) / timeSinceUpdate;

                timeToSpend = timeLeftOver + timeSinceUpdate;

                // Starting at minus the leftover time places the first particle where the previous
                // call's unfinished interval ends. Example with gap 0.1, leftover 0.05 and a 0.25
                // s frame: timeToSpend is 0.3, so particles go at mu 0.2 and 0.6. Because the loop
                // test is strict, the remaining 0.1 would carry over in exact arithmetic rather
                // than emit.
                currentT = -timeLeftOver;
                while (timeToSpend > timeBetweenParticles)
                {
                    currentT += timeBetweenParticles;
                    timeToSpend -= timeBetweenParticles;

                    float mu = currentT / timeSinceUpdate;
                    particlePosition = Vector3.Lerp(
                        previousPosition, newPosition, mu);

                    particleSystem.AddParticle(particlePosition, velocity);
                }
                timeLeftOver = timeToSpend;
            }
            // This runs even when no time passed, so a zero-length frame moves the start of the
            // next segment without emitting anything.
            previousPosition = newPosition;
        }

    }

}
