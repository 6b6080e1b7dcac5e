// Stand-in for JigLibX.Vehicles (part of the JigLibX physics engine, which is not rebuilt here,
// in the modified copy the game was written against): a chassis body on four wheels that cast a
// ray to the heightmap ground, with springs, drive, handbrake and tyre grip. Body +X is forward.
using System;
using Microsoft.Xna.Framework;
using JigLibX.Collision;
using JigLibX.Geometry;
using JigLibX.Physics;

namespace JigLibX.Vehicles
{
    public class Chassis
    {
        public Body Body { get; private set; }

        public Chassis(Body body)
        {
            Body = body;
        }
    }

    public class Wheel
    {
        /// <summary>Where the suspension is fixed, in body space.</summary>
        internal Vector3 attach;
        public float sideFriction;
        public float fwdFriction;
        /// <summary>Extra length given to the suspension, which lifts that corner.</summary>
        public float extraDisplacement;
        /// <summary>How far the suspension is compressed.</summary>
        public float displacement2 { get; internal set; }
        /// <summary>Wheel spin in degrees.</summary>
        public float AxisAngle { get; internal set; }
        public bool OnFloor { get; internal set; }
        /// <summary>Speed of the ground under the wheel along the car's forward axis.</summary>
        public float fwdVelocity { get; internal set; }
        /// <summary>Sideways slip speed of the wheel.</summary>
        public float skidVel { get; internal set; }
    }

    public class Car : Controller
    {
        readonly float sideFriction, fwdFriction, travel, radius, restingFrac, dampingFrac, driveTorque, gravity;
        readonly bool fwDrive, rwDrive;

        public float Accelerate;
        public float Steer;
        public float HBrake;
        public Chassis Chassis { get; private set; }
        public Wheel[] Wheels { get; private set; }
        /// <summary>Wheel order: 0 back-left, 1 front-left, 2 back-right, 3 front-right.</summary>
        public Car(bool fwDrive, bool rwDrive, float sideFriction, float fwdFriction, float travel, float radius,
            float restingFrac, float dampingFrac, float driveTorque, float gravity, Body body)
        {
            this.fwDrive = fwDrive;
            this.rwDrive = rwDrive;
            this.sideFriction = sideFriction;
            this.fwdFriction = fwdFriction;
            this.travel = travel;
            this.radius = radius;
            this.restingFrac = restingFrac;
            this.dampingFrac = dampingFrac;
            this.driveTorque = driveTorque;
            this.gravity = gravity;
            Chassis = new Chassis(body);
            // The suspension is fixed so that the body rests 1 unit above the ground.
            float height = travel * (1 - restingFrac) + radius - 1;
            Wheels = new Wheel[4];
            for (int i = 0; i < 4; i++)
                Wheels[i] = new Wheel
                {
                    attach = new Vector3(i % 2 == 0 ? -1.5f : 1.5f, height, i < 2 ? -1.1f : 1.1f),
                    sideFriction = sideFriction,
                    fwdFriction = fwdFriction
                };
        }

        public bool isOnGround
        {
            get { return Array.Exists(Wheels, w => w.OnFloor); }
        }

        public bool allOnGround
        {
            get { return Array.TrueForAll(Wheels, w => w.OnFloor); }
        }

        public void EnableCar()
        {
            EnableController();
        }

        /// <summary>Loosens the grip of the rear wheels so the car turns faster.</summary>
        public void Burnout()
        {
            Wheels[0].sideFriction = Wheels[2].sideFriction = sideFriction * 0.25f;
        }

        public void NoBurnout()
        {
            foreach (Wheel wheel in Wheels)
            {
                wheel.sideFriction = sideFriction;
                wheel.fwdFriction = fwdFriction;
            }
        }

        public override void UpdateController(float dt)
        {
            Body body = Chassis.Body;
            Heightmap map = system.Ground;
            if (map == null || map.heights == null || !body.IsActive)
                return;
            Matrix orientation = body.Orientation;
            Vector3 up = orientation.Up, forward = orientation.Right;
            float wheelMass = body.mass / 4;
            float stiffness = wheelMass * gravity / (restingFrac * travel);
            float damping = dampingFrac * 2 * (float)Math.Sqrt(stiffness * wheelMass);
            float length = travel + radius;

            for (int i = 0; i < 4; i++)
            {
                Wheel wheel = Wheels[i];
                Vector3 attach = body.Position + Vector3.TransformNormal(wheel.attach, orientation);
                Vector3 start = attach - up * wheel.extraDisplacement;
                float distance = CastDown(map, start, -up, length);
                wheel.OnFloor = distance < length;
                if (!wheel.OnFloor)
                {
                    wheel.displacement2 = MathHelper.Lerp(wheel.displacement2, 0, 0.1f);
                    wheel.skidVel = 0;
                    continue;
                }
                float compression = length - distance;
                wheel.displacement2 = Math.Min(compression, travel);

                Vector3 arm = attach - body.Position;
                float springSpeed = Vector3.Dot(body.Velocity + Vector3.Cross(body.AngularVelocity, arm), up);
                float load = stiffness * compression - damping * springSpeed;
                if (compression > travel)
                    load += 10 * stiffness * (compression - travel);
                load = Math.Max(load, 0);
                body.AddWorldForce(up * load, attach);

                // Tyre forces act at the height of the centre of mass, so they do not roll the car.
                Vector3 groundNormal = map.GetNormal(start.X, start.Z);
                Vector3 ahead = forward - Vector3.Dot(forward, groundNormal) * groundNormal;
                if (ahead.LengthSquared() < 1e-6f)
                    continue;
                ahead.Normalize();
                Vector3 side = Vector3.Cross(ahead, groundNormal);
                Vector3 point = body.Position + Vector3.TransformNormal(new Vector3(wheel.attach.X, 0, wheel.attach.Z), orientation);
                Vector3 velocity = body.Velocity + Vector3.Cross(body.AngularVelocity, point - body.Position);
                float along = Vector3.Dot(velocity, ahead), across = Vector3.Dot(velocity, side);
                wheel.fwdVelocity = -along;
                wheel.skidVel = across;
                wheel.AxisAngle += MathHelper.ToDegrees(along * dt / radius);

                bool driven = i % 2 == 0 ? rwDrive : fwDrive;
                float drive = driven ? Accelerate * driveTorque / (4 * radius) : 0;
                if (i % 2 == 0 && HBrake > 0)
                    drive -= Math.Sign(along) * Math.Min(wheel.fwdFriction * load, Math.Abs(along) * wheelMass / dt) * HBrake;
                drive = MathHelper.Clamp(drive, -wheel.fwdFriction * load, wheel.fwdFriction * load);
                float grip = MathHelper.Clamp(-across * wheelMass / dt, -wheel.sideFriction * load, wheel.sideFriction * load);
                body.AddWorldForce(ahead * drive + side * grip, point);
            }
        }

        /// <summary>Distance along the ray to the ground, or length when it does not reach it.</summary>
        static float CastDown(Heightmap map, Vector3 start, Vector3 direction, float length)
        {
            Func<float, float> above = t => start.Y + direction.Y * t - map.GetHeight(start.X + direction.X * t, start.Z + direction.Z * t);
            if (above(0) <= 0)
                return 0;
            if (above(length) > 0)
                return length;
            float low = 0, high = length;
            for (int k = 0; k < 12; k++)
            {
                float mid = (low + high) * 0.5f;
                if (above(mid) > 0) low = mid; else high = mid;
            }
            return high;
        }
    }
}
