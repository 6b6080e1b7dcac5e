using Microsoft.Xna.Framework;

namespace Xbox360Game1
{
    /// <summary>
    /// Terrain heights, normals and shade on a grid whose origin is world (0,0,0): the grid point
    /// x,z lies at world (x * scale, z * scale).
    /// </summary>
    public class HeightMapInfo
    {
        public float[,] heights;
        public Vector3[,] normals;
        public float[,] shade;
        private float scale;

        public HeightMapInfo(float[,] heights, Vector3[,] normals, float[,] shade, float scale)
        {
            this.heights = heights;
            this.normals = normals;
            this.shade = shade;
            this.scale = scale;
        }

        /// <summary>
        /// True where a height can be read between four grid points.
        /// </summary>
        public bool IsOnHeightmap(Vector3 position)
        {
            float x = position.X / scale, z = position.Z / scale;
            return x >= 0 && z >= 0 && x < heights.GetLength(0) - 1 && z < heights.GetLength(1) - 1;
        }

        /// <summary>
        /// Height between the grid points, interpolated from the four around the position. Off the
        /// map the nearest edge is used.
        /// </summary>
        public float GetHeight(Vector3 position)
        {
            float x = MathHelper.Clamp(position.X / scale, 0, heights.GetLength(0) - 1.001f);
            float z = MathHelper.Clamp(position.Z / scale, 0, heights.GetLength(1) - 1.001f);
            int ix = (int)x, iz = (int)z;
            float fx = x - ix, fz = z - iz;
            return MathHelper.Lerp(MathHelper.Lerp(heights[ix, iz], heights[ix + 1, iz], fx),
                MathHelper.Lerp(heights[ix, iz + 1], heights[ix + 1, iz + 1], fx), fz);
        }

        /// <summary>
        /// The stored normal is the terrain's own, whose Z runs the other way from the world's.
        /// </summary>
        public void GetHeightAndNormal(Vector3 position, out float height, out Vector3 normal)
        {
            height = GetHeight(position);
            int x = (int)MathHelper.Clamp(position.X / scale, 0, normals.GetLength(0) - 1);
            int z = (int)MathHelper.Clamp(position.Z / scale, 0, normals.GetLength(1) - 1);
            normal = normals[x, z];
        }

        public void Unload()
        {
            heights = null;
            normals = null;
            shade = null;
        }
    }
}
