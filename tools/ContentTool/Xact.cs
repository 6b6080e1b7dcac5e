/*
 * Builds the XACT engine, wave bank and sound bank files from a line-based text description. Build
 * sorts each line by its first word into lists, then writes the engine file first because it
 * returns each curve's file position, which the sound bank embeds in cues that use a curve. Waves
 * are synthesized as 16-bit mono PCM and stored back to back in the wave bank. The sound bank
 * names the wave bank and refers to waves by their position in the wave list. Offset tables are
 * written as zeros and filled in by Patch once each section's position is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ContentTool
{
    /// <summary>
    /// Writes the three XACT files (engine settings .xgs, wave bank .xwb, sound bank .xsb) from a
    /// text description. Every wave is a generated tone or noise, 16-bit mono PCM.
    ///   engine FILE | wavebank FILE NAME | soundbank FILE
    ///   category NAME
    ///   variable NAME cue|global public|- MIN MAX INITIAL
    ///   curve NAME VARIABLE pitch|volume X Y [X Y ...]
    ///   wave NAME HERTZ SECONDS VOLUME [noise]
    ///   cue NAME WAVE [loop] [curve CURVE]
    /// </summary>
    static class Xact
    {
        /// <summary>
        /// Sample rate for every generated wave. It also goes into the wave bank's packed format
        /// word.
        /// </summary>
        const int rate = 22050;
        /// <summary>
        /// The byte written for every category, sound and clip volume.
        /// </summary>
        const byte zeroDecibels = 0xB4;

        public static void Build(string source, string outputDir)
        {
            Directory.CreateDirectory(outputDir);
            // These stay null unless their lines appear. Path.Combine then throws
            // ArgumentNullException when the files are written.
            string engine = null, waveBankFile = null, waveBankName = null, soundBankFile = null;
            List<string> categories = new List<string>();
            List<string[]> variables = new List<string[]>(), curves = new List<string[]>(), waves = new List<string[]>(), cues = new List<string[]>();
            foreach (string line in File.ReadAllLines(source))
            {
                List<string> w = Program.Words(line);
                if (w.Count == 0) continue;
                // The arguments after the keyword. A line with too few words throws
                // IndexOutOfRangeException when an argument is read here or later.
                string[] rest = w.Skip(1).ToArray();
                switch (w[0])
                {
                    case "engine": engine = rest[0]; break;
                    case "wavebank": waveBankFile = rest[0]; waveBankName = rest[1]; break;
                    case "soundbank": soundBankFile = rest[0]; break;
                    case "category": categories.Add(rest[0]); break;
                    case "variable": variables.Add(rest); break;
                    case "curve": curves.Add(rest); break;
                    case "wave": waves.Add(rest); break;
                    case "cue": cues.Add(rest); break;
                    default: throw new InvalidDataException("Unknown line: " + line);
                }
            }
            // The engine must be written before the sound bank, since cues store the curve offsets
            // it returns.
            uint[] curveOffsets = WriteEngine(Path.Combine(outputDir, engine), categories, variables, curves);
            WriteWaveBank(Path.Combine(outputDir, waveBankFile), waveBankName, waves);
            WriteSoundBank(Path.Combine(outputDir, soundBankFile), waveBankName, waves, cues, curves, curveOffsets);
        }

        /// <summary>
        /// Writes the 4-byte magic and fixed fields, 19 bytes in all. Only the version differs
        /// between the engine (42) and the sound bank (43).
        /// </summary>
        static void Header(BinaryWriter w, string magic, ushort version)
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write((ushort)0);
            w.Write(version);
            w.Write((ushort)0);
            w.Write(0u);
            w.Write(0u);
            w.Write((byte)1);
        }

        /// <summary>
        /// Restores the position afterwards, so writing continues after the section that was just
        /// started.
        /// </summary>
        static void Patch(BinaryWriter w, long at, uint value)
        {
            long here = w.BaseStream.Position;
            w.BaseStream.Position = at;
            w.Write(value);
            w.BaseStream.Position = here;
        }

        /// <returns>Where each curve starts in the file; the sound bank refers to curves by it.</returns>
        static uint[] WriteEngine(string path, List<string> categories, List<string[]> variables, List<string[]> curves)
        {
            // Absolute byte positions in the engine file.
            uint[] offsets = new uint[curves.Count];
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                Header(w, "XGSF", 42);
                foreach (int n in new[] { categories.Count, variables.Count, 0x16, 0x16, curves.Count, 0, 0 })
                    w.Write((ushort)n);
                // Eleven zeroed offsets. Only the slots at +0, +4, +24, +28 and +32 are patched;
                // the rest stay zero.
                long table = w.BaseStream.Position;
                for (int i = 0; i < 11; i++) w.Write(0u);

                Patch(w, table, (uint)w.BaseStream.Position);
                foreach (string c in categories)
                {
                    // Every category gets the same fixed 11-byte record. Names follow later in a
                    // separate list in the same order.
                    w.Write((byte)0xFF);
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((byte)0);
                    w.Write((ushort)0);
                    w.Write(zeroDecibels);
                    w.Write((byte)2);
                }
                Patch(w, table + 4, (uint)w.BaseStream.Position);
                foreach (string[] v in variables)
                {
                    // For example, "cue public" gives 5 and "global -" gives 0.
                    w.Write((byte)((v[1] == "cue" ? 4 : 0) | (v[2] == "public" ? 1 : 0)));
                    // Written as INITIAL, MIN, MAX, which is v[5], v[3], v[4] of the source order
                    // MIN MAX INITIAL.
                    w.Write(Program.F(v[5]));
                    w.Write(Program.F(v[3]));
                    w.Write(Program.F(v[4]));
                }
                Patch(w, table + 24, (uint)w.BaseStream.Position);
                foreach (string c in categories) w.Write(Encoding.ASCII.GetBytes(c + "\0"));
                Patch(w, table + 28, (uint)w.BaseStream.Position);
                foreach (string[] v in variables) w.Write(Encoding.ASCII.GetBytes(v[0] + "\0"));
                Patch(w, table + 32, (uint)w.BaseStream.Position);
                for (int i = 0; i < curves.Count; i++)
                {
                    string[] c = curves[i];
                    offsets[i] = (uint)w.BaseStream.Position;
                    // An unknown variable name gives -1, which is stored as 65535.
                    w.Write((ushort)variables.FindIndex(v => v[0] == c[1]));
                    // For example, "curve P Speed pitch 0 0 1 2" leaves 7 arguments, giving
                    // (7-3)/2 = 2 points. A trailing unpaired number is dropped by the loop below.
                    w.Write((byte)((c.Length - 3) / 2));
                    // Any kind other than "pitch" is stored as 0.
                    w.Write((ushort)(c[2] == "pitch" ? 1 : 0));
                    for (int p = 3; p + 1 < c.Length; p += 2)
                    {
                        w.Write(Program.F(c[p]));
                        w.Write(Program.F(c[p + 1]));
                        w.Write((byte)0);
                    }
                }
            }
            return offsets;
        }

        static byte[] Samples(string[] wave)
        {
            float hertz = Program.F(wave[1]), seconds = Program.F(wave[2]), volume = Program.F(wave[3]);
            bool noise = wave.Length > 4 && wave[4] == "noise";
            // Truncated, so 0.5 s gives 11025 samples and 22050 bytes.
            int count = (int)(seconds * rate);
            // The seed depends only on the name length and the whole hertz, so rebuilding the same
            // description reproduces the same noise.
            Random random = new Random(wave[0].Length * 7919 + (int)hertz);
            byte[] data = new byte[count * 2];
            float smooth = 0;
            for (int i = 0; i < count; i++)
            {
                // Short fades at both ends keep the tone from clicking.
                float fade = Math.Min(1, Math.Min(i, count - i) / (rate * 0.01f));
                float value;
                if (noise)
                {
                    // One-pole low-pass: smooth moves toward a new random value by hertz/rate,
                    // capped at 1. For example, 2205 Hz moves it 0.1 of the way. The result is
                    // multiplied by 3 to make up for the level the smoothing loses.
                    smooth += ((float)random.NextDouble() * 2 - 1 - smooth) * Math.Min(1, hertz / rate);
                    value = smooth * 3;
                }
                else
                    value = (float)Math.Sin(2 * Math.PI * hertz * i / rate);
                // Clamping after volume and fade keeps the cast within short range. The two bytes
                // are stored low byte first.
                short s = (short)(Math.Clamp(value * volume * fade, -1, 1) * short.MaxValue);
                data[i * 2] = (byte)s;
                data[i * 2 + 1] = (byte)(s >> 8);
            }
            return data;
        }

        static void WriteWaveBank(string path, string name, List<string[]> waves)
        {
            List<byte[]> data = waves.Select(Samples).ToList();
            // The header is the magic, two ints and ten segment ints (52 bytes). The bank data is
            // two ints, a 64-byte name and three ints (84 bytes).
            const int headerSize = 52, bankSize = 84;
            // Entries start at 136 and take 24 bytes each, so two waves put the sample data at
            // 184.
            int entries = headerSize + bankSize, play = entries + waves.Count * 24;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("WBND"));
                w.Write(46);
                w.Write(44);
                // Offset and length pairs for the bank data, the entries, two empty segments and
                // the sample data.
                int[] segments = { headerSize, bankSize, entries, waves.Count * 24, 0, 0, 0, 0, play, data.Sum(d => d.Length) };
                foreach (int s in segments) w.Write(s);
                w.Write(0);
                w.Write(waves.Count);
                byte[] bankName = new byte[64];
                // A name longer than 64 bytes makes CopyTo throw ArgumentException.
                Encoding.ASCII.GetBytes(name).CopyTo(bankName, 0);
                w.Write(bankName);
                w.Write(24);
                w.Write(0);
                w.Write(4);
                int offset = 0;
                foreach (byte[] d in data)
                {
                    // 16-bit PCM, one channel, block alignment 2.
                    w.Write((d.Length / 2) << 4);
                    // 22050 needs 15 bits, so it fits in bits 5 to 22 below the alignment field.
                    w.Write((1 << 2) | (rate << 5) | (2 << 23) | (1 << 31));
                    // Relative to the start of the sample data, which follows the entries
                    // directly.
                    w.Write(offset);
                    w.Write(d.Length);
                    w.Write(0);
                    w.Write(0);
                    offset += d.Length;
                }
                foreach (byte[] d in data) w.Write(d);
            }
        }

        /// <summary>Every cue plays one sound of one clip with one play-wave event.</summary>
        static void WriteSoundBank(string path, string waveBankName, List<string[]> waves, List<string[]> cues, List<string[]> curves, uint[] curveOffsets)
        {
            // Cue names are joined by NUL bytes with a final NUL, in cue order.
            byte[] names = Encoding.ASCII.GetBytes(string.Join("\0", cues.Select(c => c[0])) + "\0");
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                Header(w, "SDBK", 43);
                w.Write((ushort)cues.Count);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write((ushort)cues.Count);
                w.Write((byte)1);
                w.Write((ushort)cues.Count);
                w.Write((ushort)names.Length);
                w.Write((ushort)0);
                // Ten zeroed offsets. Slots +0 (cues), +8 (names) and +24 (wave bank names) are
                // patched below.
                long table = w.BaseStream.Position;
                for (int i = 0; i < 10; i++) w.Write(0u);

                Patch(w, table + 24, (uint)w.BaseStream.Position);
                byte[] bankName = new byte[64];
                Encoding.ASCII.GetBytes(waveBankName).CopyTo(bankName, 0);
                w.Write(bankName);
                Patch(w, table + 8, (uint)w.BaseStream.Position);
                w.Write(names);

                Patch(w, table, (uint)w.BaseStream.Position);
                // Each cue entry is 5 bytes: a flag byte, then a sound offset that the next loop
                // patches at i*5+1.
                long cueTable = w.BaseStream.Position;
                foreach (string[] c in cues)
                {
                    w.Write((byte)4);
                    w.Write(0u);
                }
                for (int i = 0; i < cues.Count; i++)
                {
                    string[] c = cues[i];
                    // Index 0 is the cue name, so only a later "curve" word counts.
                    int curveAt = Array.IndexOf(c, "curve");
                    Patch(w, cueTable + i * 5 + 1, (uint)w.BaseStream.Position);
                    // With a curve, the sound gets an extra block of 7 bytes below: a ushort
                    // length, a count byte and a 4-byte curve offset.
                    w.Write((byte)(curveAt > 0 ? 0x03 : 0x01));
                    w.Write((ushort)0);
                    w.Write(zeroDecibels);
                    w.Write((short)0);
                    w.Write((byte)0);
                    w.Write((ushort)0);
                    w.Write((byte)1);
                    if (curveAt > 0)
                    {
                        w.Write((ushort)7);
                        w.Write((byte)1);
                        // An unknown curve name gives -1, and indexing curveOffsets then throws
                        // IndexOutOfRangeException.
                        w.Write(curveOffsets[curves.FindIndex(r => r[0] == c[curveAt + 1])]);
                    }
                    w.Write(zeroDecibels);
                    // Points to the event that begins after this uint and the next two ushorts.
                    w.Write((uint)(w.BaseStream.Position + 8));
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((byte)1);
                    w.Write(1u);
                    w.Write((ushort)0);
                    w.Write((byte)0);
                    w.Write((byte)0);
                    // A missing wave name gives -1, which is stored as 65535.
                    w.Write((ushort)waves.FindIndex(v => v[0] == c[1]));
                    w.Write((byte)0);
                    // Contains checks every word of the cue, so any word "loop" sets 255.
                    w.Write((byte)(c.Contains("loop") ? 255 : 0));
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                }
            }
        }
    }
}
