/*
 * Builds and runs the game's front-end menus. The constructor loads background textures, creates
 * every MenuWindow, links each menu item to the window it leads to, and fills the mission menu
 * from campaign XML files. On each frame, MenuInput reads the pad, advances every registered
 * window and lets the active window process input, switching activeMenu when it returns a
 * different window. Draw then renders every registered window and, optionally, a bouncing dot.
 * Gamer sign-in and sign-out events reset the shared static profile state and rebuild the
 * saved-profile list through loadProfiles. Mission data is kept per campaign in ourLevels, read
 * and written with XmlSerializer under the content root's DataTest folder.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using JigLibX.Physics;
using JigLibX.Collision;
using JigLibX.Geometry;
using JigLibX.Vehicles;
using Nuclex.Input.Devices;
using System.IO.Compression;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Microsoft.Xna.Framework.Storage;
using System.IO;

namespace Xbox360Game1
{
    /// <summary>
    /// One instance holds all windows. The windows form a graph through AddMenuItem targets rather
    /// than a tree, so many items lead back to menuMain, gameOptions or pauseMenu.
    /// </summary>
    public class menuControl
    {
        /// <summary>
        /// Indexed by a campaign's position in ourDescriptions, and each slot holds the missions
        /// deserialized from that campaign's file. The array is sized in the constructor after
        /// LoadCampaigns, so it is null before then.
        /// </summary>
        public List<missionLevel>[] ourLevels;
        /// <summary>
        /// The constructor assigns an empty list here, and LoadCampaigns then replaces it with the
        /// entries read from campaigns.xml.
        /// </summary>
        public List<descriptions> ourDescriptions;

        /// <summary>
        /// Set to true by every transition helper and by the constructor. It becomes false only
        /// when MenuInput switches to resumeGameMenu.
        /// </summary>
        public bool menusRunning;
        Game game;
        ContentManager Content;
        /// <summary>
        /// Target of the "Yes" item in confirmMenu. It is built with null font, title and
        /// background and is never added to menuList, so it is never updated or drawn here.
        /// </summary>
        public MenuWindow killMenu;
        /// <summary>
        /// The window that receives input, starting as titleScreen. The helper methods set the old
        /// window's runningState to Ending before replacing it.
        /// </summary>
        public MenuWindow activeMenu;
        /// <summary>
        /// The windows updated and drawn each frame. Draw walks this list in order, so a window
        /// added later is drawn over earlier ones.
        /// </summary>
        List<MenuWindow> menuList;
        public MenuWindow columnFreeRoamMode;
        public MenuWindow pauseMenu;
        public MenuWindow menuMain;
        public MenuWindow resumeGameMenu;
        public MenuWindow exitGame;
        public MenuWindow menuOptions;
        public MenuWindow gameOptions;
        public MenuWindow gamePlay;
        public MenuWindow menuDebug;
        public MenuWindow resetLevel;
        public MenuWindow restate;
        public MenuWindow menuControls;
        public MenuWindow selectController;
        public MenuWindow selectButtons;
        public MenuWindow controlHelp;
        public MenuWindow controlHelp2;
        public MenuWindow starting;
        public MenuWindow loadMenu;
        public MenuWindow saveMenu;
        public MenuWindow loadProfile;
        public MenuWindow titleScreen;
        public MenuWindow audioScreen;
        public MenuWindow selectDevice;
        public MenuWindow storageDevice;
        public MenuWindow purchaseGame;
        public MenuWindow newGame;
        public MenuWindow standingOrders;
        public MenuWindow audioVideo;
        public MenuWindow gameStatus;
        public MenuWindow saveCompleteMenu;
        public MenuWindow signInMenu;
        public MenuWindow nullMenu;
        public MenuWindow endGameMenu;
        public MenuWindow holdMenu;
        public MenuWindow confirmMenu;
        public MenuWindow finalizeMenu;
        public MenuWindow myProfiles;
        public MenuWindow textMenu;
        public MenuWindow confirmDeleteMenu;
        public MenuWindow confirmDeleteMenuYes;
        public MenuWindow confirmDeleteMenuNo;
        public MenuWindow configMenu;

        Texture2D backgroundImage;
        /// <summary>
        /// previous is copied from current before the new read, so ProcessInput can compare the
        /// last two frames.
        /// </summary>
        ExtendedGamePadState previousGamePadState, currentGamePadState;
        Texture2D dot;

        public event Warning warning;

        SpriteBatch spriteBatch;
        SpriteFont font2;
        MenuWindow newActive;
        /// <summary>
        /// A copy of the profile.temps reference, as last seen by loadProfiles.
        /// </summary>
        string[] theFiles = null;
        int newCount = 0;
        public bool firstLoad = true;
        bool isXBOX = false;

        DateTime start;
        DateTime stop;

        /// <summary>
        /// Horizontal position of the bouncing dot, starting at its left bound. For example, XR =
        /// 1.5 gives (int)739.5 = 739.
        /// </summary>
        public int xpos = (int)(profile.XR * 493);
        /// <summary>
        /// Either +1 or -1. It flips whenever xpos reaches a bound in DrawDot.
        /// </summary>
        int xdir = 1;

        /// <summary>
        /// When true, Draw adds the dot on top of all windows.
        /// </summary>
        public bool dotrun = false;


        /// <summary>
        /// Step order matters here. The windows must exist before AddMenuItem links them, and
        /// LoadCampaigns must run before ourLevels and the mission item arrays are sized from
        /// ourDescriptions.Count.
        /// </summary>
        public menuControl(Game game, SpriteBatch sprite, SpriteFont font, ContentManager cont)
        {
            font2 = font;
            ourDescriptions = new List<descriptions>();
            stop = DateTime.Now;
            start = DateTime.Now;
            this.game = game;
            spriteBatch = sprite;
            Content = cont;
            menuList = new List<MenuWindow>();
            menusRunning = true;
            // SignedInGamer events are static. These handlers therefore keep this object reachable
            // and fire for any local gamer sign-in or sign-out.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

            dot = Content.Load<Texture2D>(@"Textures\menu\dot");
            //initialize all the menus 


            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\des3");
            // backgroundImage is reused as a scratch variable. Each Load replaces it before the
            // next group of windows is built, so windows in one group share one texture.
            starting = new MenuWindow(font, "Loading",
                backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\controlHelp");


            // controlHelp and controlHelp2 share a title and image but lead to different windows:
            // controlHelp returns to pauseMenu, and controlHelp2 returns to menuMain.
            controlHelp = new MenuWindow(font, "Controls",
                backgroundImage, cont);

            controlHelp2 = new MenuWindow(font, "Controls",
          backgroundImage, cont);

            configMenu = new MenuWindow(font, "Controls",
          backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\des1");

            saveCompleteMenu = new MenuWindow(font, "Game Saved Successfully",
           backgroundImage, cont);

            signInMenu = new MenuWindow(font, "Your previous game has been restored.",
         backgroundImage, cont);

            finalizeMenu = new MenuWindow(font, "Exit Game?",
        backgroundImage, cont);



            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\des1");
            loadMenu = new MenuWindow(font, "Saved Profiles: ",
                backgroundImage, cont);

            selectController = new MenuWindow(font, "Control Selection",
              backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\des2");

            menuOptions = new MenuWindow(font, "Mission Selection",
              backgroundImage, cont);

            // The title carries embedded line breaks, so it shows as three lines while storage is
            // being accessed.
            holdMenu = new MenuWindow(font, "Accessing storage device.\nPlease Do not remove storage device\nor power down the console.",
           backgroundImage, cont);

            gameStatus = new MenuWindow(font, " ",
           backgroundImage, cont);

            restate = new MenuWindow(font, " ",
           backgroundImage, cont);

            confirmMenu = new MenuWindow(font, "Exit current mission?", backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\des2");
            pauseMenu = new MenuWindow(font, "Pause Menu",
              backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\Desertbg3");
            gameOptions = new MenuWindow(font, "Options Menu",
              Content.Load<Texture2D>(@"Textures\screen\Desertbg2"), cont);

            standingOrders = new MenuWindow(font, "Standing Orders",
              Content.Load<Texture2D>(@"Textures\screen\Desertbg2"), cont);

            audioVideo = new MenuWindow(font, "Interface Menu",
          Content.Load<Texture2D>(@"Textures\screen\Desertbg3"), cont);


            myProfiles = new MenuWindow(font, "Profiles Menu",
        Content.Load<Texture2D>(@"Textures\screen\Desertbg3"), cont);

            textMenu = new MenuWindow(font, "Enter new profile",
       Content.Load<Texture2D>(@"Textures\screen\Desertbg3"), cont);

            confirmDeleteMenu = new MenuWindow(font, "Delete Profile: ",
            Content.Load<Texture2D>(@"Textures\screen\Desertbg3"), cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\titlescreen2");
            titleScreen = new MenuWindow(font, "Title",
              backgroundImage, cont);


            menuMain = new MenuWindow(font, "Main Menu",
                 Content.Load<Texture2D>(@"Textures\screen\Desertbg1"), cont);


            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\titlescreen");
            // The title is only spaces. "View Credits" on the main menu leads to this window.
            audioScreen = new MenuWindow(font, "             ",
              backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\titlescreen");
            endGameMenu = new MenuWindow(font, "Delta Energy",
              backgroundImage, cont);

            backgroundImage = Content.Load<Texture2D>(@"Textures\screen\Desertbg3");
            menuControls = new MenuWindow(font, "Control Selection",
              backgroundImage, cont);

            gamePlay = new MenuWindow(font, "Gameplay Options",
            Content.Load<Texture2D>(@"Textures\screen\Desertbg3"), cont);

            // Windows built with null font, title and background are never added to menuList, so
            // they are not updated or drawn here. They serve as item targets that the caller can
            // recognise by reference, as MenuInput does with resumeGameMenu.
            storageDevice = new MenuWindow(null, null, null, cont);

            columnFreeRoamMode = new MenuWindow(null, null, null, cont);

            resumeGameMenu = new MenuWindow(null, null, null, cont);
            exitGame = new MenuWindow(null, null, null, cont);
            menuDebug = new MenuWindow(null, null, null, cont);
            resetLevel = new MenuWindow(null, null, null, cont);

            // This replaces the titled selectController built above. From here on the field refers
            // to this null-built window.
            selectController = new MenuWindow(null, null, null, cont);

            loadProfile = new MenuWindow(null, null, null, cont);

            purchaseGame = new MenuWindow(null, null, null, cont);
            newGame = new MenuWindow(null, null, null, cont);
            saveMenu = new MenuWindow(null, null, null, cont);
            nullMenu = new MenuWindow(null, null, null, cont);
            killMenu = new MenuWindow(null, null, null, cont);
            confirmDeleteMenuNo = new MenuWindow(null, null, null, cont);
            confirmDeleteMenuYes = new MenuWindow(null, null, null, cont);


            ///////// BUILD MENUUUUU

            ////// new game menu

            textMenu.AddMenuItem("", (newGame));


            /////////// delete menu 




            confirmDeleteMenu.AddMenuItem("No", (loadMenu));
            confirmDeleteMenu.AddMenuItem("Yes", (confirmDeleteMenuYes));

            // Stored on profile so that code outside this class can reach the delete confirmation
            // window.
            profile.menuDelete = confirmDeleteMenu;
            /// finalize - exit menu
            finalizeMenu.AddMenuItem("Yes", (exitGame));
            finalizeMenu.AddMenuItem("No", (menuMain));

            /// profiles menu



            myProfiles.AddMenuItem("Create", (textMenu));
            myProfiles.AddMenuItem("Load", (loadMenu));
            myProfiles.AddMenuItem("Save", (saveMenu));
            myProfiles.AddMenuItem("Main Menu", (menuMain));
            /// main menu             
            menuMain.AddMenuItem("New Game", (menuOptions));
            menuMain.AddMenuItem("View Controls", (controlHelp2));
            menuMain.AddMenuItem("View Credits", (audioScreen));
            menuMain.AddMenuItem("Options", (gameOptions));
            menuMain.AddMenuItem("Exit", (finalizeMenu));

            menuMain.selectedItem = 0;


            // "Yes" leads to killMenu, which has no screen of its own. "No" returns to the pause
            // menu.
            confirmMenu.AddMenuItem("Yes", (killMenu));
            confirmMenu.AddMenuItem("No", (pauseMenu));
            // Each of these screens has one item with empty text, and that item is the only way on
            // from the screen.
            controlHelp2.AddMenuItem("", (menuMain));
            controlHelp.AddMenuItem("", (pauseMenu));
            saveCompleteMenu.AddMenuItem("OK", (menuMain));
            holdMenu.AddMenuItem("", (menuMain));
            signInMenu.AddMenuItem("OK", (menuMain));
            audioScreen.AddMenuItem("", (menuMain));
            titleScreen.AddMenuItem("", (menuMain));

            endGameMenu.AddMenuItem("", (menuMain));
            gameStatus.AddMenuItem("", (menuMain));
            restate.AddMenuItem("", (menuMain));
            // loadProfiles writes itemCampaign on gameOptions.itemList[2], which is the third item
            // added here.
            gameOptions.AddMenuItem("Game Play", (gamePlay));
            gameOptions.AddMenuItem("Interface", (audioVideo));
            gameOptions.AddMenuItem("Main Menu", (menuMain));

            // strList, strList3 and strList4 are parallel. Index k gives a team's name, its image
            // key and its description, and all three are passed together to AddMenuItem.
            string[] strList = new string[4];

            strList[0] = "Desert Moon";
            strList[1] = "Dirty Deeds";
            strList[2] = "Auburn Sun";
            strList[3] = "Wild Rose";

            string[] strList3 = new string[4];

            strList3[0] = "t1";
            strList3[1] = "t2";
            strList3[2] = "t3";
            strList3[3] = "t4";

            string[] strList4 = new string[4];
            strList4[0] = "Desert Moon enjoys the solitude and serenity in the dry ocean of dunes, and races for lodging.";
            strList4[1] = "Dirty Deeds races for the means to keep racing. They'll do any kind of dirty job for cash.";
            strList4[2] = "Auburn Sun seeks the contemplative life of the desert fossil collector, and drives for extra funding.";
            strList4[3] = "Wild Rose studies the flora and fauna of the northern desert latitudes, and competes for capital.";

            string[] strList6 = new string[2];


            strList6[0] = "On";
            strList6[1] = "Off";
            // strList4b refers to the same array as strList6, not a copy. All four On/Off items
            // share it.
            string[] strList4b = strList6;


            // The last argument is an index into the option array. It is 0 ("On") for these items
            // and 1 ("Off") for Vibration.
            audioVideo.AddMenuItem("HUD Panel", (gameOptions),
                strList4b, 0);
            audioVideo.AddMenuItem("Nature Sounds", (gameOptions),
                strList4b, 0);
            audioVideo.AddMenuItem("Music", (gameOptions),
                strList4b, 0);
            audioVideo.AddMenuItem("Vibration", (gameOptions),
                strList4b, 1);

            string[] strList22 = new string[4];

            strList22[0] = "Easy";
            strList22[1] = "Medium";
            strList22[2] = "Hard";
            strList22[3] = "Ridiculous";

            // Another reference to strList22, not a copy.
            string[] strList4a = strList22;


            audioVideo.AddMenuItem("Difficulty", (gameOptions),
                strList4a, 0);
            audioVideo.AddMenuItem("Options Menu", (gameOptions));


            // Argument order matches the mission items below: options, their image keys, a
            // campaign text (null here), per-option descriptions, then the starting index.
            gamePlay.AddMenuItem("Team", (gameOptions),
                strList, strList3, null, strList4, 0);


            string[] strList5 = new string[4];
            strList5[0] = "Chase";
            strList5[1] = "Roof";
            strList5[2] = "Cockpit";
            strList5[3] = "Bumper";

            string[] strList9 = new string[4];
            strList9[0] = "The Chase View is the recommended viewport. It offers a wide angle view of the play area, independent of vehicle rotation.";
            strList9[1] = "The Roof Cam lets you see the vehicles position relative to the terrain.";
            strList9[2] = "The cockpit view gives a look and feel of actual driving conditions as seen by the driver.";
            strList9[3] = "The bumper Cam faces forward of the vehicle, and low to the terrain.";

            string[] strList8 = new string[4];
            strList8[0] = "cam1";
            strList8[1] = "cam2";
            strList8[2] = "cam3";
            strList8[3] = "cam4";

            // strList5, strList8 and strList9 are parallel in the same way as the team arrays.
            // Index 0 pairs "Chase" with "cam1" and its description.
            gamePlay.AddMenuItem("Camera View", (gameOptions), strList5, strList8, null, strList9, 0);
            gamePlay.AddMenuItem("Options Menu", (gameOptions));

            // If campaigns.xml is missing, the FileStream inside throws FileNotFoundException and
            // the constructor fails.
            LoadCampaigns();


            ourLevels = new List<missionLevel>[ourDescriptions.Count];

            string[] itemList = new string[ourDescriptions.Count];
            string[] itemList3 = new string[ourDescriptions.Count];

            // Each campaign becomes one menu item whose options are that campaign's missions. For
            // example, campaigns with 5, 2 and 4 missions give three items with 5, 2 and 4
            // options, followed by "Main Menu".
            for (int i = 0; i < ourDescriptions.Count; i++)
            {
                ourLevels[i] = new List<missionLevel>();

                // Load replaces the empty list just created with the deserialized one, so the
                // inner arrays are sized from the loaded mission count.
                Load(ourDescriptions[i].filename, i);

                string[] itemList4 = new string[ourLevels[i].Count];
                string[] itemList5 = new string[ourLevels[i].Count];
                string[] itemList7 = new string[ourLevels[i].Count];

                itemList[i] = ourDescriptions[i].campaign;
                itemList3[i] = ourDescriptions[i].description;

                for (int k = 0; k < ourLevels[i].Count; k++)
                {
                    itemList4[k] = ourLevels[i][k].missionName;
                    itemList5[k] = ourLevels[i][k].ourImage;
                    itemList7[k] = ourLevels[i][k].descrip;
                }
                // Every campaign item targets columnFreeRoamMode. The item carries the campaign's
                // description plus each mission's name, image and description.
                menuOptions.AddMenuItem(itemList[i], (columnFreeRoamMode), itemList4, itemList5, itemList3[i], itemList7, 0);
            }


            // Added after all campaign items, so its index equals ourDescriptions.Count.
            menuOptions.AddMenuItem("Main Menu", (menuMain));

            pauseMenu.AddMenuItem("End Race", (confirmMenu));
            pauseMenu.AddMenuItem("View Controls", (controlHelp));
            pauseMenu.AddMenuItem("Resume Race", (resumeGameMenu));

            // The cast picks the AddMenuItem overload that takes a MenuWindow, since a bare null
            // would not select it.
            starting.AddMenuItem("", (MenuWindow)null);

            // Only these windows are updated in MenuInput and drawn in Draw, in this order.
            menuList.Add(menuMain);
            menuList.Add(menuOptions);
            menuList.Add(pauseMenu);
            menuList.Add(gameOptions);
            menuList.Add(menuControls);
            menuList.Add(gamePlay);

            menuList.Add(controlHelp);
            menuList.Add(controlHelp2);
            menuList.Add(starting);
            menuList.Add(loadMenu);
            menuList.Add(titleScreen);
            menuList.Add(audioScreen);

            menuList.Add(endGameMenu);

            menuList.Add(audioVideo);
            menuList.Add(saveCompleteMenu);
            menuList.Add(signInMenu);
            menuList.Add(holdMenu);

            menuList.Add(gameStatus);
            menuList.Add(confirmMenu);
            menuList.Add(restate);
            menuList.Add(finalizeMenu);
            menuList.Add(myProfiles);
            menuList.Add(textMenu);
            menuList.Add(confirmDeleteMenu);

            profile.menuMain = menuMain;
            // loadProfiles runs between these assignments. The flags set after it override its
            // own, so saveMenu and gameStatus start dead whatever storage state it found.
            menuOptions.dead = false;
            loadMenu.dead = false;
            loadProfiles();
            saveMenu.dead = true;

            gameStatus.dead = true;
            // The title screen is the first active window, and WakeUp starts it.
            activeMenu = titleScreen;
            titleScreen.WakeUp();

        }

        /// <summary>
        /// Rebuilds loadMenu's items from profile.temps and sets the dead flags from storage state.
        /// Because &amp;&amp; binds tighter than ||, the test reads (device connected and storage
        /// allowed) or isXBOX is false. While isXBOX is false, the first branch runs regardless of
        /// the device. Example: temps {"a","b"} yields items "a", "b", "Profiles Menu". A null or
        /// empty temps yields "&lt;empty&gt;" and "Profiles Menu", with loadProfile marked dead.
        /// </summary>
        public void loadProfiles()
        {
            loadProfile.dead = false;
            saveMenu.dead = false;

            if (profile.device != null && profile.device.IsConnected && !profile.noStorage || isXBOX == false)
            {
                loadMenu.dead = false;


                if (profile.profileLoaded == true)
                {
                    gameStatus.dead = false;
                    saveMenu.dead = false;

                }

                if (profile.signedIn) storageDevice.dead = false;

                // Clearing first keeps repeated calls from piling up duplicate entries.
                loadMenu.itemList.Clear();

                theFiles = profile.temps;

                if (theFiles != null && theFiles.Length > 0)
                {
                    for (int j = 0; j < theFiles.Length; j++)
                    {
                        loadMenu.AddMenuItem(theFiles[j], (loadProfile), null, null, "", null, 0);
                    }
                }
                else
                {
                    loadProfile.dead = true;
                    loadMenu.AddMenuItem("<empty>", (loadProfile));

                }

                // Added in both cases of the file check, so the last item always returns to
                // myProfiles.
                loadMenu.AddMenuItem("Profiles Menu", (myProfiles));
            }
            else
            {
                loadMenu.dead = true;
                saveMenu.dead = true;

                // If the player is viewing loadMenu when storage goes away, that window is ended
                // and myProfiles is woken in its place.
                if (activeMenu == loadMenu)
                {
                    loadMenu.runningState = WindowState.Ending;
                    activeMenu = myProfiles;
                    activeMenu.WakeUp();
                }

                // The item is changed on a local copy and stored back at index 2, so the list
                // entry ends up with the new itemCampaign text.
                MenuWindow.MenuItem itemToUpdate = gameOptions.itemList[2];
                if (!profile.signedIn)
                {
                    storageDevice.dead = true;
                    itemToUpdate.itemCampaign = "Storage device(s) unavailable\nSign in for storage access.";
                }
                else
                {
                    storageDevice.dead = false;
                    itemToUpdate.itemCampaign = "No Storage Device Selected";
                }
                gameOptions.itemList[2] = itemToUpdate;
            }

        }


        /// <summary>
        /// pauseGame, transition, nextMission, endOfGame and endGame all follow the same sequence.
        /// Each marks the current window Ending before activeMenu is reassigned, sets menusRunning,
        /// and wakes the new window.
        /// </summary>
        public void pauseGame()
        {
            activeMenu.runningState = WindowState.Ending;
            activeMenu = pauseMenu;
            menusRunning = true;
            activeMenu.WakeUp();
        }
        /// <summary>
        /// Switches to the "Loading" window.
        /// </summary>
        public void transition()
        {
            activeMenu.runningState = WindowState.Ending;
            activeMenu = starting;
            menusRunning = true;
            activeMenu.WakeUp();
        }

        /// <summary>
        /// Returns to the mission selection window.
        /// </summary>
        public void nextMission()
        {
            activeMenu.runningState = WindowState.Ending;
            activeMenu = menuOptions;
            menusRunning = true;
            activeMenu.WakeUp();
        }

        public void endOfGame()
        {
            activeMenu.runningState = WindowState.Ending;
            activeMenu = endGameMenu;
            menusRunning = true;
            activeMenu.WakeUp();
        }


        /// <summary>
        /// Returns to the main menu. Both the sign-in and sign-out handlers finish through this
        /// method.
        /// </summary>
        public void endGame()
        {
            activeMenu.runningState = WindowState.Ending;
            activeMenu = menuMain;
            menusRunning = true;
            activeMenu.WakeUp();
        }

        /// <summary>
        /// Resets profile state to a fresh profile named after the gamer, rebuilds the window
        /// titles, reloads the profile list, returns to the main menu and sets showSelector. For
        /// the name "Player1", loadMenu becomes "Player1 Saved Games" and myProfiles becomes
        /// "Player1  Profiles" (two spaces). If the name is unsupported, loadMenu becomes "Saved
        /// Games" and myProfiles becomes " Profiles".
        /// </summary>
        void signin(string name)
        {
            gameStatus.dead = true;
            firstLoad = true;
            profile.currentProfile = new profile.playerProfile("");
            profile.profileLoaded = false;
            profile.noStorage = false;
            profile.killRequests();
            profile.device = null;
            profile.resetVariables();
            profile.signedIn = true;

            // Clearing temps means the loadProfiles call below lists "<empty>" until new file
            // names arrive.
            profile.temps = null;
            storageDevice.dead = false;
            profile.currentProfile.userName = name;
            profile.currentProfile.filename = name;
            loadMenu.menuTitle = "";

            if (!profile.unsupported(name)) loadMenu.menuTitle += profile.currentProfile.userName + " ";

            myProfiles.menuTitle = loadMenu.menuTitle + " Profiles";
            loadMenu.menuTitle += "Saved Games";
            loadMenu.dead = false;
            // This runs after signedIn is set to true, so storageDevice is marked alive whichever
            // branch loadProfiles takes.
            loadProfiles();
            endGame();
            profile.showSelector = true;
        }


        /// <summary>
        /// Acts only while profile.signedIn is false, so a second gamer signing in is ignored. The
        /// avatar is fetched asynchronously and finished in LoadGamerAvatar. warning is invoked
        /// directly, so a handler must be attached before any sign-in.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            //there EXISTS a signed in player
            if (!profile.signedIn)
            {
                profile.gamer = e.Gamer;
                AvatarDescription.BeginGetFromGamer(e.Gamer, LoadGamerAvatar, null);
                signin(profile.gamer.Gamertag);
                warning();
            }
        }



        /// <summary>
        /// Acts only for the gamer stored at sign-in. It resets the first campaign's option to
        /// index 0 and restores "New Game" at menuMain item 0. It then clears the profile and
        /// storage state, sets filesRequest, returns to the main menu and raises warning.
        /// </summary>
        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            if (e.Gamer == profile.gamer)
            {
                gameStatus.dead = true;
                newCount = 2;
                menuOptions.selectedItem = 0;
                MenuWindow.MenuItem itemToUpdate = menuOptions.itemList[0];
                itemToUpdate.itemSelectionIndex = 0;
                menuOptions.itemList[0] = itemToUpdate;
                itemToUpdate = menuMain.itemList[0];
                itemToUpdate.itemText = "New Game";
                menuMain.itemList[0] = itemToUpdate;
                
                profile.currentProfile = new profile.playerProfile("");

                loadMenu.dead = true;
                saveMenu.dead = true;
                myProfiles.menuTitle = "Profiles";
                loadMenu.menuTitle = "Saved Games";
                profile.noStorage = true;
                profile.device = null;
                profile.profileLoaded = false;

                profile.killRequests();
                profile.resetVariables();
                profile.signedIn = false;
                storageDevice.dead = true;
                profile.currentProfile.userName = "";
                profile.currentProfile.filename = "";
                profile.filesRequest = true;
                endGame();

                warning();

            }


        }
        /// <summary>
        /// Completes the request started in SignedInGamer_SignedIn. A renderer is created only for
        /// a valid description, so avatarRenderer is left unassigned by this call otherwise.
        /// </summary>
        void LoadGamerAvatar(System.IAsyncResult result)
        {
            profile.avatarDescription =
                AvatarDescription.EndGetFromGamer(result);

            // On some machines not all avatars are available so we should handle the
            // case where we can't determine the avatar's renderer. You can do this by
            // checking if AvatarDescription.IsValid is true.
            if (profile.avatarDescription.IsValid)
                profile.avatarRenderer = new
                    AvatarRenderer(profile.avatarDescription);
        }

        /// <summary>
        /// Reads the pad, moves every window's animation on, and hands the input to the active
        /// window. When that window answers with another one, the new window becomes active.
        /// The active window is returned as the selection, every frame, so Game1 sees which
        /// window the player is on and which one they came from. Choosing Resume Race leaves the
        /// menus for play.
        /// </summary>
        public MenuWindow MenuInput(GameTime gameTime, KeyboardState currentKeyboardState, KeyboardState previousKeyboardState)
        {
            OurContent.input.Update();
            previousGamePadState = currentGamePadState;
            // The pad index is the chosen control plus the platform offset. For example,
            // ourControl with value 1 and platformindex 0 reads ExtendedPlayerIndex 1.
            currentGamePadState = OurContent.input.GetGamePad((Nuclex.Input.ExtendedPlayerIndex)((int)profile.ourControl + OurContent.platformindex)).GetExtendedState();

            // Every registered window receives the elapsed milliseconds, including inactive ones,
            // not only the active window.
            foreach (MenuWindow window in menuList)
                window.Update(gameTime.ElapsedGameTime.TotalMilliseconds);

            newActive = activeMenu.ProcessInput(previousGamePadState, currentGamePadState, previousKeyboardState, currentKeyboardState);
            // A null result or the same window means no change, so WakeUp runs only on an actual
            // switch.
            if (newActive != null && newActive != activeMenu)
            {
                activeMenu = newActive;
                activeMenu.WakeUp();
                if (activeMenu == resumeGameMenu)
                    menusRunning = false;
            }
            return activeMenu;
        }

        public void SaveTerrain()
        {

            // Delegates to Save, which writes the selected campaign's mission list.
            Save();
        }

        public void Draw()
        {
            // Clears colour to black and depth to 1, with stencil 0, before any window is drawn.
            game.GraphicsDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, Color.Black, 1, 0);
            // Deferred sorting keeps the call order, so windows later in menuList overlap earlier
            // ones. NonPremultiplied blending treats texture alpha as straight alpha.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            foreach (MenuWindow mm in menuList)
            {
                mm.Draw(spriteBatch);

            }
            if (dotrun == true) DrawDot();
            spriteBatch.End();

        }

        /// <summary>
        /// Moves the dot between XR*493 and XR*763, clamping and reversing at each bound. With XR =
        /// 1, it starts at 493 and reaches 763 after 18 steps of 15, then turns back.
        /// </summary>
        public void DrawDot()
        {
            // The vertical position is fixed at YR * 80.
            spriteBatch.Draw(dot, new Vector2(xpos, profile.YR * 80), Color.White);
            // The step scales with XR and is cut to whole pixels: XR = 1.5 gives 22 and XR = 0.5
            // gives 7.
            xpos += (int)(15 * profile.XR * xdir);
            if (xpos >= (int)(profile.XR * 763))
            {
                xpos = (int)(profile.XR * 763);
                xdir = -1 * xdir;
            }
            if (xpos <= (int)(profile.XR * 493))
            {
                xpos = (int)(profile.XR * 493);
                xdir = -1 * xdir;
            }
        }
        /// <summary>
        /// One mission as stored in a campaign XML file, where each public field becomes an
        /// element. XmlSerializer builds structs without this constructor, so any field missing
        /// from a file gets its type's default value rather than the defaults set here.
        /// </summary>
        public struct missionLevel
        {
            public string descrip;

            public string itemText;
            public string itemList;
            public Vector3 position;
            public LevelData[] floor;
            public LevelData[] build;
            public string missionName;
            public Vector3 num;
            public string ourImage;

            public string skybox;

            public Vector3 sunPosition;
            public Vector3 sunColor;

            public string t1, t2, t3, t4;
            public float tileSizeMod;
            public float waterHeight;
            public int isBillboard;

            public string missionType;
            public string missionType2;

            public float groundWeight;

            public Vector4 specular;

            public int run;

            /// <summary>
            /// Default values: all four textures "Desert01", tile size and ground weight 1.0, water
            /// height 0, billboards on, and both mission types "all".
            /// </summary>
            public missionLevel(LevelData[] fp, string item, Vector3 pos, string theImage)
            {
                specular = Vector4.Zero;
                itemText = item;
                itemList = "";
                position = pos;
                floor = fp;
                run = 0;
                build = null;
                missionName = "";
                ourImage = theImage;
                num = Vector3.Zero;
                descrip = "";
                skybox = "";
                sunPosition = Vector3.Zero;
                sunColor = Vector3.Zero;
                t1 = "Desert01";
                t2 = "Desert01";
                t3 = "Desert01";
                t4 = "Desert01";
                tileSizeMod = 1.0f;
                waterHeight = 0.0f;
                isBillboard = 1;
                missionType = "all";
                missionType2 = "all";
                groundWeight = 1.0f;
            }
        }
        /// <summary>
        /// One placed object in a mission: position, rotation, uniform scale and a numeric type.
        /// </summary>
        public struct LevelData
        {
            public Vector3 theData;
            public Vector3 rotation;
            public float scale;
            public int type;
        }

        /// <summary>
        /// Writes ourLevels for the selected campaign to myfileN.xml, where N = selectedItem + 1
        /// (selectedItem 0 gives myfile1.xml), and creates DataTest first if needed.
        /// FileMode.Create overwrites an existing file. selectedItem must point at a campaign item,
        /// not the trailing "Main Menu" item, for that ourLevels slot to exist.
        /// </summary>
        public void Save()
        {
            if (!Directory.Exists(Content.RootDirectory + "/DataTest"))
            {
                Directory.CreateDirectory(Content.RootDirectory + "/DataTest");
            }

            FileStream myFileStream = File.Open(Content.RootDirectory + "/DataTest/myfile" + (menuOptions.selectedItem + 1) + ".xml", FileMode.Create);
            System.Xml.Serialization.XmlSerializer xmlWriter = new System.Xml.Serialization.XmlSerializer(typeof(List<missionLevel>));
            xmlWriter.Serialize(myFileStream, ourLevels[menuOptions.selectedItem]);
            myFileStream.Close();
        }

        /// <summary>
        /// Reads DataTest/&lt;campaign&gt;.xml into slot cc, replacing whatever list was there. A
        /// missing file throws from the FileStream constructor.
        /// </summary>
        public void Load(string campaign, int cc)
        {
            FileStream myFileStream = new FileStream(Content.RootDirectory + "/DataTest/" + campaign + ".xml", FileMode.Open, FileAccess.Read);
            System.Xml.Serialization.XmlSerializer xmlWriter = new System.Xml.Serialization.XmlSerializer(typeof(List<missionLevel>));

            ourLevels[cc] = (List<missionLevel>)xmlWriter.Deserialize(myFileStream);
            myFileStream.Close();
        }


        /// <summary>
        /// Signature of the warning event, raised after each sign-in or sign-out is handled.
        /// </summary>
        public delegate void Warning();

        /// <summary>
        /// One entry of campaigns.xml. filename is the mission file's base name, and Load appends
        /// ".xml" to it.
        /// </summary>
        public struct descriptions
        {
            public string filename;
            public string campaign;
            public string description;
        }

        /// <summary>
        /// Replaces ourDescriptions wholesale with the list read from DataTest/campaigns.xml. The
        /// constructor sizes ourLevels from the result.
        /// </summary>
        public void LoadCampaigns()
        {
            Stream myFileStream2 = new FileStream(Content.RootDirectory + "/DataTest/campaigns.xml", FileMode.Open, FileAccess.Read);
            System.Xml.Serialization.XmlSerializer xmlWriter2 = new System.Xml.Serialization.XmlSerializer(typeof(List<descriptions>));
            ourDescriptions = (List<descriptions>)xmlWriter2.Deserialize(myFileStream2);
            myFileStream2.Close();
        }
    }
}
