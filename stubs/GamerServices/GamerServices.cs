// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices (sign-in service and Guide, which
// MonoGame lacks): one local gamer is signed in at start under the gamertag set in the
// XBOX360GAME1_GAMERTAG environment variable ("Player" by default). Message boxes complete with
// their focus button without showing anything. The game runs unpaid: IsTrialMode answers true,
// and only a test can change that. The marketplace opens nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("Xbox360Game1.Tests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        bool signedIn;

        public GamerServicesComponent(Game game)
            : base(game)
        {
        }

        /// <summary>The first update signs the local gamer in.</summary>
        public override void Update(GameTime gameTime)
        {
            if (!signedIn)
            {
                signedIn = true;
                SignedInGamer.SignIn(Environment.GetEnvironmentVariable("XBOX360GAME1_GAMERTAG") ?? "Player");
            }
            base.Update(gameTime);
        }
    }

    public abstract class Gamer
    {
        public string Gamertag { get; protected set; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal static void SignIn(string gamertag)
        {
            SignedInGamer gamer = new SignedInGamer { Gamertag = gamertag };
            if (SignedIn != null) SignedIn(null, new SignedInEventArgs(gamer));
        }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public enum MessageBoxIcon
    {
        None, Error, Warning, Alert
    }

    public static class Guide
    {
        static int openMessageBoxes;
        internal static bool trialMode = true;

        public static bool IsTrialMode { get { return trialMode; } }

        public static bool IsVisible { get { return openMessageBoxes > 0; } }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text, IEnumerable<string> buttons,
            int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            Interlocked.Increment(ref openMessageBoxes);
            return AsyncOperation.Start(() =>
            {
                Interlocked.Decrement(ref openMessageBoxes);
                return (int?)focusButton;
            }, callback, state);
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return (int?)AsyncOperation.End(result);
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }
}
