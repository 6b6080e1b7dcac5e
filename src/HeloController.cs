/*
 * JigLibX controller that steers one body toward a target by turning steering values into forces
 * and torques. A caller sets Position and destinationPosition, then calls destination or
 * destination2, which compute force0, torque0 and torqueStabalize along with the
 * reachedDestination and tooClose flags. UpdateController damps the body's motion and applies
 * those values only as far as isOnGround and isInAir allow. Initialize must run first, because it
 * registers the controller and stores the body that every other method dereferences. One-shot
 * impulses go through impulsePosition and impulseVelocity and are cleared once applied.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Storage;
using Innovation;
using Cue = Microsoft.Xna.Framework.Audio.Cue;
using SoundBank = Microsoft.Xna.Framework.Audio.SoundBank;
using AudioEngine = Microsoft.Xna.Framework.Audio.AudioEngine;
using WaveBank = Microsoft.Xna.Framework.Audio.WaveBank;
using AudioCategory = Microsoft.Xna.Framework.Audio.AudioCategory;
using JigLibX.Geometry;
using JigLibX.Physics;
using JigLibX.Collision;

namespace Xbox360Game1
{
    public class HeloController : JigLibX.Physics.Controller
    {
        public Body body0 = null;
        public bool userDrive = false;
        public Vector3 destinationPosition = Vector3.Zero;
        public Vector3 avoidVector = Vector3.Zero;
        public bool isOnGround = true, attackRun = false, canThisTankFire = false;
        public bool reachedDestination = false, tooClose = false, isInCity = false;
        public Vector3 force0 = new Vector3(0);
        public Vector3 impulsePosition = Vector3.Zero;
        public Vector3 impulseVelocity = Vector3.Zero;
        public Vector3 torque0 = new Vector3(0);
        public Vector3 torqueStabalize = Vector3.Zero;
        public Vector3 torque1 = new Vector3(0);
        public Vector3 theNormal = Vector3.Up;
        public float verticalVelocity = 0;
        public float maxRotation = 2, maxRot = 1;
        public Vector3 Position = Vector3.Zero;
        public float columnDistance = 0;
        private float preAngle, preAngle1, preAngle2, proximity;
        public Vector3 columnVector = Vector3.Zero;
        public float collisionAlert = 0;
        private float columnAngle = 0;
        /// <summary>
        /// tankInertia scales every steering torque and the throttle force. maxThrottleSpeed caps
        /// speed while throttling.
        /// </summary>
        public float tankInertia = 150000f, minRange = 15f, maxThrottleSpeed = 8f;
        public float maxVelocity = 25f, maxVelocity2 = 25, hover = 0;
        public bool isInAir = false;
        public float upOffset = 0.25f, turnOffset = 0.25f;

        public HeloController()
        {
        }

        public void Initialize(Body body0)
        {
            // Register the controller with the physics system.
            base.EnableController();

            this.body0 = body0;
            init();
        }

        /// <summary>
        /// Clears pending force and torque and stops linear motion but leaves angular velocity as
        /// it is. Setting isOnGround to true lets UpdateController apply forces again.
        /// </summary>
        public void init()
        {
            force0 = new Vector3(0);
            torque0 = new Vector3(0);

            body0.Velocity = Vector3.Zero;
            body0.SetActive();

            
            isOnGround = true;
        }

        public override void UpdateController(float dt)
        {
            // Angular velocity loses 5% per call, e.g. 2 rad/s falls to 1.9 and then 1.805.
            body0.AngularVelocity *= 0.95f;
            // Each of these forces opposes the velocity component along one body axis: drift
            // toward Left produces a push toward Right. The damping is strong sideways (25000) and
            // weak fore and aft (1000).
            body0.AddBodyForce((Vector3.Right) * Vector3.Dot(body0.Orientation.Left, body0.Velocity)* 25000f);
            body0.AddBodyForce((Vector3.Forward) * Vector3.Dot(body0.Orientation.Backward, body0.Velocity) * 1000f);
            // Vertical velocity along body Up is damped five times harder when userDrive is set.
            if (!userDrive)
                body0.AddBodyForce((Vector3.Down) * Vector3.Dot(body0.Orientation.Up, body0.Velocity) * 10000f);
            else
                body0.AddBodyForce((Vector3.Down) * Vector3.Dot(body0.Orientation.Up, body0.Velocity) * 50000f);

            
            // Off the ground only the damping above applies; thrust, hover, torques and impulses
            // are all skipped.
            if (!isOnGround)
                return;

            // force0 is applied only below maxVelocity and while airborne, at 75% strength and at
            // a point upOffset above the centre, so thrust also tilts the body.
            if (force0 != Vector3.Zero && body0.Velocity.Length() < maxVelocity)
            {
                if (!body0.IsActive)
                    body0.SetActive();

                if(isInAir)
                    body0.AddBodyForce(force0 * 0.75f, upOffset*Vector3.Up);
            }

            if (isInAir)
            {
                // verticalVelocity is used as an upward body-space force, not a speed, and is
                // applied slightly above the centre.
                body0.AddBodyForce(verticalVelocity * Vector3.Up, 0.1f*Vector3.Up);
                
            }
            // hover is added in world space, so it lifts straight up however the body is tilted.
            body0.AddWorldForce(hover * Vector3.Up);
            //Torque
            if ((torque0 != Vector3.Zero || torque1 != Vector3.Zero)
                && body0.AngularVelocity.Length() < maxRotation)
            {
                if (!body0.IsActive)
                    body0.SetActive();

                // torque1 is used only for a non-user body that can fire and is on an attack run.
                // Every other airborne case uses torque0, and no steering torque is applied unless
                // isInAir is set.
                if(isInAir)
                    if(!canThisTankFire || userDrive)
                        body0.AddBodyTorque(maxRot*torque0);
                    else if(attackRun)
                        body0.AddBodyTorque(maxRot*torque1);
                    else
                        body0.AddBodyTorque(maxRot*torque0);
            }

            // The stabilizing torque is applied every step while isOnGround holds, whether or not
            // the body is airborne.
            body0.AddBodyTorque(torqueStabalize);
            //Torque End
            if (impulsePosition != Vector3.Zero)
            {
                body0.ApplyWorldImpulse(impulseVelocity, impulsePosition);
                body0.SetActive();
                impulsePosition = Vector3.Zero;
                impulseVelocity = Vector3.Zero;
            }
            
        }

        public void destination(float minRange)
        {
            // torqueStabalize keeps the body from flipping onto its back.
            
            destinationPosition.Y = Position.Y;
            // With Y copied from Position, distance and direction are measured on the horizontal
            // plane only.
            columnDistance = Vector3.Distance(Position, destinationPosition);
            columnVector = Vector3.Normalize(destinationPosition - Position);

            // The alert decays by a quarter toward zero each call, e.g. 1 to 0.75 to 0.5625. While
            // it is non-zero the heading term is cut to a quarter, so the alert dominates the
            // turn.
            collisionAlert = MathHelper.Lerp(collisionAlert, 0, 0.25f);
            // Positive when the avoid-adjusted target lies toward the body's Right, negative
            // toward its Left, and zero when it is straight ahead or behind.
            preAngle = Vector3.Dot(body0.Orientation.Right, Vector3.Normalize(columnVector + avoidVector));//Turning
            preAngle1 = Vector3.Dot(body0.Orientation.Right, Vector3.Up); //Stabalizing Front and Rear
            preAngle2 = Vector3.Dot(body0.Orientation.Forward, Vector3.Up); //Stabalizing Left and Right

            if (!(collisionAlert == 0))
                preAngle *= 0.25f;

            columnAngle = preAngle + collisionAlert; 

            // Non-user steering yaws about Up and banks about Forward by the same angle; with
            // turnOffset 0.25 the yaw term is eight times the bank. When userDrive is set, torque0
            // is not changed here.
            if (!userDrive)
                torque0 = (Vector3.Up) * (2f) * columnAngle * tankInertia
                          + (Vector3.Forward) * (turnOffset) * tankInertia * (preAngle + collisionAlert);

            // Tilt corrections: if Right gains an Up component of 0.1, the torque about Forward is
            // 15000 with the default tankInertia.
            torqueStabalize = Vector3.Forward * tankInertia * 1f * preAngle1
                              + Vector3.Left * tankInertia * 1f * preAngle2;
           
            force0 = Vector3.Zero;

            reachedDestination = false;
            tooClose = false;

            // Distance bands, e.g. with minRange 15: beyond 18.75 thrust is applied while speed is
            // under 10, between 15 and 18.75 while under 8, and at 15 or less there is no thrust
            // and every sub-band sets reachedDestination.
            if (columnDistance > 1.25f * minRange)
            {
                if (body0.Velocity.Length() < 1.25f * maxThrottleSpeed)
                    force0 = Vector3.Backward * tankInertia;
            }
            else if (columnDistance > 1.0f * minRange)
            {
                if (body0.Velocity.Length() < maxThrottleSpeed)
                    force0 = Vector3.Backward * tankInertia;
            }
            else if (columnDistance > 0.7f * minRange)
            {
                reachedDestination = true;
            }
            else if(columnDistance <= 0.5f * minRange)
            {
                reachedDestination = true;
            }
             else
            {
               
                reachedDestination = true;

                force0 = Vector3.Zero;
            }

            // Resets the torque cap on every call, replacing the initial 2.
            maxRotation = 1.25f;
        }

        /// <summary>
        /// Backing-off steering. Unlike destination, it keeps the full 3D distance, ignores
        /// avoidVector and collisionAlert, and leaves torqueStabalize and maxRotation unchanged.
        /// </summary>
        public void destination2(float minRange)
        {
            //Find us the differences
            columnDistance = Vector3.Distance(Position, destinationPosition);
            columnVector = Vector3.Normalize(destinationPosition - Position);
            preAngle = (Vector3.Dot(body0.Orientation.Right, Vector3.Normalize(columnVector)));

            // proximity is +1 when the target lies toward Backward, -1 toward Forward, and 0 when
            // exactly sideways, which zeroes both yaw torque and thrust.
            proximity = Math.Sign(Vector3.Dot(body0.Orientation.Backward, Vector3.Normalize(columnVector)));
            // Smooths the heading by moving a quarter of the way toward preAngle on each call.
            columnAngle = MathHelper.Lerp(columnAngle, preAngle, 0.25f);

            torque0 = (Vector3.Up) * (1f) * tankInertia * columnAngle * proximity;
           
            force0 = Vector3.Zero;

            reachedDestination = false;
            tooClose = false;

            // Within 0.4 of minRange (6 units for 15) the body is tooClose and, below
            // maxThrottleSpeed, is pushed along Forward times proximity, which points away from
            // the target. Anywhere farther it counts as arrived.
            if (columnDistance <= 0.4f * minRange)
            {
                tooClose = true;
                if (body0.Velocity.LengthSquared() < maxThrottleSpeed*maxThrottleSpeed)
                    force0 = 0.5f * Vector3.Forward * tankInertia * proximity;
            }
             else
            {
                reachedDestination = true;
                force0 = Vector3.Zero;
            }
        }

    }
}
