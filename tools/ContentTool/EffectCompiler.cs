/*
 * Compiles a line-based effect description into a binary effect in two passes. The first pass
 * collects parameters, techniques and shaders, gathering each shader body until a lone end line.
 * The second pass gives each shader a vec4 register for every number parameter its code names
 * (four for a matrix). It then writes constant buffers, shaders with generated GLSL, parameters
 * and techniques into a body, and finally puts a header with a hash of that body in front. Glsl
 * reads the same register assignment, so buffer offsets and GLSL array indices agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ContentTool
{
    /// <summary>
    /// Turns an .effect source into an MGFX effect for MonoGame's OpenGL profile.
    /// Source lines:
    ///   param NAME TYPE [values]      TYPE: float float2 float3 float4 matrix bool texture2d texture3d texturecube
    ///   technique NAME VERTEX PIXEL   one pass drawn with the two named shaders
    ///   vertex NAME ... end           GLSL with a main() that writes gl_Position, as the last function
    ///   pixel NAME ... end            GLSL that writes gl_FragColor
    ///   pixel NAME from OTHER A=B     a copy of shader OTHER with the word A replaced by B
    ///   attribute NAME SEMANTIC [GLSLTYPE]   inside a vertex shader, e.g. attribute inPos POSITION0 vec4
    /// A shader uses parameters by name: numbers and matrices come from the shader's uniform array,
    /// textures are samplers of the same name. Matrices are used as "row * matrix", as in HLSL.
    /// </summary>
    static class EffectCompiler
    {
        class Param
        {
            public string Name, Type;
            public float[] Values;
        }

        /// <summary>
        /// Used and Registers run in parallel: Registers[i] is the first vec4 slot of Used[i].
        /// CBuffer stays -1 for a shader with no number parameters.
        /// </summary>
        class Shader
        {
            public bool Vertex;
            public string Name, Code = "";
            public List<string[]> Attributes = new List<string[]>();
            public List<Param> Used = new List<Param>(), Samplers = new List<Param>();
            public List<int> Registers = new List<int>();
            public int RegisterCount, CBuffer = -1;
        }

        /// <summary>
        /// Attribute semantics are stored as their position in this list.
        /// </summary>
        static readonly string[] usages = { "POSITION", "COLOR", "TEXCOORD", "NORMAL", "BINORMAL", "TANGENT", "BLENDINDICES", "BLENDWEIGHT", "DEPTH", "FOG", "PSIZE" };

        public static byte[] Compile(string source)
        {
            List<Param> parameters = new List<Param>();
            List<string[]> techniques = new List<string[]>();
            List<Shader> shaders = new List<Shader>();
            Shader current = null;
            foreach (string raw in source.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                List<string> words = Program.Words(line);
                // Inside a shader block every line, blank ones included, is kept as code, except
                // attribute lines and the closing end.
                if (current != null)
                {
                    if (words.Count == 1 && words[0] == "end") current = null;
                    else if (words.Count >= 3 && words[0] == "attribute") current.Attributes.Add(words.ToArray());
                    else current.Code += line + "\n";
                    continue;
                }
                if (words.Count == 0) continue;
                // Values are optional; missing ones are filled in when the parameter is written.
                if (words[0] == "param")
                    parameters.Add(new Param { Name = words[1], Type = words[2], Values = words.Skip(3).Select(Program.F).ToArray() });
                else if (words[0] == "technique")
                    techniques.Add(words.Skip(1).ToArray());
                else if ((words[0] == "vertex" || words[0] == "pixel") && words.Count > 3 && words[2] == "from")
                {
                    // A copy of another shader with words replaced: from OTHER OLD=NEW ...
                    Shader other = shaders.Find(s => s.Name == words[3]);
                    // The source shader must appear earlier in the file; otherwise Find returns
                    // null and this line throws.
                    string copy = other.Code;
                    foreach (string swap in words.Skip(4))
                        copy = Regex.Replace(copy, @"\b" + swap.Split('=')[0] + @"\b", swap.Split('=')[1]);
                    // The copy shares the original's attribute list object rather than a copy of
                    // it.
                    shaders.Add(new Shader { Vertex = other.Vertex, Name = words[1], Code = copy, Attributes = other.Attributes });
                }
                else if (words[0] == "vertex" || words[0] == "pixel")
                    shaders.Add(current = new Shader { Vertex = words[0] == "vertex", Name = words[1] });
                else
                    throw new InvalidDataException("Unknown line: " + line);
            }

            // A parameter counts as used when its name appears as a whole word anywhere in the
            // code, comments included. Registers follow declaration order: a float3 and then a
            // matrix get slots 0 and 1–4, giving RegisterCount 5.
            foreach (Shader shader in shaders)
                foreach (Param p in parameters)
                    if (Regex.IsMatch(shader.Code, @"\b" + p.Name + @"\b"))
                    {
                        if (p.Type.StartsWith("texture")) shader.Samplers.Add(p);
                        else
                        {
                            shader.Used.Add(p);
                            shader.Registers.Add(shader.RegisterCount);
                            shader.RegisterCount += p.Type == "matrix" ? 4 : 1;
                        }
                    }

            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            // Buffer indices are assigned here and read when each shader is written below, so this
            // loop must come first. Shaders without number parameters get no buffer.
            List<Shader> withBuffer = shaders.Where(s => s.RegisterCount > 0).ToList();
            w.Write(withBuffer.Count);
            for (int c = 0; c < withBuffer.Count; c++)
            {
                Shader s = withBuffer[c];
                s.CBuffer = c;
                // The name matches the uniform array that Glsl declares for the shader.
                w.Write(Prefix(s) + "uniforms_vec4");
                // Sizes and offsets are in bytes, 16 per vec4 register, so 5 registers give 80
                // bytes.
                w.Write((short)(s.RegisterCount * 16));
                w.Write(s.Used.Count);
                for (int i = 0; i < s.Used.Count; i++)
                {
                    // A parameter is referred to by its index in the whole parameter list, not in
                    // the shader's own list.
                    w.Write(parameters.IndexOf(s.Used[i]));
                    w.Write((ushort)(s.Registers[i] * 16));
                }
            }

            w.Write(shaders.Count);
            foreach (Shader s in shaders)
            {
                byte[] glsl = Encoding.ASCII.GetBytes(Glsl(s));
                w.Write(s.Vertex);
                w.Write(glsl.Length);
                w.Write(glsl);
                w.Write((byte)s.Samplers.Count);
                for (int i = 0; i < s.Samplers.Count; i++)
                {
                    string type = s.Samplers[i].Type;
                    // Sampler kinds are 0 for 2D, 1 for cube and 2 for 3D. The sampler's position
                    // in this shader's list is written twice after the kind.
                    w.Write((byte)(type == "texturecube" ? 1 : type == "texture3d" ? 2 : 0));
                    w.Write((byte)i);
                    w.Write((byte)i);
                    w.Write(false);
                    w.Write(s.Samplers[i].Name);
                    w.Write((byte)parameters.IndexOf(s.Samplers[i]));
                }
                // A shader refers to at most one constant buffer: either a count of 1 and the
                // buffer's index, or 0.
                if (s.CBuffer >= 0) { w.Write((byte)1); w.Write((byte)s.CBuffer); }
                else w.Write((byte)0);
                w.Write((byte)s.Attributes.Count);
                foreach (string[] a in s.Attributes)
                {
                    // Splits a semantic such as TEXCOORD1 into the usage TEXCOORD, stored as its
                    // index in usages, and the number 1. A semantic without trailing digits makes
                    // int.Parse throw, and an unknown usage becomes 255, which is -1 cast to byte.
                    string usage = a[2].TrimEnd("0123456789".ToCharArray());
                    w.Write(a[1]);
                    w.Write((byte)Array.IndexOf(usages, usage));
                    w.Write((byte)int.Parse(a[2].Substring(usage.Length)));
                    w.Write((short)0);
                }
            }

            w.Write(parameters.Count);
            foreach (Param p in parameters)
            {
                // A float3 gives 1 row, 3 columns, class 1 and type 3. Float and bool give 1×1 and
                // class 0, a matrix gives 4×4 and class 2, and textures give 0×0 and class 3 with
                // no values written.
                int rows = p.Type == "matrix" ? 4 : p.Type.StartsWith("texture") ? 0 : 1;
                // The column count is the digit after float, so float4 gives 4.
                int columns = p.Type == "matrix" ? 4 : p.Type.StartsWith("texture") ? 0 : p.Type.StartsWith("float") && p.Type.Length > 5 ? p.Type[5] - '0' : 1;
                int cls = p.Type == "matrix" ? 2 : p.Type.StartsWith("texture") ? 3 : columns > 1 ? 1 : 0;
                int type = p.Type == "bool" ? 1 : p.Type == "texture2d" ? 7 : p.Type == "texture3d" ? 8 : p.Type == "texturecube" ? 9 : 3;
                w.Write((byte)cls);
                w.Write((byte)type);
                w.Write(p.Name);
                w.Write("");
                w.Write(0);
                w.Write((byte)rows);
                w.Write((byte)columns);
                w.Write(0);
                w.Write(0);
                for (int i = 0; i < rows * columns; i++)
                    w.Write(i < p.Values.Length ? p.Values[i] : p.Type == "matrix" && i % 5 == 0 ? 1f : 0f);
            }

            w.Write(techniques.Count);
            foreach (string[] t in techniques)
            {
                // Each technique has a single pass, P0, drawn with the named vertex and pixel
                // shaders. A name with no shader of that kind is written as -1.
                w.Write(t[0]);
                w.Write(0);
                w.Write(1);
                w.Write("P0");
                w.Write(0);
                w.Write(shaders.FindIndex(s => s.Vertex && s.Name == t[1]));
                w.Write(shaders.FindIndex(s => !s.Vertex && s.Name == t[2]));
                w.Write(false);
                w.Write(false);
                w.Write(false);
            }
            // The body ends with the same value that opens the header.
            w.Write(0x5846474D);
            w.Flush();

            byte[] code = body.ToArray();
            MemoryStream effect = new MemoryStream();
            BinaryWriter header = new BinaryWriter(effect);
            header.Write(0x5846474D);
            header.Write((byte)10);
            header.Write((byte)0);
            // The hash covers only the body and is written before it.
            header.Write(Hash(code));
            header.Write(code);
            return effect.ToArray();
        }

        static string Prefix(Shader s)
        {
            return s.Vertex ? "vs_" : "ps_";
        }

        /// <summary>The shader's GLSL: declarations of what it uses, then its own code.</summary>
        static string Glsl(Shader s)
        {
            StringBuilder b = new StringBuilder();
            // On OpenGL ES the default float precision must be declared; desktop GL skips this
            // block.
            b.Append("#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n");
            string array = Prefix(s) + "uniforms_vec4";
            if (s.RegisterCount > 0)
                b.Append("uniform vec4 " + array + "[" + s.RegisterCount + "];\n");
            for (int i = 0; i < s.Used.Count; i++)
            {
                string r = array + "[" + s.Registers[i] + "]";
                switch (s.Used[i].Type)
                {
                    case "matrix":
                        // A matrix spans four consecutive registers, and GLSL's mat4 takes each
                        // vec4 as one column.
                        b.AppendFormat("#define {0} mat4({1}[{2}], {1}[{3}], {1}[{4}], {1}[{5}])\n", s.Used[i].Name, array,
                            s.Registers[i], s.Registers[i] + 1, s.Registers[i] + 2, s.Registers[i] + 3);
                        break;
                    // A bool is stored as a float in x, so any nonzero value reads as true.
                    case "bool": b.AppendFormat("#define {0} ({1}.x != 0.0)\n", s.Used[i].Name, r); break;
                    case "float": b.AppendFormat("#define {0} {1}.x\n", s.Used[i].Name, r); break;
                    case "float2": b.AppendFormat("#define {0} {1}.xy\n", s.Used[i].Name, r); break;
                    case "float3": b.AppendFormat("#define {0} {1}.xyz\n", s.Used[i].Name, r); break;
                    // A float4, or any other number type, uses the whole register.
                    default: b.AppendFormat("#define {0} {1}\n", s.Used[i].Name, r); break;
                }
            }
            foreach (Param t in s.Samplers)
                b.Append("uniform " + (t.Type == "texturecube" ? "samplerCube " : t.Type == "texture3d" ? "sampler3D " : "sampler2D ") + t.Name + ";\n");
            // Pixel shaders need nothing more; vertex shaders also get posFixup, their attributes
            // and the clip-space fix-up.
            if (!s.Vertex)
                return b.Append(s.Code).ToString();

            b.Append("uniform vec4 posFixup;\n");
            foreach (string[] a in s.Attributes)
                b.Append("attribute " + (a.Length > 3 ? a[3] : "vec4") + " " + a[1] + ";\n");
            // MonoGame's fix-up for the OpenGL clip space ends main().
            int close = s.Code.LastIndexOf('}');
            b.Append(s.Code.Substring(0, close));
            // Scales y by posFixup.y, shifts x and y by posFixup.zw times w, and maps z from 0..w
            // to -w..w: z = 0 becomes -w and z = w stays w.
            b.Append("\tgl_Position.y = gl_Position.y * posFixup.y;\n\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n");
            return b.Append(s.Code.Substring(close)).ToString();
        }

        static int Hash(byte[] data)
        {
            unchecked
            {
                // An FNV-1a style hash: starting from a fixed seed, each byte is XORed in and the
                // result multiplied. Unchecked lets the product wrap.
                int h = (int)2166136261;
                foreach (byte d in data) h = (h ^ d) * 16777619;
                return h;
            }
        }
    }
}
