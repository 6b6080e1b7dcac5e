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

        public static bool IsVisualizationEnabled { get; set; }

        /// <summary>Fills the samples (-1..1) and their magnitudes (0..1) at the play position.</summary>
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
            }
            long position = (long)(MediaPlayer.PlayPosition.TotalSeconds * reader.SampleRate);
            reader.SamplePosition = Math.Min(Math.Max(position, 0), Math.Max(reader.TotalSamples - data.samples.Length, 0));
            float[] frame = new float[data.samples.Length * reader.Channels];
            int read = reader.ReadSamples(frame, 0, frame.Length) / reader.Channels;
            for (int i = 0; i < data.samples.Length; i++)
            {
                data.samples[i] = i < read ? frame[i * reader.Channels] : 0;
                data.frequencies[i] = Math.Abs(data.samples[i]);
            }
        }
    }
}
