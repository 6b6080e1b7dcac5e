// Stand-in for JigLibX.Geometry (part of the JigLibX physics engine, which is not rebuilt here):
// the three shapes the game's bodies use - box, sphere and a heightmap ground.
using System;
using Microsoft.Xna.Framework;

namespace JigLibX.Geometry
{
    public abstract class Primitive
    {
        /// <summary>Inertia about the shape's own axes for the given mass.</summary>
        public abstract Vector3 Inertia(float mass);
        public abstract float Radius { get; }
    }

    public class Box : Primitive
    {
        public Vector3 SideLengths;

        public Box(Vector3 sideLengths)
        {
            SideLengths = sideLengths;
        }

        public override Vector3 Inertia(float mass)
        {
            Vector3 s = SideLengths * SideLengths;
            return mass / 12f * new Vector3(s.Y + s.Z, s.X + s.Z, s.X + s.Y);
        }

        public override float Radius
        {
            get { return SideLengths.Length() * 0.5f; }
        }
    }

    public class Sphere : Primitive
    {
        public float radius;

        public Sphere(float radius)
        {
            this.radius = radius;
        }

        public override Vector3 Inertia(float mass)
        {
            return Vector3.One * 0.4f * mass * radius * radius;
        }

        public override float Radius
        {
            get { return radius; }
        }
    }

    /// <summary>
    /// Ground heights on a 1-unit grid: world (X, Z) is heights[X, Z]. Points off the grid take
    /// the height of the nearest edge.
    /// </summary>
    public class Heightmap : Primitive
    {
        public float[,] heights;
        public Vector3[,] normals;

        public Heightmap(float[,] heights, Vector3[,] normals)
        {
            this.heights = heights;
            this.normals = normals;
        }

        public override Vector3 Inertia(float mass)
        {
            return Vector3.One * mass;
        }

        public override float Radius
        {
            get { return float.MaxValue; }
        }

        public float GetHeight(float x, float z)
        {
            float[,] h = heights;
            int w = h.GetLength(0), l = h.GetLength(1);
            x = MathHelper.Clamp(x, 0, w - 1.001f);
            z = MathHelper.Clamp(z, 0, l - 1.001f);
            int ix = (int)x, iz = (int)z;
            float fx = x - ix, fz = z - iz;
            return MathHelper.Lerp(MathHelper.Lerp(h[ix, iz], h[ix + 1, iz], fx),
                MathHelper.Lerp(h[ix, iz + 1], h[ix + 1, iz + 1], fx), fz);
        }

        public Vector3 GetNormal(float x, float z)
        {
            float dx = GetHeight(x + 0.5f, z) - GetHeight(x - 0.5f, z);
            float dz = GetHeight(x, z + 0.5f) - GetHeight(x, z - 0.5f);
            return Vector3.Normalize(new Vector3(-dx, 1, -dz));
        }
    }
}
