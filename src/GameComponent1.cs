/*
 * Plays a fixed list of four songs through MediaPlayer, moves to another track when one stops, and
 * turns the player's visualization samples into a loudness value each frame. The constructor loads
 * the songs and subscribes Update2 to MediaPlayer state changes. When a track stops, Update2
 * resets the choice and calls play, which picks index 0 or a random index, avoids the previous
 * one, starts it and writes the title and artist into OurContent.theMeter. Update writes
 * OurContent.audioSum each frame. The playing index, -1 when no track is chosen, is shared by
 * play, stop and Update2, and music plays only while profile.currentProfile.music is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Xbox360Game1
{

    public class GameComponent1 : Microsoft.Xna.Framework.DrawableGameComponent
    {

        /// <summary>
        /// Pairs a loaded Song with the title and artist that play copies into OurContent.theMeter
        /// for display.
        /// </summary>
        struct Tunes
        {
            public Song theSong;
            public String title;
            public String artist;



            public Tunes(Song s, String t, String a)
            {
                theSong = s;
                title = t;
                artist = a;
            }
        }


        /// <summary>
        /// Order matters: play starts index 0 only when first is false, while random picks fall in
        /// 1 to Count minus 1.
        /// </summary>
        List<Tunes> ourSongs;

        ContentManager Content;
        Texture2D      menuSelect;
        SpriteFont     spriteFont;
        SpriteBatch    spriteBatch;
        Timer3 open = null;
        /// <summary>
        /// Set by play to the number of loaded songs.
        /// </summary>
        public int theNum;
        Random random = new Random();
        /// <summary>
        /// Index into ourSongs of the current track, or -1 when none is chosen; play picks a track
        /// only at -1, and Update2 restarts music only when it is not -1.
        /// </summary>
        public int playing = -1;
        /// <summary>
        /// When true, the next play picks a random track instead of index 0; play clears it on
        /// every call.
        /// </summary>
        bool first = false;
        float sum = 0;
        /// <summary>
        /// Index last started; play steps past it so the same track is not picked twice in a row.
        /// </summary>
        int oldPlaying =-1;

        public GameComponent1(Game game, SpriteBatch sprite, SpriteFont Font,  ContentManager Cont) : base(game)
        {
            try
            {
                theNum = 0;
                ourSongs = new List<Tunes>();
                // Repeat is off, so when a song stops, this state-change handler picks the next
                // track. It and the visualization buffer are set up before the loads, so a song
                // or texture that fails to load leaves Update working.
                MediaPlayer.MediaStateChanged += new EventHandler<EventArgs>(Update2);
                MediaPlayer.IsRepeating = false;


                OurContent.vd = new VisualizationData();
                 ourSongs.Add(new Tunes(Cont.Load<Song>("Audio\\Myriads"), "Myriads", "Nocturnal Sun"));                
                ourSongs.Add(new Tunes(Cont.Load<Song>("Audio\\Call to Me"), "Call to Me Instrumental", "Nocturnal Sun"));   

                ourSongs.Add(new Tunes(Cont.Load<Song>("Audio\\The Witch"), "The Witch Instrumental", "Nocturnal Sun"));
                ourSongs.Add(new Tunes(Cont.Load<Song>("Audio\\Zero"), "Zero Instrumental", "Nocturnal Sun"));
                Content = Cont;
                spriteBatch = sprite;
                spriteFont = Font;
                menuSelect = Content.Load<Texture2D>("Textures\\menu\\intro");
            }

            catch
            {

            }
        }

        /// <summary>
        /// Runs on every MediaPlayer state change. After a track ends, first is false because play
        /// cleared it, so reset(true) makes the next play choose at random.
        /// </summary>
        public void Update2(Object sender, EventArgs e)
        {
            if (playing != -1 && MediaPlayer.State == MediaState.Stopped && profile.currentProfile.music == 0)
            {
                if(!first)
                    reset(true); 
                else
                    reset();
                play();
            }
           
            
        }
        public override void Update(GameTime gameTime)
        {
            MediaPlayerVisualization.IsVisualizationEnabled = true;
                sum = 0;
            int num=0;
            // Samples are refreshed only while playing, so when paused or stopped the last buffer
            // is summed again.
            if(MediaPlayer.State == MediaState.Playing)
                MediaPlayerVisualization.GetVisualizationData(OurContent.vd);
                
            if(OurContent.vd.Samples!= null && OurContent.vd.Samples.Count>0)
            {
                // Only the first quarter of the samples is summed; for example, 256 samples give
                // num 64.
                num = OurContent.vd.Samples.Count / 4;
                for (int i = 0; i < num; i++)
                {
                    // i and num are integers with i < num, so i / num is 0 and each sample is
                    // scaled by 1.5 alone.
                    sum += 1.5f * OurContent.vd.Samples[i] / (i / num + 1);
                }
            }
            // A lerp amount of 1 returns sum, so audioSum takes this frame's value with no
            // smoothing.
            OurContent.audioSum = MathHelper.Lerp(OurContent.audioSum, sum, 1f);
        }

        public void Draw2(GameTime gameTime)
        {
        }

        public void reset()
        {
            playing = -1;
        }
        
        public void reset(bool r)
        {
            playing = -1;
            first = r;
        }

        public void play()
        {
            // Any exception, such as indexing an empty song list, is swallowed and leaves playing
            // as set so far.
            try
            {

                // Nothing happens unless a reset or stop has set playing to -1, so calling play
                // during a track does not restart it.
                if (playing == -1)
                {
                    MediaPlayer.Stop();
                    if (!first)
                    {
                        playing = 0;

                        oldPlaying = 1;
                    }
                    else
                        playing = (int)((random.NextDouble()) * (ourSongs.Count - 1)) + 1;
                    theNum = ourSongs.Count;

                    // With music off, playing keeps its chosen index but nothing plays and
                    // oldPlaying is unchanged.
                    if (profile.currentProfile.music == 0)
                    {
                        // Example: oldPlaying 3 and a pick of 3 gives 4, which the next check
                        // wraps to 1. The step is skipped while menus run.
                        if (playing == oldPlaying && !OurContent.menuControl.menusRunning)
                            playing++;

                        if (!(playing < ourSongs.Count))
                            playing = 1;

                        MediaPlayer.Play(ourSongs[playing].theSong);
                        MediaPlayer.Volume = .25f;


                        OurContent.theMeter[0] = "Now Playing:  ";
                        OurContent.theMeter[1] = ourSongs[playing].title;
                        OurContent.theMeter[2] = ourSongs[playing].artist;
                        oldPlaying = playing;
                        MediaPlayerVisualization.IsVisualizationEnabled = true;
                    }
                    
                }

                // Cleared even when no track was chosen, so a flag set by reset(true) lasts for
                // one play call.
                first = false;
            }
            catch
            {

            }
        }

        public void pause()
        {
            if (MediaPlayer.State == MediaState.Playing)
                MediaPlayer.Pause();
        }

        public void resume()
        {
            if (MediaPlayer.State == MediaState.Paused)
                MediaPlayer.Resume();
        }

        public void stop()
        {
            // playing returns to -1 only when something was stopped, which lets the next play
            // choose a track.
            if (!(MediaState.Stopped == MediaPlayer.State))
            {
                MediaPlayer.Stop();
                playing = -1;
            }
        }
        /// <summary>
        /// Enabled = false calls Timer3.Stop, which halts the threading timer and resets its
        /// stopwatch.
        /// </summary>
        private void buttonT_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {

            open.Enabled = false;
        }
    }
}
