// Stand-in for JigLibX.Collision (part of the JigLibX physics engine, which is not rebuilt here):
// collision skins with IDs, an alive flag and callbacks, and a collision system that finds the
// contacts between boxes, spheres and the heightmap ground once per step. Every callback of both
// skins runs as (own skin, other skin); a contact is resolved only when all of them return true.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using JigLibX.Geometry;
using JigLibX.Physics;

namespace JigLibX.Collision
{
    public delegate bool CollisionCallbackFn(CollisionSkin owner, CollisionSkin collidee);

    /// <summary>
    /// Only the first primitive of a skin takes part in collision here; JigLibX tests every
    /// primitive a skin holds.
    /// </summary>
    public class CollisionSkin
    {
        public int ID;
        public bool alive = true;
        public event CollisionCallbackFn callbackFn;
        internal readonly List<Primitive> primitives = new List<Primitive>();

        public CollisionSkin(Body owner)
        {
            Owner = owner;
        }

        public Body Owner { get; private set; }

        public void AddPrimitive(Primitive primitive)
        {
            primitives.Add(primitive);
        }

        public void RemoveAllPrimitives()
        {
            primitives.Clear();
        }

        internal bool RunCallbacks(CollisionSkin other)
        {
            bool accept = true;
            CollisionCallbackFn callbacks = callbackFn;
            if (callbacks != null)
                foreach (CollisionCallbackFn callback in callbacks.GetInvocationList())
                    accept &= callback(this, other);
            return accept;
        }
    }

    /// <summary>
    /// Unlike JigLibX, where the collision system only gathers contacts and the physics system
    /// resolves them, this class also applies the impulses and position correction itself, after
    /// testing every pair of skins once per step.
    /// </summary>
    public class CollisionSystem
    {
        /// <summary>
        /// One restitution and friction serve every pair here; JigLibX takes them from each skin's
        /// material properties.
        /// </summary>
        const float restitution = 0.2f, friction = 0.6f, slop = 0.01f;

        struct Contact
        {
            public Vector3 Point, Normal;
            public float Depth;
        }

        readonly List<CollisionSkin> skins = new List<CollisionSkin>();

        public void AddCollisionSkin(CollisionSkin skin)
        {
            lock (skins)
                if (!skins.Contains(skin)) skins.Add(skin);
        }

        public bool RemoveCollisionSkin(CollisionSkin skin)
        {
            lock (skins)
                return skins.Remove(skin);
        }

        internal Heightmap FindGround(Body[] bodies)
        {
            lock (skins)
                foreach (CollisionSkin skin in skins)
                    if (skin.primitives.Count > 0 && skin.primitives[0] is Heightmap && Array.IndexOf(bodies, skin.Owner) >= 0)
                        return (Heightmap)skin.primitives[0];
            return null;
        }

        internal void DetectAndResolve(Body[] bodies)
        {
            HashSet<Body> inWorld = new HashSet<Body>(bodies);
            List<CollisionSkin> list = new List<CollisionSkin>();
            lock (skins)
                foreach (CollisionSkin skin in skins)
                    if (skin.Owner != null && inWorld.Contains(skin.Owner) && skin.primitives.Count > 0)
                        list.Add(skin);

            List<Contact> contacts = new List<Contact>();
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                {
                    CollisionSkin a = list[i], b = list[j];
                    if (!a.Owner.IsMoving && !b.Owner.IsMoving)
                        continue;
                    // Contact normals push a away from b, so the ground is always b.
                    if (a.primitives[0] is Heightmap) { CollisionSkin t = a; a = b; b = t; }
                    contacts.Clear();
                    Collide(a, b, contacts);
                    if (contacts.Count > 0)
                        Respond(a, b, contacts);
                }
        }

        static void Respond(CollisionSkin a, CollisionSkin b, List<Contact> contacts)
        {
            Body bodyA = a.Owner, bodyB = b.Owner;
            bool wakeA = !bodyA.IsActive && !bodyA.Immovable, wakeB = !bodyB.IsActive && !bodyB.Immovable;
            if (wakeA) bodyA.SetActive();
            if (wakeB) bodyB.SetActive();

            bool accept = a.RunCallbacks(b);
            accept &= b.RunCallbacks(a);
            if (!accept)
            {
                if (wakeA && bodyA.IsActive) bodyA.SetInactive();
                if (wakeB && bodyB.IsActive) bodyB.SetInactive();
                return;
            }

            float invMassA = bodyA.InverseMass, invMassB = bodyB.InverseMass;
            if (invMassA + invMassB <= 0)
                return;
            Contact deepest = contacts[0];
            foreach (Contact c in contacts)
            {
                if (c.Depth > deepest.Depth) deepest = c;
                Vector3 ra = c.Point - bodyA.Position, rb = c.Point - bodyB.Position;
                Vector3 relative = bodyA.Velocity + Vector3.Cross(bodyA.AngularVelocity, ra)
                    - bodyB.Velocity - Vector3.Cross(bodyB.AngularVelocity, rb);
                float normalSpeed = Vector3.Dot(relative, c.Normal);
                if (normalSpeed >= 0)
                    continue;
                float j = -(1 + restitution) * normalSpeed / EffectiveMass(bodyA, bodyB, ra, rb, c.Normal);
                ApplyImpulse(bodyA, bodyB, ra, rb, j * c.Normal);

                Vector3 tangent = relative - normalSpeed * c.Normal;
                float slide = tangent.Length();
                if (slide > 1e-4f)
                {
                    tangent /= slide;
                    float jt = Math.Min(slide / EffectiveMass(bodyA, bodyB, ra, rb, tangent), friction * j);
                    ApplyImpulse(bodyA, bodyB, ra, rb, -jt * tangent);
                }
            }

            float correction = Math.Max(deepest.Depth - slop, 0) / (invMassA + invMassB);
            bodyA.Position += deepest.Normal * correction * invMassA;
            bodyB.Position -= deepest.Normal * correction * invMassB;
        }

        static float EffectiveMass(Body a, Body b, Vector3 ra, Vector3 rb, Vector3 n)
        {
            return a.InverseMass + b.InverseMass
                + Vector3.Dot(n, Vector3.Cross(a.ApplyInverseInertia(Vector3.Cross(ra, n)), ra))
                + Vector3.Dot(n, Vector3.Cross(b.ApplyInverseInertia(Vector3.Cross(rb, n)), rb));
        }

        static void ApplyImpulse(Body a, Body b, Vector3 ra, Vector3 rb, Vector3 impulse)
        {
            a.Velocity += impulse * a.InverseMass;
            a.AngularVelocity += a.ApplyInverseInertia(Vector3.Cross(ra, impulse));
            b.Velocity -= impulse * b.InverseMass;
            b.AngularVelocity -= b.ApplyInverseInertia(Vector3.Cross(rb, impulse));
        }

        static void Collide(CollisionSkin a, CollisionSkin b, List<Contact> contacts)
        {
            Primitive pa = a.primitives[0], pb = b.primitives[0];
            Body ba = a.Owner, bb = b.Owner;
            Heightmap ground = pb as Heightmap;
            if (ground != null)
            {
                if (ground.heights == null || pa is Heightmap)
                    return;
                if (pa is Sphere)
                    PointOnGround(ground, ba.Position, ((Sphere)pa).radius, contacts);
                else
                    foreach (Vector3 corner in Corners((Box)pa, ba))
                        PointOnGround(ground, corner, 0, contacts);
                return;
            }
            if (Vector3.Distance(ba.Position, bb.Position) > pa.Radius + pb.Radius)
                return;
            if (pa is Sphere && pb is Sphere)
                SphereSphere(ba.Position, ((Sphere)pa).radius, bb.Position, ((Sphere)pb).radius, contacts);
            else if (pa is Sphere)
                SphereBox(ba.Position, ((Sphere)pa).radius, (Box)pb, bb, 1, contacts);
            else if (pb is Sphere)
                SphereBox(bb.Position, ((Sphere)pb).radius, (Box)pa, ba, -1, contacts);
            else
            {
                // Box against box: the smaller box is taken as a row of spheres along its long
                // side and each is tested against the other box.
                Box boxA = (Box)pa, boxB = (Box)pb;
                // JigLibX tests two boxes exactly against each other's faces and edges; this
                // sphere chain only approximates the smaller box. For the 4 x 0.8 x 2.2 chassis
                // the chain is two spheres of radius 1.1 at -0.9 and +0.9 along X, so it reaches
                // 1.1 above and below the chassis centre, where the box itself reaches only 0.4.
                Vector3 sa = boxA.SideLengths, sb = boxB.SideLengths;
                bool aSmaller = sa.X * sa.Y * sa.Z <= sb.X * sb.Y * sb.Z;
                Box small = aSmaller ? boxA : boxB;
                Body smallBody = aSmaller ? ba : bb;
                float sign = aSmaller ? 1 : -1;
                foreach (Vector4 sphere in SpheresOf(small, smallBody))
                    SphereBox(new Vector3(sphere.X, sphere.Y, sphere.Z), sphere.W, aSmaller ? boxB : boxA, aSmaller ? bb : ba, sign, contacts);
            }
        }

        static void PointOnGround(Heightmap ground, Vector3 point, float radius, List<Contact> contacts)
        {
            float height = ground.GetHeight(point.X, point.Z);
            if (point.Y - radius >= height)
                return;
            Vector3 normal = ground.GetNormal(point.X, point.Z);
            contacts.Add(new Contact
            {
                Point = new Vector3(point.X, height, point.Z),
                Normal = normal,
                Depth = (height - point.Y + radius) * normal.Y
            });
        }

        static void SphereSphere(Vector3 ca, float ra, Vector3 cb, float rb, List<Contact> contacts)
        {
            Vector3 d = ca - cb;
            float distance = d.Length();
            if (distance >= ra + rb)
                return;
            Vector3 normal = distance > 1e-5f ? d / distance : Vector3.Up;
            contacts.Add(new Contact { Point = cb + normal * rb, Normal = normal, Depth = ra + rb - distance });
        }

        /// <summary>sign 1: the sphere belongs to skin a; -1: the box does.</summary>
        static void SphereBox(Vector3 centre, float radius, Box box, Body boxBody, float sign, List<Contact> contacts)
        {
            Matrix orientation = boxBody.Orientation;
            Vector3 half = box.SideLengths * 0.5f;
            Vector3 local = Vector3.Transform(centre - boxBody.Position, Matrix.Transpose(orientation));
            Vector3 closest = Vector3.Clamp(local, -half, half);
            Vector3 normal;
            float depth;
            if (closest != local)
            {
                Vector3 d = local - closest;
                float distance = d.Length();
                if (distance >= radius)
                    return;
                normal = d / distance;
                depth = radius - distance;
            }
            else
            {
                // The centre is inside: leave through the nearest face.
                Vector3 gap = half - new Vector3(Math.Abs(local.X), Math.Abs(local.Y), Math.Abs(local.Z));
                if (gap.X <= gap.Y && gap.X <= gap.Z) normal = new Vector3(Math.Sign(local.X) >= 0 ? 1 : -1, 0, 0);
                else if (gap.Y <= gap.Z) normal = new Vector3(0, Math.Sign(local.Y) >= 0 ? 1 : -1, 0);
                else normal = new Vector3(0, 0, Math.Sign(local.Z) >= 0 ? 1 : -1);
                depth = radius + Math.Min(gap.X, Math.Min(gap.Y, gap.Z));
            }
            normal = Vector3.TransformNormal(normal, orientation);
            Vector3 point = boxBody.Position + Vector3.TransformNormal(closest, orientation);
            contacts.Add(new Contact { Point = point, Normal = normal * sign, Depth = depth });
        }

        static IEnumerable<Vector3> Corners(Box box, Body body)
        {
            Vector3 half = box.SideLengths * 0.5f;
            for (int i = 0; i < 8; i++)
                yield return body.Position + Vector3.TransformNormal(
                    new Vector3((i & 1) == 0 ? -half.X : half.X, (i & 2) == 0 ? -half.Y : half.Y, (i & 4) == 0 ? -half.Z : half.Z),
                    body.Orientation);
        }

        /// <summary>Spheres (centre in XYZ, radius in W) covering a box along its longest side.</summary>
        static IEnumerable<Vector4> SpheresOf(Box box, Body body)
        {
            Vector3 half = box.SideLengths * 0.5f;
            Vector3 axis = half.X >= half.Y && half.X >= half.Z ? Vector3.UnitX : half.Y >= half.Z ? Vector3.UnitY : Vector3.UnitZ;
            float length = Vector3.Dot(half, axis);
            Vector3 rest = half - axis * length;
            float radius = Math.Max(rest.X, Math.Max(rest.Y, rest.Z));
            int count = Math.Max(1, (int)Math.Ceiling(length / Math.Max(radius, 0.01f)));
            for (int i = 0; i < count; i++)
            {
                float along = count == 1 ? 0 : -length + radius + (2 * length - 2 * radius) * i / (count - 1);
                Vector3 centre = body.Position + Vector3.TransformNormal(axis * along, body.Orientation);
                yield return new Vector4(centre, radius);
            }
        }
    }
}
