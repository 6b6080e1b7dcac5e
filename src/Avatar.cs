#region Using Directives

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

#endregion

namespace Xbox360Game1
{
    /// <summary>
    /// A basic model for an avatar.
    /// </summary>
    public class Avatar
    {
        #region Properties


        /// <summary>
        /// Gets the avatar animation associated with this avatar.
        /// </summary>
        public AvatarAnimation Animation { get; private set; }


        /// <summary>
        /// Gets the avatar appearance associated with this avatar.
        /// </summary>
        public AvatarDescription Description { get; private set; }


        /// <summary>
        /// Gets the avatar renderer associated with this avatar.
        /// </summary>
        public AvatarRenderer Renderer { get; private set; }

        /// <summary>
        /// Gets the world matrix associated with this avatar.
        /// </summary>
        public Matrix World{ get; set; }
        #endregion
        private static readonly Random random = new Random();



        #region Initialization
        /// <summary>
        /// Constructs a new instance of Avatar class.
        /// </summary>
        public Avatar()
        {
            this.Animation = new AvatarAnimation(AvatarAnimationPreset.Stand0);
            this.Description = AvatarDescription.CreateRandom();
            this.Renderer = new AvatarRenderer(Description, false);
        }
        /// <summary>
        /// The animation is set before the asynchronous request, so Description and Renderer stay
        /// null until LoadGamerAvatar runs.
        /// </summary>
        public Avatar(Gamer gamer)
        {
            try
            {
                this.Animation = new AvatarAnimation(AvatarAnimationPreset.Stand0);

                // LoadGamerAvatar is the completion callback; no state object is passed.
                AvatarDescription.BeginGetFromGamer(gamer, LoadGamerAvatar, null);
            }
            catch
            {
                // If the request cannot be started, a random appearance is used at once so the
                // avatar can still be drawn.
                this.Animation = new AvatarAnimation(AvatarAnimationPreset.Stand0);
                this.Description = AvatarDescription.CreateRandom();
                this.Renderer = new AvatarRenderer(Description, false);
            }
        }

        /// <summary>
        /// Uses the caller's description as given; no validity check is made here.
        /// </summary>
        public Avatar(AvatarDescription avatarDesc)
        {
            this.Animation = new AvatarAnimation(AvatarAnimationPreset.Stand0);
            this.Description = avatarDesc;
            this.Renderer = new AvatarRenderer(Description, false);
        }


        /// <summary>
        /// Completion callback for BeginGetFromGamer. Any failure, including an invalid
        /// description, falls back to a random avatar, so Renderer is set once this returns.
        /// </summary>
        void LoadGamerAvatar(IAsyncResult result)
        {
            try
            {
                this.Description = AvatarDescription.EndGetFromGamer(result);

                if (profile.avatarDescription.IsValid)
                    this.Renderer = new AvatarRenderer(Description);
                else
                    throw new Exception();
            }
            catch
            {
                this.Animation = new AvatarAnimation(AvatarAnimationPreset.Stand0);
                this.Description = AvatarDescription.CreateRandom();
                this.Renderer = new AvatarRenderer(Description, false);
            }

        }



        #endregion
    }
}
