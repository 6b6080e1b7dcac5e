/*
 * Holds one process-wide set of fog parameters in static fields exposed through static properties:
 * an on/off flag, near and far distances, altitude scale, thinning amount and colour. Any code can
 * write a value, and every later reader sees it. Nothing here validates or clamps the values, and
 * nothing here passes them to an effect.
 */
using Nuclex.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

using JigLibX.Collision;
using JigLibX.Physics;
using JigLibX.Geometry;
using Innovation;

namespace Xbox360Game1
{
    class GlobalShaderFog
    {
        /// <summary>
        /// Until set, the flag is false, the floats are 0 and the colour is default(Color), with
        /// all channels zero.
        /// </summary>
        static bool fogOn;
        static float fogNear;
        static float fogFar;
        static float fogAltitudeScale;
        static float fogThining;
        static Color fogColor;
        /// <summary>
        /// The private constructor blocks instances, so only the static members can be used.
        /// </summary>
        private GlobalShaderFog() { }

        public static bool FogOn
        {
            get { return GlobalShaderFog.fogOn; }
            set { GlobalShaderFog.fogOn = value; }
        }

        public static float FogNear
        {
            get { return GlobalShaderFog.fogNear; }
            set { GlobalShaderFog.fogNear = value; }
        }

        public static float FogFar
        {
            get { return GlobalShaderFog.fogFar; }
            set { GlobalShaderFog.fogFar = value; }
        }

        public static float FogAltitudeScale
        {
            get { return GlobalShaderFog.fogAltitudeScale; }
            set { GlobalShaderFog.fogAltitudeScale = value; }
        }

        public static float FogThining
        {
            get { return GlobalShaderFog.fogThining; }
            set { GlobalShaderFog.fogThining = value; }
        }

        public static Color FogColor
        {
            get { return GlobalShaderFog.fogColor; }
            set { GlobalShaderFog.fogColor = value; }
        }
    }
}
