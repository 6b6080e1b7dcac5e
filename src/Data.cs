/*
 * Builds and animates a scrolling text panel used for race briefings, short in-race messages, a
 * player record and end-of-race results. Each screen builder (reState via BeginGame, Complete and
 * Warn, gameStatus, EndGame) calls set to stop every timer and start a fresh row list, then fills
 * the rows and calls StartMenu, which starts the wind timer to slide the panel open. Outside code
 * must then call interfaceT_Elapsed repeatedly to type each row out one character at a time, while
 * further scrolls the panel down after each row and Draw renders the typed text every frame. After
 * the last row, go and then up slide the panel shut and set isMissionRunning back to true, unless
 * stay holds the panel open.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System;
using Microsoft.Xna.Framework.Storage;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Audio;

namespace Xbox360Game1
{
    public class Data : IDisposable
    {
        /// <summary>
        /// One panel row. text1 and text2 hold the full left and right texts; text3 and text4 start
        /// empty and receive them one character per interfaceT_Elapsed call, and Draw shows only
        /// text3 and text4. title selects the larger title scale, and type picks the colour in
        /// Draw: "E" red, "A" highlighted, anything else ("T", "O", "S") the default colour.
        /// </summary>
        public struct missionList
        {
            public bool title;
            public string type;
            public string text1;
            public string text2;
            public string text3;
            public string text4;
            public int index;
            public int color;
            /// <summary>
            /// text3 and text4 start as empty strings rather than null so Draw can measure them and
            /// the typing step can append to them straight away.
            /// </summary>
            public missionList(bool ti, string ty, string t1, string t2, int ind)
            {
                title = ti;
                type = ty;
                text1 = t1;
                text2 = t2;
                index = ind;
                text3 = "";
                text4 = "";
                color = 0;
            }
        }
        /// <summary>
        /// Counters written to disk by Save; XmlSerializer writes its public field upgrades.
        /// </summary>
        public struct missionObjectives
        {
            public int upgrades;

            /// <summary>
            /// Because obs is a mutable struct field, calling obs.init() changes the stored value
            /// itself, not a copy.
            /// </summary>
            public void init()
            {
                upgrades = 0;
            }
        }

        Game game;
        /// <summary>
        /// Rows of the current panel. It is null until the first set call, which the screen
        /// builders make before adding rows.
        /// </summary>
        List<missionList> theList;
        /// <summary>
        /// Upgrade count raised by Warn and saved by Save.
        /// </summary>
        public missionObjectives obs;
        private ContentManager Content;
        private SpriteBatch spriteBatch;
        private SpriteFont font;
        Texture2D intro,menuSelect,cancelMenu;
        public Texture2D warning = null, standard=null, check = null, white = null, gold = null, silver = null, bronze = null, gogogo = null, xboxY = null;
        Color title;
        Cue menuSound;
        /// <summary>
        /// Panel animation timers: wind slides the panel open, further scrolls it by one row, go
        /// waits after the last row, up slides it shut.
        /// </summary>
        Timer3 further, wind, up, go;
        List<int> objectiveList;

        string[] Objectives;
        int[] ObjectivesNum;
        /// <summary>
        /// Scale of the row being drawn; Draw sets it per row before measuring and drawing.
        /// </summary>
        float fontSize = 1.5f;
        /// <summary>
        /// Number of characters already copied from text1 and text2 of the current row.
        /// </summary>
        int dataLength, dataLength2;
        /// <summary>
        /// Working copy of the row at indexer; missionList is a struct, so changes must be written
        /// back into theList.
        /// </summary>
        missionList ourItem;

        /// <summary>
        /// Only Y changes: the Continue prompt moves down by Y * 635 pixels. wind raises it from 0
        /// to about 0.11, each further run adds 0.054, and up lowers it again.
        /// </summary>
        public Vector2 openWindow = new Vector2(0.5f,0f);
        public Vector2 openWindowPos= new Vector2(192, 75);
        /// <summary>
        /// Once EndGame sets this, Complete and Warn return at once, so in-race messages can't
        /// replace the results.
        /// </summary>
        public bool endGame = false;
        /// <summary>
        /// False while a panel is open; up_Elapsed and kill set it back to true.
        /// </summary>
        public bool isMissionRunning = true;
        public bool hasMissionBegun = false;
        /// <summary>
        /// When true, interfaceT_Elapsed won't start go after the last row, so the panel stays
        /// open. set clears it, and the briefing, record and results screens set it again.
        /// </summary>
        bool stay = false;
        public bool stated = false;
        public bool success = false;
        bool buildings = false;
        bool buildings2 = false;

        /// <summary>
        /// Ticks done by the current further scroll; the scroll stops at 12.
        /// </summary>
        int furtherAmount = 0;
        /// <summary>
        /// Pulse size for the Continue prompt, bouncing between about 4 and 31 as dirCounter flips
        /// sign.
        /// </summary>
        int sizeCounter = 10;
        int dirCounter = 1;
        int strlen=0;
        Color screen= Color.White;
        Color textColor= Color.White;
        float strHeight=0;
        /// <summary>
        /// Index in theList of the row being typed.
        /// </summary>
        int indexer = 0;
        

        /// <summary>
        /// Loads the panel textures through the given ContentManager and creates the four timers,
        /// disabled, with their handlers attached. theList is not created here, so until a screen
        /// builder runs, Draw's row code throws into its own catch.
        /// </summary>
        public Data(Game game, ContentManager cont, SpriteBatch sb, SpriteFont f)
        {
            this.game = game;
            obs.init();

            Content = cont;
            spriteBatch = sb;
            font = f;
            objectiveList = new List<int>();

            intro = Content.Load<Texture2D>("Textures\\menu\\intro2");
            menuSelect = Content.Load<Texture2D>("Textures\\menu\\intro");
            standard = Content.Load<Texture2D>("Textures\\GameThumbnail");
            check = Content.Load<Texture2D>("Textures\\check");
            white = Content.Load<Texture2D>("Textures\\white");
            gold = Content.Load<Texture2D>("Textures\\gold");
            silver = Content.Load<Texture2D>("Textures\\silver");
            bronze = Content.Load<Texture2D>("Textures\\bronze");
            gogogo = Content.Load<Texture2D>("Textures\\traffic");
            xboxY = Content.Load<Texture2D>("Textures\\buttons\\xboxControllerButtonY");
            cancelMenu = Content.Load<Texture2D>("Textures\\buttons\\xboxControllerButtonB");

            // Timers start disabled; only the screen builders and the handlers below turn them on.
            wind = Timer2.TimerGet(10);
            wind.Elapsed += new Timer3.ElapsedEventHandler(wind_Elapsed);
            wind.Interval = 10;
            wind.Enabled = false;

            up = Timer2.TimerGet(10);
            up.Elapsed += new Timer3.ElapsedEventHandler(up_Elapsed);
            up.Interval = 10;
            up.Enabled = false;

            further = Timer2.TimerGet(10);
            further.Elapsed += new Timer3.ElapsedEventHandler(further_Elapsed);
            further.Interval = 10;
            further.Enabled = false;

            // go gets 3000 here, but StartMenu and the Off course branch of Complete overwrite its
            // Interval for each panel.
            go = Timer2.TimerGet(3000);
            go.Elapsed += new Timer3.ElapsedEventHandler(go_Elapsed);
            go.Interval = 3000;
            go.Enabled = false;

        }

        #region draw
        /// <summary>
        /// Draws the side textures and the pulsing Continue prompt in a back-to-front batch, then
        /// the typed rows in a second default batch. Rows are hidden while wind or up runs, so text
        /// shows only while the panel is open or scrolling.
        /// </summary>
        public void Draw()
        {
            // Advance the pulse. Flipping dirCounter at the edges makes sizeCounter bounce, for
            // example from 10 up to 31, then back down to 4.
            sizeCounter += dirCounter;
            if (sizeCounter < 5 || sizeCounter > 30)
                dirCounter *= -1;
            try
            {
                spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);
                // warning is the texture picked by the last screen builder or Warn. It is drawn at
                // both ends of the panel, with the right-hand copy mirrored.
                if (warning != null)
                {
                    spriteBatch.Draw(warning, openWindowPos + new Vector2(profile.XE + 35, profile.YE + 5), null,
                        new Color(new Vector4(1f, 1f, 1f, 1.0f)), 0f, Vector2.Zero, 1f, SpriteEffects.None, 0f);

                    spriteBatch.Draw(warning, openWindowPos + new Vector2(profile.XE + 550, profile.YE + 5), null,
                      new Color(new Vector4(1f, 1f, 1f, 1.0f)), 0f, Vector2.Zero, 1f, SpriteEffects.FlipHorizontally, 0f);

                }

                
                sizeCounter += dirCounter;
                if (sizeCounter < 5 || sizeCounter > 30)
                    dirCounter *= -1;

                // The prompt appears only on panels with more than one row, so single-line
                // messages from Complete show none. Its Y follows openWindow.Y * 635, keeping it
                // below the rows revealed so far.
                if (theList.Count > 1)
                {
                    spriteBatch.Draw(cancelMenu, openWindowPos + new Vector2(profile.XE + 240 - sizeCounter * 0.425f, profile.YE + 8 - sizeCounter * 0.1f + openWindow.Y * 635f), null,
                             Color.White, 0f, new Vector2(0f, 0f), 0.4f + sizeCounter * 0.003f, SpriteEffects.None, 0f);
              
                    

                    // The label's scale grows by 0.01 per pulse step, and its position is shifted
                    // left and up as it grows.
                    spriteBatch.DrawString(font, "Continue", new Vector2(profile.XE + 470 - sizeCounter * 0.425f, profile.YE +90- sizeCounter * 0.2f + openWindow.Y * 635f),
                      Color.White, 0f, new Vector2(0f, 0f), 1f+sizeCounter*0.01f, SpriteEffects.None, 0.1f);                
                }

                spriteBatch.End();
                spriteBatch.Begin();

                // Rows are drawn only after the opening slide is done and while no closing slide
                // runs.
                if (!wind.Enabled && !up.Enabled)
                {


                    for (int i = 0; i < theList.Count; i++)
                    {
                        // Rows are 34.5 pixels apart; row 3, for example, is drawn 103.5 pixels
                        // below row 0.
                        strHeight = 34.5f * i;
                        if (theList[i].title == true)
                        {
                            fontSize = 1.5f;

                            if (theList[i].type == "E")
                                textColor = Color.Red;
                            else if (theList[i].type == "A")
                            {
                                // Title rows of type "A" also get the larger 2.25 scale.
                                textColor = new Color((Color.CornflowerBlue.ToVector3() + Color.White.ToVector3()) * 0.75f);
                                fontSize = 2.25f;
                            }
                            else
                                textColor = new Color((Color.CornflowerBlue.ToVector3() + Color.White.ToVector3()) * 0.75f);

                            // Centres the text on x = 512. A string 200 pixels wide at scale 1.5
                            // starts at 512 - 150 = 362. text3 grows while typing, so centred rows
                            // re-centre every frame.
                            strlen = (int)(512 - font.MeasureString(theList[i].text3).X * 0.5f * fontSize);
                        }
                        else
                        {
                            fontSize = 1.25f;
                            if (theList[i].type == "E")
                                textColor = Color.Red;
                            else if (theList[i].type == "A")
                                textColor = Color.LightGreen;
                            else
                                textColor = Color.White;

                            // Rows with a right-hand column start at a fixed x of 260 so the
                            // columns line up; the second column is drawn at 667.
                            if (theList[i].text4 != null && theList[i].text4 !="")
                                strlen = 260;
                            else
                                strlen = (int)(512 - font.MeasureString(theList[i].text3).X * 0.5f * fontSize);
                        }

                        // A shadow copy is drawn 3 pixels up and left in Orchid, then the coloured
                        // text on top of it.
                        spriteBatch.DrawString(font,
                            theList[i].text3, new Vector2(profile.XE + strlen-3, profile.YE + 78f + strHeight),
                            Color.Orchid, 0.0f, new Vector2(0, 0), fontSize,
                            SpriteEffects.None, 0.1f);

                        spriteBatch.DrawString(font,
                            theList[i].text3, new Vector2(profile.XE + strlen, profile.YE + 81f + strHeight),
                            textColor, 0.0f, new Vector2(0, 0), fontSize,
                            SpriteEffects.None, 0.1f);

                        if (theList[i].text4 != null && theList[i].text4 != "")
                        {
                            spriteBatch.DrawString(font, theList[i].text4, new Vector2(profile.XE + 667, profile.YE + 78f + strHeight),
                                Color.CornflowerBlue, 0.0f, new Vector2(0, 0), fontSize,
                                SpriteEffects.None, 0.1f);
                            spriteBatch.DrawString(font, theList[i].text4, new Vector2(profile.XE + 672, profile.YE + 81f + strHeight),
                                textColor, 0.0f, new Vector2(0, 0), fontSize,
                                SpriteEffects.None, 0.1f);
                        }
                    }
                }
                spriteBatch.End();
            }
            catch
            {
                // If a batch was left open, End closes it. If End throws because no batch was
                // open, a Begin and End pair leaves the batch closed for the next frame.
                try { spriteBatch.End(); }
                catch
                {
                    spriteBatch.Begin();
                    spriteBatch.End();
                }
            }
        }
        #endregion

        /// <summary>
        /// Common start for every panel: sets how long go waits after the last row, primes ourItem
        /// with the first row and starts the opening slide. theList must already hold a row, or
        /// theList[0] throws to the caller.
        /// </summary>
        private void StartMenu(int interval)
        {
            go.Interval = interval;
            ourItem = theList[0];
            wind.Enabled = true;
            isMissionRunning = false;
        }

        /// <summary>
        /// Typing step, to be called repeatedly from outside. Each call copies one more character
        /// of text1 into text3 and of text2 into text4 for the current row, and a row with both
        /// texts empty finishes at once. When a row is done and no scroll is running, the step
        /// moves to the next row and starts further. After the last row it starts go once, unless
        /// stay is set.
        /// </summary>
        public void interfaceT_Elapsed()
        {
            try
            {
                if (indexer < theList.Count)
                {
                    // Both columns are typed in parallel; the row is done only when both are fully
                    // copied.
                    if (dataLength < ourItem.text1.Length || dataLength2 < ourItem.text2.Length)
                    {
                        if (ourItem.text1.Length > dataLength)
                        {
                            ourItem.text3 += ourItem.text1[dataLength];
                            dataLength++;

                            #region 360 code
                            try
                            {
                                // A new menu_change cue starts only after the previous one has
                                // stopped, so clicks never overlap. If menuSound is null, the
                                // exception is swallowed and typing goes on without sound.
                                if (menuSound.IsStopped)
                                {
                                    menuSound = null;
                                    menuSound = OurContent.soundBank2.GetCue("menu_change");
                                    menuSound.Play();

                                }
                            }
                            catch { }
                            #endregion

                        }

                        if (ourItem.text2.Length > dataLength2)
                        {
                            ourItem.text4 += ourItem.text2[dataLength2];
                            dataLength2++;
                            #region 360 code
                            try
                            {
                                if (menuSound.IsStopped)
                                {
                                    menuSound = null;
                                    menuSound = OurContent.soundBank2.GetCue("menu_change");
                                    menuSound.Play();

                                }
                            }
                            catch { }
                            #endregion

                        }

                        // ourItem is a struct copy, so the typed text must be stored back for Draw
                        // to see it.
                        theList[indexer] = ourItem;
                    }
                    else
                    {
                        // Waiting for further to stop means a finished row can't move on while the
                        // previous scroll is still running.
                        if (!further.Enabled)
                        {
                            dataLength = 0;
                            dataLength2 = 0;
                            // The index may pass the last row here; the next call then takes the
                            // finished branch below.
                            indexer++;
                            if (indexer < theList.Count)
                                ourItem = theList[indexer];

                            if (indexer < theList.Count)
                                further.Enabled = true;
                        }
                    }
                   
                }
                else
                {
                    // stay makes this one-shot: go is enabled only once per panel, and not at all
                    // for panels that set stay before starting.
                    if (stay == false)
                    {
                        go.Enabled = true;
                        stay = true;
                    }
                }
            }
            catch
            {
                // Any failure, such as theList still being null before the first set call, ends
                // the panel through kill.
                go.Enabled = true;
                kill();
            }
        }

        /// <summary>
        /// Each tick lowers the panel by 0.0045. After 12 ticks the total is 0.054, which at 635
        /// pixels per unit is about 34.3 pixels, close to the 34.5-pixel row spacing.
        /// </summary>
        private void further_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {
            openWindow.Y +=0.0045f;
            furtherAmount++;
            if (furtherAmount >= 12)
            {
                furtherAmount = 0;
                further.Enabled = false;
            }
        }

        /// <summary>
        /// Opening slide: adds 0.01 per tick from 0 until Y reaches at least 0.11, about eleven
        /// ticks.
        /// </summary>
        private void wind_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {

            openWindow.Y += 0.01f;
            if (openWindow.Y >= 0.11f)
            {
                wind.Enabled = false;
            }
        }

        /// <summary>
        /// Closing slide: subtracts 0.025 per tick until Y is 0.025 or less, then marks the mission
        /// as running and clears stay.
        /// </summary>
        private void up_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {
                openWindow.Y -= 0.025f;
            if(openWindow.Y <= 0.0250f)
            {
                up.Enabled = false;
                isMissionRunning = true;
                hasMissionBegun = true;
                stay = false;
            }
        }

        /// <summary>
        /// Abandons the current panel: empties the rows, stops go and up, hides the side texture
        /// and restores the running flags. With the list empty and stay false, the next
        /// interfaceT_Elapsed call starts go, and the panel then slides shut. Exceptions, for
        /// example from a null theList, are swallowed.
        /// </summary>
        public void kill()
        {
            try
            {
                theList.Clear();
                go.Enabled = false;
                warning = null;
                stay = false;
                up.Enabled = false;
                isMissionRunning = true;
                hasMissionBegun = true;
                stay = false;
            }
            catch { }
        }

        /// <summary>
        /// Runs once when the wait after the last row ends: starts the closing slide and hides the
        /// side texture.
        /// </summary>
        private void go_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {
                up.Enabled = true;
                go.Enabled = false;
                warning = null;
        }

        /// <summary>
        /// Builds the results panel: placement title and message, medal texture, recorded lap
        /// times, bonus and total score, and writes the score into the profile. Setting endGame
        /// blocks later Complete and Warn calls.
        /// </summary>
        public void EndGame(int numFriendlyHits, int numEnemyHits)
        {
            theList.Clear();
            warning = standard;
            isMissionRunning = false;
            endGame = true;
            set();
            stay = true;
            string msg = "";
            success = true;
            // Placement points use integer division: 1st place gives 50000 / 2 = 25000, 2nd gives
            // 16666 and 3rd gives 12500.
            profile.score = 50000 / (OurContent.placementLaps+1);
            // A placement message and medal are chosen only when numEnemyHits is 1. Otherwise msg
            // stays empty and warning stays standard, and places above 6 also get an empty
            // message.
            if(numEnemyHits == 1)
            {
                if (OurContent.placementLaps == 1)
                {
                    theList.Add(new missionList(true, "T", "Congratulations!", "", 0));
                    msg = "You placed first.";
                    profile.currentProfile.numVictory++;
                }
                else
                {
                    theList.Add(new missionList(true, "T", "Final Results:", "", 0));
                    if (OurContent.placementLaps == 2)
                        msg = "You came in second.";
                    else if (OurContent.placementLaps == 3)
                        msg = "You came in third.";
                    else if (OurContent.placementLaps == 4)
                        msg = "You came in fourth.";
                    else if (OurContent.placementLaps == 5)
                        msg = "You came in fifth.";
                    else if (OurContent.placementLaps == 6)
                        msg = "You came in sixth.";
                }
                // Medal by place: 1 gold, 2 silver, 3 bronze, and the check texture for any other
                // place.
                if (OurContent.placementLaps == 1)
                    warning = gold;
                else if (OurContent.placementLaps == 2)
                    warning = silver;
                else if (OurContent.placementLaps == 3)
                    warning = bronze;
                else
                    warning = check;                
            }
           
            theList.Add(new missionList(true, "T", msg, "", 0));
            theList.Add(new missionList(false, "O", "", "", 0));

            // Laps with a recorded time of 0 are skipped; lapTime must hold at least numLaps
            // entries.
            for (int i = 0; i < OurContent.numLaps; i++)
            {
                if (OurContent.lapTime[i] != 0)
                    theList.Add(new missionList(false, "O", "Lap "+(i+1) + " time: ", OurContent.lapTime[i] + " sec.", 0));

            }
            theList.Add(new missionList(false, "O", "", "", 0));
            // The bonus is airTime times 20, truncated to int when added to the score. An airTime
            // of 12.5, for example, gives 250 points.
            theList.Add(new missionList(false, "A", "Bonus Points: ", OurContent.airTime * 20 + "pts.", 0));
            profile.score += (int)(OurContent.airTime * 20);
            theList.Add(new missionList(false, "O", "", "", 0));
            if(success)
            {
                theList.Add(new missionList(true, "O", "Placement Bonus: " + (50000 / (OurContent.placementLaps + 1)), "", 0));
                theList.Add(new missionList(true, "A", "Total score: " + profile.score, "", 0));
            }
            else
                theList.Add(new missionList(true, "T", "You are dead!", "", 0));
            profile.currentProfile.numFailure += profile.score;
            // 3000 becomes go's interval, but stay is already true, so go isn't started after the
            // last row and the results stay up.
            StartMenu(3000);
        }

        /// <summary>
        /// Stores the objective texts and counts, resets the flags for a new mission and shows the
        /// briefing through reState. reState reads indices 0 to 18 of both arrays, and entries 8 to
        /// 18 of theText must be non-null because Contains is called on them.
        /// </summary>
        public void BeginGame(string[] theText, int[] targets, bool areB)
        {
            Objectives = null;
            ObjectivesNum = null;

            isMissionRunning = false;
            hasMissionBegun = false;
            success = false;
            title = Color.Black;

            Objectives = theText;
            ObjectivesNum = targets;
            buildings2 = areB;
            warning = standard;
            reState();
        }

        /// <summary>
        /// Builds the player record panel from profile.currentProfile; the "\n" rows act as
        /// spacers. It sets stay, so the panel stays open after typing.
        /// </summary>
        public void gameStatus()
        {
            set();
            stay = true;
            wind.Enabled = true;
            string msg = "";
            if(profile.currentUser != null)
                msg += profile.currentUser;
            theList.Add(new missionList(true, "T", msg+" War Record!", "", 0));
            if (profile.currentProfile.complete)
                theList.Add(new missionList(false, "A", "Delta Energy Complete!", "", 0));
            else
            {
                
                theList.Add(new missionList(false, "O", "Current Campaign: " + profile.currentProfile.campaignText, "", 0));
                theList.Add(new missionList(false, "O", "Current Mission: " + profile.currentProfile.missionText, "", 0));
            }
            
            theList.Add(new missionList(false, "O", "\n", "", 0));
            theList.Add(new missionList(false, "O", profile.currentProfile.numUnits + " Enemy units destroyed.", "", 0));
            // Shown as enemyTargets2 minus enemyTargets1 out of enemyTargets2: values 10 and 3
            // give "7 of 10 Primary Targets Destroyed."
            theList.Add(new missionList(false, "O", (profile.currentProfile.enemyTargets2- profile.currentProfile.enemyTargets1) + " of "+ profile.currentProfile.enemyTargets2+ " Primary Targets Destroyed.", "", 0));
            theList.Add(new missionList(false, "O", (profile.currentProfile.friendlyTargets2 - profile.currentProfile.friendlyTargets1) + " of " + profile.currentProfile.friendlyTargets2 + " Friendly Targets Destroyed.", "", 0));
            theList.Add(new missionList(false, "O", profile.currentProfile.numTanks + " Tanks Activated.", "", 0));
            theList.Add(new missionList(false, "O", profile.currentProfile.numHelos + " Helicopters Activated.", "", 0));
            theList.Add(new missionList(false, "A",profile.currentProfile.numUpgrades + " System Upgrades.", "", 0));
            theList.Add(new missionList(false, "O", profile.currentProfile.numVictory + " Recorded Mission Victories.", "", 0));
            theList.Add(new missionList(false, "O", "\n", "", 0));
            theList.Add(new missionList(true, "T", "Total Game Score: "+profile.currentProfile.score, "", 0));
            StartMenu(3000);
        }

        /// <summary>
        /// Builds the briefing: race size, lap count, a blank line, the music credit when
        /// profile.currentProfile.music is 0, then objective rows. Objectives matching
        /// OurContent.missionType get type "S" and are listed after all the others, which get "O";
        /// Draw colours both alike.
        /// </summary>
        public void reState()
        {
            set();
            stay = true;


            wind.Enabled = true;
            buildings = buildings2;
            // numBuggy minus one is shown, so 6 gives "Race 5 Buggies".
            theList.Add(new missionList(true, "T", "Race " + (OurContent.numBuggy - 1) + " Buggies", "", 0));
            theList.Add(new missionList(true, "T", OurContent.numLaps + " Laps", "", 0));
            theList.Add(new missionList(true, "T", "", "", 0));
            if (profile.currentProfile.music == 0)
            {
                theList.Add(new missionList(true, "T", OurContent.theMeter[0] + " " + OurContent.theMeter[1], "", 0));
                theList.Add(new missionList(true, "T", "by " + OurContent.theMeter[2], "", 0));
            }
            string[] strLong;
            // Friendly targets sit at indices above 7, and only the first line of a multi-line
            // text is shown. Unlike the next loop, this one doesn't skip empty texts or zero
            // counts.
            for (int i = 0; i < 19; ++i)
            {
                if (i > 7 && Objectives[i].Contains("Friendly target") && !OurContent.missionType.Contains("defend"))
                {
                    strLong = Objectives[i].Split('\n');
                    theList.Add(new missionList(false, "O", "Defend " + ObjectivesNum[i] + " " + strLong[0], "", 3));
                }
            }
            for (int i = 0; i < 19; ++i)
            {
                if (Objectives[i] != "" && ObjectivesNum[i] != 0)
                {
                    // Indices 3 and 4 are plain destroy objectives, and i - 2 stores 1 or 2 as the
                    // row index.
                    if (i > 2 && i < 5 && !OurContent.missionType.Contains("enemy"))
                        theList.Add(new missionList(false, "O", "Destroy " + ObjectivesNum[i] + " " + Objectives[i], "", i - 2));

                    if (i > 7 && Objectives[i].Contains("Primary target") && !OurContent.missionType.Contains("target"))
                    {
                        strLong = Objectives[i].Split('\n');
                        theList.Add(new missionList(false, "O", "Destroy " + ObjectivesNum[i] + " " + strLong[0], "", 4));
                    }
                }
            }
            for (int i = 0; i < 19; ++i)
            {
                if (i > 7 && Objectives[i].Contains("Friendly target") && OurContent.missionType.Contains("defend"))
                {
                    strLong = Objectives[i].Split('\n');
                    theList.Add(new missionList(false, "S", "Defend " + ObjectivesNum[i] + " " + strLong[0], "", 3));
                }
            }
            for (int i = 0; i < 19; ++i)
            {
                if (Objectives[i] != "" && ObjectivesNum[i] != 0)
                {
                    if (i > 2 && i < 5 && OurContent.missionType.Contains("enemy"))
                        theList.Add(new missionList(false, "S", "Destroy " + ObjectivesNum[i] + " " + Objectives[i], "", i-2));

                    if (i > 7 && Objectives[i].Contains("Primary target") && OurContent.missionType.Contains("target"))
                    {
                        strLong = Objectives[i].Split('\n');
                        theList.Add(new missionList(false, "S", "Destroy " + ObjectivesNum[i] + " " + strLong[0], "", 4));
                    }
                }
            }
            // Marks that a briefing has been built.
            stated = true;

            StartMenu(3000); 
        }

        /// <summary>
        /// Shows a single message row and picks a side texture from its text. It is ignored once
        /// EndGame has run.
        /// </summary>
        public void Complete(string targets)
        {
            if (endGame)
                return;
            set();
            theList.Add(new missionList(true, "T", targets, "", 0));
            warning = null;
            // With more than one lap, a "Lap" message gets the white texture while the last lap's
            // time is still 0 and the previous lap's is set. The numLaps check keeps numLaps - 2
            // from reaching -1.
            if (OurContent.numLaps != 1)
                if (OurContent.lapTime[OurContent.numLaps - 1] == 0 && OurContent.lapTime[OurContent.numLaps - 2] != 0 && targets.Contains("Lap"))
                    warning = white;
            if (targets.Contains("Go! Go! Go!"))
                warning = gogogo;
            // Off course repeats StartMenu's steps with a go interval of 10000000 instead of 3000,
            // so the panel with the Y-button texture stays up far longer.
            if (targets.Contains("Off course"))
            {
                go.Interval = 10000000;
                ourItem = theList[0];
                wind.Enabled = true;
                isMissionRunning = false;
                warning = xboxY;
            }
            else
                StartMenu(3000);
        }

        /// <summary>
        /// Counts an upgrade when the text contains "system" or "upgrade" (case-sensitive), then
        /// shows the text through Complete. The given texture is used only if Complete picked none.
        /// </summary>
        public void Warn(string targets, Texture2D textu)
        {
            if (endGame)
                return;
            if (targets !=null && targets != "" && (targets.Contains("system")|| targets.Contains("upgrade")))
                obs.upgrades++;
            Complete(targets);
            // Complete may choose a texture for the text; otherwise this one is shown.
            if (warning == null)
                warning = textu;
        }       

        /// <summary>
        /// Reset shared by every panel: plays the menu_change cue if it can be fetched, returns the
        /// panel to its top, zeroes the typing state, stops all four timers, clears stay and
        /// replaces theList with a new empty list. It must run before rows are added, since
        /// StartMenu and interfaceT_Elapsed read theList from index 0.
        /// </summary>
        public void set()
        {
            menuSound = null;
            try
            {
            // A failing sound bank is ignored. menuSound then stays null, and the typing clicks
            // are skipped.
            menuSound = OurContent.soundBank2.GetCue("menu_change");
            }
            catch{}
            if (menuSound != null)
                menuSound.Play();

            openWindow.Y = 0f;
            furtherAmount = 0;
            dataLength = 0;
            dataLength2 = 0;
            indexer = 0;

            go.Enabled = false;
            up.Enabled = false;
            wind.Enabled = false;
            further.Enabled = false;

            stay = false;

            if (theList != null && theList.Count > 0)
                theList.Clear();
            theList = new List<missionList>();
        }

        /// <summary>
        /// Disposes the four timers and the sound cue and drops every reference. The textures are
        /// only dereferenced here; the ContentManager that loaded them owns them. Afterwards
        /// theList and the timers are null, so the instance can't be used to show panels again.
        /// </summary>
        public void Dispose()
        {
            Content = null;

            further.Dispose();
            further = null;



            wind.Dispose();
            wind = null;


            up.Dispose();
            up = null;

            go.Dispose();
            go = null;

            font = null;
            intro = null;
            menuSelect = null;
            cancelMenu = null;
            warning = null;
            standard = null;
            check = null;
            white = null;
            gold = null;
            silver = null;
            bronze = null;
            gogogo = null;
            xboxY = null;

            if (theList != null)
                theList.Clear();
            theList = null;
            if (objectiveList != null)
                objectiveList.Clear();
            objectiveList = null;
            Objectives = null;
            ObjectivesNum = null;
            if (menuSound != null)
                menuSound.Dispose();
            menuSound = null;
            

            Objectives = null;
            ObjectivesNum = null;
        }


		/// <summary>
		/// Writes obs as XML to DataTest/record.xml under the content root, creating the folder if
		/// needed and replacing any earlier file. It uses Content, so it must run before Dispose.
		/// </summary>
		public void Save()
        {
            if (!System.IO.Directory.Exists(Content.RootDirectory + "/DataTest"))
            {
                System.IO.Directory.CreateDirectory(Content.RootDirectory + "/DataTest");
            }

            // Create the file; it is closed even when serializing fails.
            using (FileStream stream = File.Open(Content.RootDirectory + "/DataTest" + "/record.xml", FileMode.Create))
            {
                // Convert the object to XML data and put it in the stream.
                XmlSerializer serializer = new XmlSerializer(typeof(missionObjectives));
                serializer.Serialize(stream, obs);
            }
		}
    }

}
