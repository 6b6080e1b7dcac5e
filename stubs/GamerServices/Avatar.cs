// Stand-in for XNA's avatar classes in Microsoft.Xna.Framework.GamerServices (which MonoGame
// lacks): avatars draw nothing, as on a PC, while descriptions and animations keep valid values.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarAnimationPreset
    {
        Stand0
    }

    public struct AvatarExpression
    {
    }

    public class AvatarDescription
    {
        public bool IsValid { get { return true; } }

        public static AvatarDescription CreateRandom()
        {
            return new AvatarDescription();
        }

        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object state)
        {
            if (gamer == null) throw new ArgumentNullException("gamer");
            // The signed-in gamer's avatar is local, so the answer comes at once, as the buggy's
            // Update relies on.
            return AsyncOperation.Completed(new AvatarDescription(), callback, state);
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            return (AvatarDescription)AsyncOperation.End(result);
        }
    }

    public class AvatarRenderer
    {
        public Vector3 LightDirection, LightColor, AmbientLightColor;
        public Matrix View, Projection, World;

        public AvatarRenderer(AvatarDescription description)
            : this(description, true)
        {
        }

        public AvatarRenderer(AvatarDescription description, bool useLoadingEffect)
        {
        }

        public void Draw(IList<Matrix> bones, AvatarExpression expression)
        {
        }
    }

    public class AvatarAnimation
    {
        /// <summary>An avatar skeleton has 71 bones.</summary>
        public ReadOnlyCollection<Matrix> BoneTransforms { get; private set; }
        public AvatarExpression Expression { get; private set; }

        public AvatarAnimation(AvatarAnimationPreset preset)
        {
            Matrix[] bones = new Matrix[71];
            for (int i = 0; i < bones.Length; i++) bones[i] = Matrix.Identity;
            BoneTransforms = new ReadOnlyCollection<Matrix>(bones);
        }

        public void Update(TimeSpan elapsed, bool loop)
        {
        }
    }
}
