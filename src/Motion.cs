/*
 * Steps a body's position once per Update call. Acceleration builds velocity, and gravity builds a
 * separate gravity velocity. Velocity is clamped and slowed by friction on each axis, then both
 * velocities are added to the position. Rotation angles accumulate from their own angular
 * velocities.
 */
using System;
using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    // Create Velocity and Acceleration Vectors
    public class Motion
    {
        public Vector3 PositionVector;
        public Vector3 VelocityVector;
        public Vector3 InitialVelocityVector;
        public Vector3 AccelerationVector;
        public Vector3 FrictionVector;
        public Vector3 GravityVector;
        /// <summary>
        /// Built up by GravityVector on every Update with no clamp or friction; ResetYPosition
        /// clears its Y.
        /// </summary>
        public Vector3 GravityVelocityVector;
        public Vector3 FinalVelocity;
        public Vector3 FinalFriction;
        public Vector3 FinalAcceleration;

        /// <summary>
        /// Per-axis limit on VelocityVector, applied before friction.
        /// </summary>
        public float MaxVelocity;
        public float MinVelocity;
        /// <summary>
        /// When this is not identity, velocity is rotated by it before being added to position, and
        /// the 1.25 scale is not applied.
        /// </summary>
        public Matrix Rotation = Matrix.Identity;
        public float XRotation = 0;
        public float YRotation = 0;
        public float ZRotation = 0;
        public float XRotationVelocity = 0;
        public float YRotationVelocity = 0;
        public float ZRotationVelocity = 0;

        public Motion(Vector3 position, Vector3 velocity, Vector3 acceleration, float minV, float maxV, Vector3 friction, Vector3 gravity)
        {
            FrictionVector = friction;
            GravityVector = gravity;
            GravityVelocityVector = Vector3.Zero;
            PositionVector = position;
            VelocityVector = velocity;
            InitialVelocityVector = VelocityVector;
            AccelerationVector = acceleration;
            MaxVelocity = maxV;
            MinVelocity = minV;
            FinalVelocity = Vector3.Zero;
            FinalAcceleration = Vector3.Zero;
            FinalFriction = Vector3.Zero;
        }

        public void ResetYPosition(float value)
        {
            // Set to initial position
            PositionVector.Y = value;
            // Clearing gravity velocity makes a fall restart from rest instead of keeping its
            // built-up speed.
            GravityVelocityVector.Y = -0.0f;
        }

        public void Update()
        {
            // Take Acceleration and Add it to the Velocity Vector and clamp at Max Vector
            VelocityVector = VelocityVector + AccelerationVector;
            GravityVelocityVector = GravityVelocityVector + GravityVector;
            // Each axis is clamped on its own, so the vector's length can reach MaxVelocity times
            // the square root of 3.
            VelocityVector.X = MathHelper.Clamp(VelocityVector.X, -MaxVelocity, MaxVelocity);
            VelocityVector.Y = MathHelper.Clamp(VelocityVector.Y, -MaxVelocity, MaxVelocity);
            VelocityVector.Z = MathHelper.Clamp(VelocityVector.Z, -MaxVelocity, MaxVelocity);
            // Friction moves each component toward zero and stops it instead of letting it cross
            // zero: with friction 0.1, 0.3 becomes 0.2 and 0.05 becomes 0.
            if (Math.Abs(VelocityVector.X) < Math.Abs(FrictionVector.X))
                VelocityVector.X = 0;
            else
                VelocityVector.X -= (Math.Sign(VelocityVector.X)) * FrictionVector.X;
            if (Math.Abs(VelocityVector.Y) < Math.Abs(FrictionVector.Y))
                VelocityVector.Y = 0;
            else
                VelocityVector.Y -= (Math.Sign(VelocityVector.Y)) * FrictionVector.Y;
            if (Math.Abs(VelocityVector.Z) < Math.Abs(FrictionVector.Z))
                VelocityVector.Z = 0;
            else
                VelocityVector.Z -= (Math.Sign(VelocityVector.Z)) * FrictionVector.Z;

            // Update Position by Velocity Vector
            if (Rotation == Matrix.Identity)
                PositionVector = PositionVector + VelocityVector*1.25f + GravityVelocityVector;
            else
                PositionVector = PositionVector + (Vector3.Transform(VelocityVector, Rotation)) + GravityVelocityVector;
            // Only the angles change here; Rotation is not rebuilt from them in this method.
            XRotation += XRotationVelocity;
            YRotation += YRotationVelocity;
            ZRotation += ZRotationVelocity;
        }    
    }
}
