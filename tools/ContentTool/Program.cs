// The project's own content tool. MonoGame's content builder cannot build effects (it needs a
// Windows shader compiler), models (its Assimp library does not load everywhere), XACT projects
// or songs on these machines, so this tool writes the files MonoGame reads for those, from the
// plain text sources in Content/:
//   Effects/*.effect  -> Effects/<name>.xnb    (MGFX, OpenGL profile, GLSL shaders)
//   Models/*.model, Skybox/*.model -> <dir>/<name>.xnb (Model)
//   Audio/xact.txt    -> the XACT engine settings, wave bank and sound bank it names
//   Audio/*.ogg       -> Audio/<name>.xnb (Song) beside a copy of the .ogg
//   Textures/*.volume -> Textures/<name>.xnb (Texture3D of random noise, "size N" cells a side)
// The formats are those MonoGame's readers expect. Usage: ContentTool <sourceDir> <outputDir>
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            string source = args[0], output = args[1];
            foreach (string file in Directory.GetFiles(Path.Combine(source, "Effects"), "*.effect"))
                Xnb.WriteEffect(Out(output, "Effects", file), EffectCompiler.Compile(File.ReadAllText(file)));
            foreach (string dir in new[] { "Models", "Skybox" })
                foreach (string file in Directory.GetFiles(Path.Combine(source, dir), "*.model"))
                    ModelBuilder.Build(file, Path.Combine(source, "Effects"), Out(output, dir, file));
            Xact.Build(Path.Combine(source, "Audio", "xact.txt"), Path.Combine(output, "Audio"));
            foreach (string file in Directory.GetFiles(Path.Combine(source, "Audio"), "*.ogg"))
            {
                File.Copy(file, Path.Combine(output, "Audio", Path.GetFileName(file)), true);
                Xnb.WriteSong(Out(output, "Audio", file), Path.GetFileName(file), SongDuration(file));
            }
            foreach (string file in Directory.GetFiles(Path.Combine(source, "Textures"), "*.volume"))
                Xnb.WriteNoiseVolume(Out(output, "Textures", file), int.Parse(Array.Find(File.ReadAllLines(file), l => Words(l).Count > 1).Split(" ")[1]));
            return 0;
        }

        static string Out(string output, string dir, string sourceFile)
        {
            Directory.CreateDirectory(Path.Combine(output, dir));
            return Path.Combine(output, dir, Path.GetFileNameWithoutExtension(sourceFile) + ".xnb");
        }

        static int SongDuration(string file)
        {
            using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(file))
                return (int)reader.TotalTime.TotalMilliseconds;
        }

        /// <summary>Splits a source line into words; # starts a comment, quotes group words.</summary>
        public static List<string> Words(string line)
        {
            List<string> words = new List<string>();
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            for (int i = 0; i < line.Length;)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                int end;
                if (line[i] == '"') { end = line.IndexOf('"', i + 1); words.Add(line.Substring(i + 1, end - i - 1)); end++; }
                else { end = i; while (end < line.Length && !char.IsWhiteSpace(line[end])) end++; words.Add(line.Substring(i, end - i)); }
                i = end;
            }
            return words;
        }

        public static float F(string s)
        {
            return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>XNB container (format version 5, DesktopGL, uncompressed).</summary>
    static class Xnb
    {
        const string ns = "Microsoft.Xna.Framework.Content.";

        public static void Write(string path, string[] readers, Action<BinaryWriter> primary, params Action<BinaryWriter>[] shared)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            w.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                w.Write(ns + reader + ", MonoGame.Framework");
                w.Write(0);
            }
            w.Write7BitEncodedInt(shared.Length);
            primary(w);
            foreach (Action<BinaryWriter> resource in shared)
                resource(w);
            w.Flush();

            using (BinaryWriter file = new BinaryWriter(File.Create(path)))
            {
                file.Write(new[] { (byte)'X', (byte)'N', (byte)'B', (byte)'d', (byte)5, (byte)1 });
                file.Write((int)body.Length + 10);
                file.Write(body.ToArray());
            }
        }

        public static void WriteEffect(string path, byte[] mgfx)
        {
            Write(path, new[] { "EffectReader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(mgfx.Length);
                w.Write(mgfx);
            });
        }

        public static void WriteNoiseVolume(string path, int size)
        {
            byte[] cells = new byte[size * size * size * 4];
            new Random(size).NextBytes(cells);
            Write(path, new[] { "Texture3DReader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                foreach (int v in new[] { 0, size, size, size, 1, cells.Length }) w.Write(v);
                w.Write(cells);
            });
        }

        public static void WriteSong(string path, string oggFile, int durationMs)
        {
            Write(path, new[] { "SongReader", "Int32Reader" }, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(oggFile);
                w.Write7BitEncodedInt(2);
                w.Write(durationMs);
            });
        }
    }
}
