/*
 * Reads a text description of bones and shapes and passes the result to Xnb.Write as a model. Each
 * shape appends vertices of eight floats (position, normal, texture coordinate) to one list shared
 * by all meshes, and triangle indices to one shared index list. It records where its run starts
 * and how long it is. After parsing, the vertex buffer, the index buffer and one effect per mesh
 * become shared resources, and the model body refers to them by position: 1 and 2 for the buffers,
 * 3 + i for mesh i's effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace ContentTool
{
    /// <summary>
    /// Builds a Model from a .model source of bones and simple shapes.
    ///   bone NAME PARENT|- TX TY TZ [RX RY RZ]  rotations in degrees about X, then Y, then Z, then the move
    ///   box BONE SX SY SZ CX CY CZ R G B        a box of that size and centre in the bone's space
    ///   sphere BONE RADIUS R G B
    ///   skybox BONE SIZE                        a cube seen from inside
    ///   effect NAME                             every part uses Effects/NAME.effect, not a BasicEffect
    /// Every part has position, normal and texture coordinate (32 bytes); each shape is one mesh.
    /// </summary>
    static class ModelBuilder
    {
        /// <summary>
        /// Parent is an index into the bone list, or -1 for none.
        /// </summary>
        class Bone
        {
            public string Name;
            public int Parent;
            public Matrix4x4 Transform;
        }

        /// <summary>
        /// VertexOffset and StartIndex locate the mesh's run in the shared lists; its indices count
        /// from its own first vertex.
        /// </summary>
        class Mesh
        {
            public int Bone, VertexOffset, Vertices, StartIndex, Triangles;
            public Vector3 Colour, Centre;
            public float Radius;
        }

        public static void Build(string file, string effectsDir, string output)
        {
            List<Bone> bones = new List<Bone>();
            List<Mesh> meshes = new List<Mesh>();
            List<float> vertices = new List<float>();
            List<ushort> indices = new List<ushort>();
            byte[] effect = null;
            foreach (string line in File.ReadAllLines(file))
            {
                List<string> w = Program.Words(line);
                if (w.Count == 0) continue;
                // Reads word i as a number; a line with too few words throws.
                Func<int, float> f = i => Program.F(w[i]);
                switch (w[0])
                {
                    case "bone":
                        Matrix4x4 m = Matrix4x4.Identity;
                        // Give all three angles or none: a line of seven or eight words passes
                        // this check but then fails reading word 8.
                        if (w.Count > 6)
                            m = Matrix4x4.CreateRotationX(f(6) * MathF.PI / 180) * Matrix4x4.CreateRotationY(f(7) * MathF.PI / 180) * Matrix4x4.CreateRotationZ(f(8) * MathF.PI / 180);
                        m.Translation = new Vector3(f(3), f(4), f(5));
                        // A parent must be declared before its child. A dash or an unknown name
                        // gives -1, which is later written as 0, meaning no parent.
                        bones.Add(new Bone { Name = w[1], Parent = bones.FindIndex(b => b.Name == w[2]), Transform = m });
                        break;
                    case "effect":
                        // Only the last effect line counts. The closures below read effect at
                        // write time, so it covers every part, even those listed before it.
                        effect = EffectCompiler.Compile(File.ReadAllText(Path.Combine(effectsDir, w[1] + ".effect")));
                        break;
                    default:
                        // Eight floats per vertex make Count / 8 the next vertex number. The bone
                        // must already exist, or bones[m.Bone] fails when the file is written.
                        Mesh mesh = new Mesh { Bone = bones.FindIndex(b => b.Name == w[1]), VertexOffset = vertices.Count / 8, StartIndex = indices.Count };
                        if (w[0] == "box")
                        {
                            mesh.Centre = new Vector3(f(5), f(6), f(7));
                            // AddBox takes half extents.
                            AddBox(vertices, indices, mesh.VertexOffset, new Vector3(f(2), f(3), f(4)) * 0.5f, mesh.Centre, false);
                            mesh.Colour = new Vector3(f(8), f(9), f(10));
                            // The bounding radius is half the box diagonal: a 2×2×1 box gives 3 /
                            // 2 = 1.5.
                            mesh.Radius = new Vector3(f(2), f(3), f(4)).Length() * 0.5f;
                        }
                        else if (w[0] == "skybox")
                        {
                            AddBox(vertices, indices, mesh.VertexOffset, new Vector3(f(2)) * 0.5f, Vector3.Zero, true);
                            // The full size exceeds the cube's half diagonal, size · √3 / 2, so
                            // this sphere encloses it. Centre and Colour stay zero.
                            mesh.Radius = f(2);
                        }
                        else
                        {
                            AddSphere(vertices, indices, mesh.VertexOffset, f(2));
                            mesh.Colour = new Vector3(f(3), f(4), f(5));
                            mesh.Radius = f(2);
                        }
                        // The counts are how much the shared lists grew for this shape.
                        mesh.Vertices = vertices.Count / 8 - mesh.VertexOffset;
                        mesh.Triangles = (indices.Count - mesh.StartIndex) / 3;
                        meshes.Add(mesh);
                        break;
                }
            }

            List<Action<BinaryWriter>> shared = new List<Action<BinaryWriter>>();
            // The order of this list fixes the references each mesh writes below.
            shared.Add(x => WriteVertices(x, vertices));
            shared.Add(x =>
            {
                x.Write7BitEncodedInt(4);
                x.Write(true);
                // The byte length of the index data, two bytes per 16-bit index.
                x.Write(indices.Count * 2);
                foreach (ushort i in indices) x.Write(i);
            });
            foreach (Mesh mesh in meshes)
            {
                Mesh m = mesh;
                shared.Add(x =>
                {
                    // With an effect, each mesh gets its own copy of the same compiled bytes.
                    if (effect != null)
                    {
                        x.Write7BitEncodedInt(6);
                        x.Write(effect.Length);
                        x.Write(effect);
                        return;
                    }
                    x.Write7BitEncodedInt(5);
                    x.Write("");
                    WriteVector(x, m.Colour);
                    WriteVector(x, Vector3.Zero);
                    WriteVector(x, Vector3.Zero);
                    x.Write(16f);
                    x.Write(1f);
                    x.Write(false);
                });
            }

            Xnb.Write(output, new[] { "ModelReader", "StringReader", "VertexBufferReader", "IndexBufferReader", "BasicEffectReader", "EffectReader", "VertexDeclarationReader" }, w =>
            {
                // Type ids are 1-based positions in the reader list: 2 is StringReader for names,
                // 3 the vertex buffer, 5 BasicEffect, 6 Effect.
                w.Write7BitEncodedInt(1);
                w.Write((uint)bones.Count);
                foreach (Bone b in bones)
                {
                    w.Write7BitEncodedInt(2);
                    w.Write(b.Name);
                    WriteMatrix(w, b.Transform);
                }
                for (int i = 0; i < bones.Count; i++)
                {
                    // Bone references are 1-based, so a parent of -1 becomes 0.
                    w.Write((byte)(bones[i].Parent + 1));
                    List<int> children = new List<int>();
                    for (int c = 0; c < bones.Count; c++)
                        if (bones[c].Parent == i) children.Add(c);
                    w.Write((uint)children.Count);
                    foreach (int c in children) w.Write((byte)(c + 1));
                }
                w.Write(meshes.Count);
                for (int i = 0; i < meshes.Count; i++)
                {
                    Mesh m = meshes[i];
                    w.Write7BitEncodedInt(2);
                    w.Write(bones[m.Bone].Name);
                    w.Write((byte)(m.Bone + 1));
                    WriteVector(w, m.Centre);
                    w.Write(m.Radius);
                    w.Write7BitEncodedInt(0);
                    w.Write(1);
                    // One part, covering the mesh's own run of the shared buffers.
                    w.Write(m.VertexOffset);
                    w.Write(m.Vertices);
                    w.Write(m.StartIndex);
                    w.Write(m.Triangles);
                    w.Write7BitEncodedInt(0);
                    // Shared resource references: 1 is the vertex buffer, 2 the index buffer and 3
                    // + i this mesh's effect.
                    w.Write7BitEncodedInt(1);
                    w.Write7BitEncodedInt(2);
                    w.Write7BitEncodedInt(3 + i);
                }
                w.Write((byte)1);
                w.Write7BitEncodedInt(0);
            }, shared.ToArray());
        }

        static void WriteVertices(BinaryWriter x, List<float> vertices)
        {
            x.Write7BitEncodedInt(3);
            x.Write(32);
            x.Write(3);
            // Elements start at bytes 0, 12 and 24, matching the 3 + 3 + 2 floats of each vertex
            // and the 32-byte stride.
            int[][] elements = { new[] { 0, 2, 0, 0 }, new[] { 12, 2, 3, 0 }, new[] { 24, 1, 2, 0 } };
            foreach (int[] e in elements)
                foreach (int v in e) x.Write(v);
            x.Write((uint)(vertices.Count / 8));
            foreach (float v in vertices) x.Write(v);
        }

        static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        static void WriteMatrix(BinaryWriter w, Matrix4x4 m)
        {
            // Written row by row, from M11 to M44.
            foreach (float v in new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
                w.Write(v);
        }

        /// <summary>Six faces with outward normals; inward faces and normals for a sky box.</summary>
        static void AddBox(List<float> v, List<ushort> idx, int first, Vector3 half, Vector3 centre, bool inside)
        {
            Vector3[] normals = { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            foreach (Vector3 n in normals)
            {
                // u must not be parallel to n, so Y faces use X and the rest use Y. Together with
                // side it spans the face.
                Vector3 u = Math.Abs(n.Y) > 0.5f ? Vector3.UnitX : Vector3.UnitY;
                Vector3 side = Vector3.Cross(n, u);
                // Indices are relative to the mesh's first vertex.
                int start = v.Count / 8 - first;
                for (int c = 0; c < 4; c++)
                {
                    // Corners c = 0..3 go (-1,-1), (1,-1), (1,1), (-1,1) around the face, with
                    // texture coordinates (0,1), (1,1), (1,0), (0,0).
                    float a = c == 1 || c == 2 ? 1 : -1, b = c >= 2 ? 1 : -1;
                    // Multiplying by half scales each axis by its own half extent.
                    Vector3 p = centre + (n + side * a + u * b) * half;
                    Vector3 normal = inside ? -n : n;
                    v.AddRange(new[] { p.X, p.Y, p.Z, normal.X, normal.Y, normal.Z, (a + 1) / 2, (1 - b) / 2 });
                }
                // Counter-clockwise seen from the side the normal points to, which XNA culls.
                bool flip = Vector3.Dot(Vector3.Cross(side, u), n) > 0 ^ inside;
                // Since side = n × u and u is perpendicular to n, side × u is -n, so the dot
                // product is negative for every face and flip equals inside. Outer faces use 0,1,2
                // / 0,2,3 and the sky box the reverse.
                int[] order = flip ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
                foreach (int o in order) idx.Add((ushort)(start + o));
            }
        }

        static void AddSphere(List<float> v, List<ushort> idx, int first, float radius)
        {
            // Each sphere has 13 × 17 = 221 vertices and 12 × 16 × 2 = 384 triangles. The first
            // column repeats at the seam so texture u runs from 0 to 1.
            const int rings = 12, segments = 16;
            int start = v.Count / 8 - first;
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    float theta = MathF.PI * r / rings, phi = 2 * MathF.PI * s / segments;
                    // theta 0 is the top pole (y = 1). n is a unit vector, used as the normal and,
                    // scaled, as the position.
                    Vector3 n = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                    v.AddRange(new[] { n.X * radius, n.Y * radius, n.Z * radius, n.X, n.Y, n.Z, (float)s / segments, (float)r / rings });
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // a is a vertex on this ring, and b the vertex below it on the next ring,
                    // segments + 1 further on.
                    int a = start + r * (segments + 1) + s, b = a + segments + 1;
                    foreach (int o in new[] { a, a + 1, b, a + 1, b + 1, b }) idx.Add((ushort)o);
                }
        }
    }
}
