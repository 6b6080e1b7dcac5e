using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Xbox360Game1
{
    /// <summary>
    /// A gas drum standing by the track. It stays where it was placed until something hits it;
    /// a hard hit from a buggy blows it up.
    /// </summary>
    public class Gas : Ball
    {
        public Gas(ContentManager cont, ref HeightMapInfo heightMap, int id, List<GameObject> ogo, Game game, Vector3 scale, Vector3 rotation, Vector3 translation, Vector3 sunDirection, Vector3 sunColor)
            : base(cont, ref heightMap, id, ogo, game, scale, rotation, translation, sunDirection, sunColor)
        {
            theBullet.PhysicsObject.Body.SetInactive();
        }

        protected override string TextureName
        {
            get { return "Textures\\traffic"; }
        }
    }
}
