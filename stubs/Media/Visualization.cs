// Stand-in for XNA's media visualization (MediaPlayer.IsVisualizationEnabled's setter,
// MediaPlayer.GetVisualizationData and VisualizationData, which MonoGame lacks): the samples are
// decoded with NVorbis from the playing song's .ogg file at the player's position.
using System;
using System.Collections.ObjectModel;
using System.IO;
using NVorbis;

namespace Microsoft.Xna.Framework.Media
{
    public class VisualizationData
    {
        internal readonly float[] samples = new float[256];
        internal readonly float[] frequencies = new float[256];

        public VisualizationData()
        {
            Samples = new ReadOnlyCollection<float>(samples);
            Frequencies = new ReadOnlyCollection<float>(frequencies);
        }

        public ReadOnlyCollection<float> Samples { get; private set; }
        public ReadOnlyCollection<float> Frequencies { get; private set; }
    }

    public static class MediaPlayerVisualization
    {
        static Song decodedSong;
        static VorbisReader reader;
        static long readerPosition;
        static float[] frame = new float[0];

        public static bool IsVisualizationEnabled { get; set; }

        /// <summary>
        /// Fills the samples (-1..1) and their magnitudes (0..1) at the play position. The song is
        /// decoded onward from the last call; it seeks only when the player jumped.
        /// </summary>
        public static void GetVisualizationData(VisualizationData data)
        {
            Song song = MediaPlayer.Queue.ActiveSong;
            if (!IsVisualizationEnabled || song == null)
                return;
            if (song != decodedSong)
            {
                if (reader != null) reader.Dispose();
                reader = new VorbisReader(Path.Combine(AppContext.BaseDirectory, "Content", "Audio", song.Name + ".ogg"));
                decodedSong = song;
                readerPosition = 0;
            }
            long position = (long)(MediaPlayer.PlayPosition.TotalSeconds * reader.SampleRate);
            if (position < readerPosition || position > readerPosition + reader.SampleRate)
                reader.SamplePosition = readerPosition = Math.Min(position, reader.TotalSamples);
            for (int skipped = 1; readerPosition < position && skipped > 0; readerPosition += skipped)
                skipped = Read((int)Math.Min(position - readerPosition, data.samples.Length));
            int read = Read(data.samples.Length);
            readerPosition += read;
            for (int i = 0; i < data.samples.Length; i++)
            {
                data.samples[i] = i < read ? frame[i * reader.Channels] : 0;
                data.frequencies[i] = Math.Abs(data.samples[i]);
            }
        }

        /// <summary>Decodes up to count samples of every channel into frame; returns how many.</summary>
        static int Read(int count)
        {
            if (frame.Length < count * reader.Channels)
                frame = new float[count * reader.Channels];
            return reader.ReadSamples(frame, 0, count * reader.Channels) / reader.Channels;
        }
    }
}
