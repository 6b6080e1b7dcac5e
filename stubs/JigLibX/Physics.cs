// Stand-in for JigLibX.Physics (the JigLibX physics engine, which is not rebuilt here): a small
// rigid-body world with gravity, forces, impulses and active/inactive bodies, written from the
// game's calls. Only the members the game and the engine classes call are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework;
using JigLibX.Collision;

namespace JigLibX.Physics
{
    public class PhysicsSystem
    {
        /// <summary>
        /// A step never returns in less time than the console took for one (about 10 ms), so the
        /// game's physics thread steps at the console's pace.
        /// </summary>
        const int minStepMilliseconds = 10;
        const float maxSubStep = 1f / 120f;

        public static PhysicsSystem CurrentPhysicsSystem { get; set; }
        public CollisionSystem CollisionSystem { get; private set; }
        public Vector3 Gravity = new Vector3(0, -15f, 0);
        /// <summary>The heightmap ground the car wheels ride on this step.</summary>
        internal JigLibX.Geometry.Heightmap Ground { get; private set; }

        internal readonly List<Body> bodies = new List<Body>();
        internal readonly List<Controller> controllers = new List<Controller>();

        public PhysicsSystem()
        {
            CollisionSystem = new CollisionSystem();
            CurrentPhysicsSystem = this;
        }

        public void AddBody(Body body)
        {
            lock (bodies)
                if (!bodies.Contains(body)) bodies.Add(body);
        }

        public bool RemoveBody(Body body)
        {
            lock (bodies)
                return bodies.Remove(body);
        }

        internal void AddController(Controller controller)
        {
            lock (controllers)
                if (!controllers.Contains(controller)) controllers.Add(controller);
        }

        /// <summary>
        /// Advances the world by dt seconds in sub-steps, then detects contacts once, runs every
        /// collision callback and resolves the accepted contacts. dt may be zero.
        /// </summary>
        public void Integrate(float dt)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Body[] bodyList;
            Controller[] controllerList;
            lock (bodies) bodyList = bodies.ToArray();
            lock (controllers) controllerList = controllers.ToArray();

            Ground = CollisionSystem.FindGround(bodyList);
            int steps = Math.Max(1, (int)Math.Ceiling(dt / maxSubStep));
            float h = dt / steps;
            for (int s = 0; s < steps; s++)
            {
                if (h > 0)
                    foreach (Controller controller in controllerList)
                        controller.UpdateController(h);
                foreach (Body body in bodyList)
                    body.Integrate(h, Gravity);
            }
            CollisionSystem.DetectAndResolve(bodyList);

            int rest = minStepMilliseconds - (int)watch.ElapsedMilliseconds;
            if (rest > 0) Thread.Sleep(rest);
        }
    }

    public class Body
    {
        Vector3 position;
        Matrix orientation = Matrix.Identity;
        Vector3 force, torque;
        Vector3 storedPosition, storedVelocity;
        Matrix storedOrientation;

        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public bool Immovable;
        public bool AllowFreezing = true;
        public CollisionSkin CollisionSkin;

        internal float mass = 1f;
        /// <summary>Inverse inertia about the body's own axes.</summary>
        internal Vector3 invInertia = Vector3.One;

        public bool IsActive { get; private set; }

        public Body()
        {
            IsActive = true;
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Matrix Orientation
        {
            get { return orientation; }
            set { SetOrientation(value); }
        }

        /// <summary>Keeps only the rotation, orthonormalized.</summary>
        public void SetOrientation(Matrix value)
        {
            Vector3 right = value.Right, up = value.Up;
            if (right.LengthSquared() < 1e-8f || up.LengthSquared() < 1e-8f || float.IsNaN(right.X + up.X))
                return;
            right.Normalize();
            Vector3 backward = Vector3.Cross(right, up);
            if (backward.LengthSquared() < 1e-8f)
                return;
            backward.Normalize();
            up = Vector3.Cross(backward, right);
            Matrix m = Matrix.Identity;
            m.Right = right;
            m.Up = up;
            m.Backward = backward;
            orientation = m;
        }

        internal float InverseMass
        {
            get { return Immovable || !IsActive ? 0 : 1f / mass; }
        }

        internal bool IsMoving
        {
            get { return IsActive && !Immovable; }
        }

        /// <summary>Inverse world inertia applied to a world-space vector.</summary>
        internal Vector3 ApplyInverseInertia(Vector3 v)
        {
            if (!IsMoving) return Vector3.Zero;
            Vector3 local = Vector3.Transform(v, Matrix.Transpose(orientation));
            return Vector3.Transform(local * invInertia, orientation);
        }

        internal void SetMassAndInertia(float newMass, Vector3 inertia)
        {
            mass = newMass;
            invInertia = new Vector3(1f / inertia.X, 1f / inertia.Y, 1f / inertia.Z);
        }

        public void AddWorldForce(Vector3 f)
        {
            force += f;
        }

        public void AddWorldForce(Vector3 f, Vector3 worldPosition)
        {
            force += f;
            torque += Vector3.Cross(worldPosition - position, f);
        }

        public void AddBodyForce(Vector3 f)
        {
            force += Vector3.TransformNormal(f, orientation);
        }

        public void AddBodyForce(Vector3 f, Vector3 bodyPosition)
        {
            Vector3 worldForce = Vector3.TransformNormal(f, orientation);
            force += worldForce;
            torque += Vector3.Cross(Vector3.TransformNormal(bodyPosition, orientation), worldForce);
        }

        public void AddBodyTorque(Vector3 t)
        {
            torque += Vector3.TransformNormal(t, orientation);
        }

        public void ApplyWorldImpulse(Vector3 impulse, Vector3 worldPosition)
        {
            if (!IsMoving) return;
            Velocity += impulse / mass;
            AngularVelocity += ApplyInverseInertia(Vector3.Cross(worldPosition - position, impulse));
        }

        public void ClearForces()
        {
            force = Vector3.Zero;
            torque = Vector3.Zero;
        }

        public void StoreState()
        {
            storedPosition = position;
            storedOrientation = orientation;
            storedVelocity = Velocity;
        }

        public void SetActive()
        {
            IsActive = true;
        }

        /// <summary>An inactive body stays where it is until a contact wakes it.</summary>
        public void SetInactive()
        {
            IsActive = false;
            Velocity = Vector3.Zero;
            AngularVelocity = Vector3.Zero;
        }

        public void DisableBody()
        {
            if (PhysicsSystem.CurrentPhysicsSystem != null)
                PhysicsSystem.CurrentPhysicsSystem.RemoveBody(this);
            SetInactive();
        }

        internal void Integrate(float h, Vector3 gravity)
        {
            if (IsMoving && h > 0)
            {
                Velocity += (force / mass + gravity) * h;
                AngularVelocity += ApplyInverseInertia(torque) * h;
                position += Velocity * h;
                float angle = AngularVelocity.Length() * h;
                if (angle > 0)
                    SetOrientation(orientation * Matrix.CreateFromAxisAngle(Vector3.Normalize(AngularVelocity), angle));
            }
            ClearForces();
        }
    }

    /// <summary>Work done on one or more bodies before each physics sub-step.</summary>
    public abstract class Controller
    {
        internal PhysicsSystem system;

        /// <summary>Registers the controller with the current physics system.</summary>
        public void EnableController()
        {
            system = PhysicsSystem.CurrentPhysicsSystem;
            system.AddController(this);
        }

        public abstract void UpdateController(float dt);
    }
}
