using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Nuclex.Input;

namespace Xbox360Game1
{
    /// <summary>
    /// State shared by the whole game: the loaded assets and audio, the menus, the current level
    /// and the counters of the race in progress.
    /// </summary>
    public static class OurContent
    {
        /// <summary>
        /// A unit named in the mission objectives, counted by type into the briefing.
        /// </summary>
        public struct Target
        {
            public string type;
            public string name;
        }

        public static ContentManager Content;
        public static menuControl menuControl;
        public static GameComponent1 theAudio;

        public static AudioEngine audioEngine;
        public static WaveBank waveBank;
        public static SoundBank soundBank;
        public static SoundBank soundBank2;
        public static AudioCategory audioCategory;

        public static float aspectRatio;
        public static Texture2D flameTexture;
        public static Texture3D noiseTexture;
        public static Effect flameEffect;
        public static Effect bumpmapEffect;
        public static RenderTarget2D shadow, shadowTarget, carMenu;

        /// <summary>
        /// The level being raced. A field, so its members can be changed in place.
        /// </summary>
        public static menuControl.missionLevel OldTerrain;

        public static int placementLaps, enemyTeam, numBuggy, numLaps;
        public static float[] lapTime;
        public static float airTime;
        public static string missionType;
        public static bool running;
        /// <summary>
        /// Per bone, the absolute transform of that bone in each buggy.
        /// </summary>
        public static Matrix[][] boneTransforms;
        public static List<Target> currentProfile = new List<Target>();

        public static InputManager input = new InputManager();
        /// <summary>
        /// Added to the player's controller index to pick the pad; 0 reads the game pads.
        /// </summary>
        public static int platformindex = 0;
        /// <summary>
        /// First buggy drawn with instancing.
        /// </summary>
        public static int sss;
        /// <summary>
        /// The player's next checkpoint.
        /// </summary>
        public static int choice;
        public static VisualizationData vd;
        public static float audioSum;
        /// <summary>
        /// "Now Playing" line: caption, title and artist of the current song.
        /// </summary>
        public static string[] theMeter = { "", "", "" };

        /// <summary>
        /// Shadow camera: distance from the buggy toward the sun, field of view as a fraction of
        /// pi (4 gives 45 degrees), and clip planes.
        /// </summary>
        public static float lightDistance = 50, fieldofView = 4, nearPlaneDistance = 1, farPlaneDistance = 200;

        /// <summary>
        /// Resets the state of the previous race before a new one is built.
        /// </summary>
        public static void clear()
        {
            currentProfile.Clear();
            running = false;
            airTime = 0;
            placementLaps = 0;
            choice = 0;
            sss = 0;
        }
    }
}
