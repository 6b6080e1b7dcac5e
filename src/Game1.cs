/*
 * Runs the game's main loop in two phases. In the menu phase, profile storage, settings and
 * mission choice are handled. In the mission phase, a terrain, a set of Atv buggies and the
 * level's objects are simulated and drawn. Choosing to start builds the mission synchronously
 * through Reset, newGame and CreatePoints, while Doload repaints the loading text between steps;
 * when the menus close, Update starts a physics worker (Update2) and a timer worker on the
 * ThreadManager. The main thread and the physics worker share ourGameObjects and the physics
 * system, and the main thread spins on the volatile threadSwitch flags and Timer2.threadSwitch
 * before teardown. Callbacks from profile, menuControl and each Atv feed results back, and
 * missionOver turns a finished mission into campaign progress.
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
using Microsoft.Xna.Framework.Storage;
using Innovation;
using Nuclex.Input.Devices;

namespace Xbox360Game1
{
    /// <summary>
    /// Owns every subsystem of the game; the static holders profile and OurContent carry the state
    /// it shares with the menus, storage code and game objects.
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        GraphicsDevice device;
        /// <summary>
        /// Full back-buffer viewport set up in Initialize.
        /// </summary>
        Viewport defaultViewport;
        SpriteBatch spriteBatch;
        SpriteFont font;
        Matrix projectionMatrix;
        Matrix viewMatrix;
        /// <summary>
        /// Replaced by each newGame; it stays null until the first mission is built, and the
        /// killProfile handler checks for that.
        /// </summary>
        Data missionData = null;
        /// <summary>
        /// Per-eye render targets for the red-cyan 3D mode drawn in DrawAll.
        /// </summary>
        RenderTarget2D leftTarget, rightTarget;

        /// <summary>
        /// Filled through an out parameter by the TerrainMap constructor, then handed by ref to the
        /// buggies and level objects for ground heights.
        /// </summary>
        public HeightMapInfo heightMapInfo;

        private FPSCamera camera;
        public TerrainMap ourTerrain = null;

        /// <summary>
        /// newGame adds the buggies first, in CarObjects order, and then CreatePoints appends level
        /// objects; Update2, DrawAll, the HUD and killOldGame index this list on that order.
        /// </summary>
        private List<GameObject> ourGameObjects;

        /// <summary>
        /// Runs the physics, timer and loading delegates as threads and is kept in Components for
        /// the whole run.
        /// </summary>
        private ThreadManager tmgr2;
        private ThreadCode physicsCode = null;
        /// <summary>
        /// An index of -1 means no physics worker is running; Update and Reset test it before
        /// adding or killing a thread.
        /// </summary>
        private int threadIndex = -1;
        private ThreadCode timerCode2 = null;
        private int timerthreadIndex = -1;
        private ThreadCode smoothCode = null;
        private int smooththreadIndex = -1;

        /// <summary>
        /// Set when a mission starts and cleared by LoadContent, Reset and EndGame.
        /// </summary>
        private bool hudActive = true;

        /// <summary>
        /// threadSwitch is true while Update2's body runs, and Reset and Update spin on it and on
        /// threadSwitch3; volatile keeps those loops reading fresh values. While threadSwitch4 is
        /// set, the menu branch of Update skips base.Update.
        /// </summary>
        private volatile bool threadSwitch = false, threadSwitch3 = false, threadSwitch4 = false, threadSwitch5=false;
        
        private KeyboardState previousKeyboardState, currentKeyboardState;
        /// <summary>
        /// originalMouseState is captured with the mouse at screen centre in Reset, and free-flight
        /// mouse deltas are measured against it.
        /// </summary>
        private MouseState originalMouseState, currentMouseState, previousMouseState;
        /// <summary>
        /// Loading-screen text that newGame builds step by step and Doload draws and extends with
        /// dots.
        /// </summary>
        private string tester="";
        /// <summary>
        /// carIndex picks the player's buggy in CarObjects; thety counts Doload calls.
        /// </summary>
        private int carIndex=0, thety=0;
        /// <summary>
        /// Content2 holds per-mission assets and is unloaded and rebuilt by each newGame; Content3
        /// holds the font and menu assets loaded once in LoadContent.
        /// </summary>
        private ContentManager Content2 = null, Content3;
        /// <summary>
        /// Set while the starting window is active and cleared once it has closed; it drives the
        /// two-stage start in ProcessMenu.
        /// </summary>
        private bool closeWindow = false;

        private List<Atv> CarObjects;
        /// <summary>
        /// The player's buggy, CarObjects[carIndex].
        /// </summary>
        private Atv CarObject;
        /// <summary>
        /// The window MenuInput returned on the previous ProcessMenu call, used to spot a move from
        /// game options back to the main menu.
        /// </summary>
        MenuWindow oldMenuSelection = null;

        private int cameraToggle = 1;
        /// <summary>
        /// Free-flight yaw and pitch in radians, changed by mouse movement in ProcessInput.
        /// </summary>
        private float leftrightRot = MathHelper.PiOver2, updownRot = -MathHelper.Pi / 6;
        Matrix cameraRotation;
        private Vector3 cameraPosition = new Vector3(130, 50, 10);
        private Vector3 cameraOriginalTarget = new Vector3(0, 0, -1);
        private Vector3 cameraOriginalUpVector = new Vector3(0, 1, 0);
        private Vector3 cameraRotatedUpVector;
        private Vector3 cameraRotatedTarget;
        private Vector3 cameraFinalTarget;

        /// <summary>
        /// Sign-in state recorded when a mission is built, compared once the starting window
        /// closes.
        /// </summary>
        private bool lastSign = false;
        private Physics ourPhysics;
        private Vector3 cpv = Vector3.Zero;
        /// <summary>
        /// oldTime is the step length for the next physics integration; its first value, 0.016 s,
        /// equals one frame at 60 Hz. strsize is the measured width of the damage text.
        /// </summary>
        private float oldTime = 0.016f, strsize=0;
        private string strtext="";
        
        /// <summary>
        /// Set when resuming from the pause menu so JoystickInput2 drops the stale pad state.
        /// </summary>
        private bool resumeGame = false;
        private ExtendedGamePadState lastGamePadState, currentGamePadState;
        private float xDifference, yDifference;

        /// <summary>
        /// Set by the exit menu item; Update calls Exit once it sees it.
        /// </summary>
        private bool leave = false;

        /// <summary>
        /// Switches UpdateViewMatrix from the chase cameras to keyboard and mouse flight.
        /// </summary>
        private bool freeFlight = false;

        /// <summary>
        /// Per-eye offset added to the camera's eye point in UpdateViewMatrix; zero outside 3D
        /// mode.
        /// </summary>
        private Vector3 DPosition = Vector3.Zero;
        private Vector3 DTarget = Vector3.Zero;
        /// <summary>
        /// olTime holds the frame rate computed in DrawAll.
        /// </summary>
        private float olTime = 0, olTime2 = 0;

        /// <summary>
        /// Toggled with F10; renders the scene twice as a red-cyan anaglyph.
        /// </summary>
        private bool active3D = false;

        /// <summary>
        /// Set after a successful mission end; the next Update waits for the workers and calls
        /// missionOver, and Draw draws nothing while it is set.
        /// </summary>
        private bool resetGame = false;

        /// <summary>
        /// Handler for profile.notifyActive, wired in LoadContent. Each id value runs its own
        /// independent checks below, and some checks serve several ids: 0, 2 and 4 all request the
        /// file list.
        /// </summary>
        public void switchEvent(int id)
        {

            if (id == 0)
            {
                // Without a connected storage device, or with storage turned off, the save menu is
                // disabled.
                if (profile.device == null || !profile.device.IsConnected || profile.noStorage)
                {
                    OurContent.menuControl.saveMenu.dead = true;
                }
                else
                {
                    // On the first notification, a signed-in gamer's profile file, named after the
                    // gamertag, is queued for loading and the hold window is opened; Draw performs
                    // the load while profile.loadRequest is set.
                    if (OurContent.menuControl.firstLoad)
                    {
                        if (profile.gamer != null)
                        {
                            profile.currentProfile.filename = profile.gamer.Gamertag;
                            profile.loadRequest = true;
                            OurContent.menuControl.holdMenu.runningState = WindowState.Starting;
                        }
                    }

                    // Saving is enabled once a profile is loaded and a gamer is signed in.
                    if (profile.profileLoaded && profile.signedIn)
                        OurContent.menuControl.saveMenu.dead = false;
                }
                // firstLoad is cleared on every id 0 call, so a later call does not repeat the
                // gamertag load unless firstLoad is set again elsewhere.
                OurContent.menuControl.firstLoad = false;
            }

            try
            {
                // ids 1 and 3 refresh the profile list; any exception from the refresh is
                // discarded so the rest of the event still runs.
                if (id == 1 || id == 3)
                {
                    OurContent.menuControl.loadProfiles();
                }
            }
            catch { }

            // id 10 closes the game; the remaining checks in this call still run.
            if (id == 10)
                Exit();


            // Storage sizes are byte counts divided by 1,000,000 with the remainder dropped, so
            // 4,294,967,296 bytes shows as 4294, printed as 4,294 with English group separators. A
            // # placeholder prints no digits for zero, so 0 MB shows an empty number.
            if (id == 0 && profile.device != null && profile.device.IsConnected)
            {
                // Menu items are copied out, edited and stored back into itemList, the pattern
                // used for every item change in this class.
                MenuWindow.MenuItem temp = OurContent.menuControl.gameOptions.itemList[2];
                temp.itemCampaign = string.Format("{0:#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#}", profile.device.TotalSpace / 1000000) + " MegaBytes Total.\n" + string.Format("{0:#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#,#}", profile.device.FreeSpace / 1000000) + " MegaBytes Free.";
                OurContent.menuControl.gameOptions.itemList[2] = temp;
            }
          
            // id 4 returns to the main menu unless the options or end-game menu is on screen: the
            // active and hold windows are told to end and the main menu is woken.
            if (id == 4 && OurContent.menuControl.activeMenu != OurContent.menuControl.menuOptions && OurContent.menuControl.activeMenu != OurContent.menuControl.endGameMenu)
            {
                OurContent.menuControl.holdMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.menuMain;
                OurContent.menuControl.activeMenu.WakeUp();

                MenuWindow.MenuItem temp = OurContent.menuControl.menuMain.itemList[0];

                // The first main-menu entry reads Play Game when a profile is loaded and New Game
                // otherwise.
                if (profile.profileLoaded)
                {
                    temp.itemText = "Play Game";
                    OurContent.menuControl.menuMain.itemList[0] = temp;
                    OurContent.menuControl.saveMenu.dead = false;
                }
                else
                {
                    temp.itemText = "New Game";
                    OurContent.menuControl.menuMain.itemList[0] = temp;
                }
            }

            // ids 0, 2 and 4 ask for the file-name list; Draw calls profile.Filenames while
            // filesRequest is set.
            if (id == 0 || id == 2 || id == 4)
                profile.filesRequest = true;

            // id 3 returns to the main menu and copies the profile's settings into the menu items,
            // the reverse of commitSettings.
            if (id == 3)
            {
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.holdMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.menuMain;
                OurContent.menuControl.activeMenu.WakeUp();
                MenuWindow.MenuItem temp = OurContent.menuControl.menuMain.itemList[0];

                if (profile.profileLoaded)
                {
                    // A label still reading New Game syncs music to the profile: music 0 resumes
                    // playback, any other value stops it. The else belongs to the inner music
                    // test.
                    if (temp.itemText == "New Game")
                        if (profile.currentProfile.music == 0)
                        {
                            if (OurContent.theAudio != null)
                                if (profile.currentProfile.music == 0)
                                    OurContent.theAudio.resume();
                        }
                        else
                            OurContent.theAudio.stop();
                    temp.itemText = "Play Game";
                    OurContent.menuControl.menuMain.itemList[0] = temp;
                    OurContent.menuControl.gameStatus.dead = false;
                }
                else
                {
                    temp.itemText = "New Game";
                    OurContent.menuControl.menuMain.itemList[0] = temp;
                }
                // The cursor goes back to the first main-menu entry.
                OurContent.menuControl.menuMain.selectedItem = 0;

                OurContent.menuControl.menuOptions.dead = false;
                // The options menu selects the profile's campaign as its current item.
                OurContent.menuControl.menuOptions.selectedItem = profile.currentProfile.campaign;

                temp = OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem];
                // Mission counts are used minus one as item indexes and clamped into the
                // campaign's level list: a count of 5 with 3 levels gives index 2, and a count of
                // 0 gives index 0.
                temp.itemSelectionIndex = (int)MathHelper.Clamp(profile.currentProfile.mission[profile.currentProfile.campaign] - 1, 0, OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem].Count - 1);
                OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem] = temp;

                // audioVideo items 0 to 4 hold hud panel, verbal reports, music, vibrate and
                // difficulty; gamePlay items 0 and 1 hold team and camera view. commitSettings
                // reads the same slots back.
                temp = OurContent.menuControl.audioVideo.itemList[0];
                temp.itemSelectionIndex = profile.currentProfile.hudPanel;
                OurContent.menuControl.audioVideo.itemList[0] = temp;

                temp = OurContent.menuControl.audioVideo.itemList[1];
                temp.itemSelectionIndex = profile.currentProfile.verbalReports;
                OurContent.menuControl.audioVideo.itemList[1] = temp;

                temp = OurContent.menuControl.audioVideo.itemList[2];
                temp.itemSelectionIndex = profile.currentProfile.music;
                OurContent.menuControl.audioVideo.itemList[2] = temp;

                temp = OurContent.menuControl.audioVideo.itemList[3];
                temp.itemSelectionIndex = profile.currentProfile.vibrate;
                OurContent.menuControl.audioVideo.itemList[3] = temp;

                temp = OurContent.menuControl.audioVideo.itemList[4];
                temp.itemSelectionIndex = profile.currentProfile.difficulty;
                OurContent.menuControl.audioVideo.itemList[4] = temp;

                temp = OurContent.menuControl.gamePlay.itemList[0];
                temp.itemSelectionIndex = profile.currentProfile.team;
                OurContent.menuControl.gamePlay.itemList[0] = temp;

                temp = OurContent.menuControl.gamePlay.itemList[1];
                temp.itemSelectionIndex = profile.currentProfile.camView;
                OurContent.menuControl.gamePlay.itemList[1] = temp;

                // The mission name uses the mission count minus one without the clamp above, so it
                // needs a count from 1 up to the campaign's number of selections.
                profile.currentProfile.campaignText = OurContent.menuControl.menuOptions.itemList[profile.currentProfile.campaign].itemText;
                profile.currentProfile.missionText = OurContent.menuControl.menuOptions.itemList[profile.currentProfile.campaign].itemSelection[profile.currentProfile.mission[profile.currentProfile.campaign] - 1];
            }
        }
        /// <summary>
        /// Handler for menuControl's warning event, wired in LoadContent; it ends the current
        /// mission data, does nothing before the first mission exists, and discards any exception.
        /// </summary>
        public void killProfile()
        {
            try
            {
                if (missionData != null)
                    missionData.kill();
            }
            catch { }
        }

        /// <summary>
        /// Wires the focus events, graphics and content, and builds the worker delegates. No worker
        /// starts here; Update adds the physics and timer threads only when the menus close.
        /// </summary>
        public Game1()
        {
            Activated += new System.EventHandler<System.EventArgs>(Game1_Activated);
            Deactivated += new System.EventHandler<System.EventArgs>(Game1_Deactivated);

            graphics = new GraphicsDeviceManager(this);
            // The new ContentManager replaces the default one; the next line assigns Content to
            // itself, and that single manager is then shared with profile and OurContent.
            Content = new ContentManager(Services);
            Content = this.Content;
            Content.RootDirectory = "Content";
            profile.Content = this.Content;
            OurContent.Content = this.Content;
            Components.Add(new GamerServicesComponent(this));
            // Fixed steps with vsync are used in the menus; Update switches fixed steps off when a
            // mission starts and back on when the menus return.
            IsFixedTimeStep = true;
            this.graphics.SynchronizeWithVerticalRetrace = true;

            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

            // XX and YY hold the back-buffer size, and XR and YR its scale against 1280x720, both
            // 1 here. XE and YE hold its offset from a centred 1024x768 area: (1280-1024)/2 = 128
            // and (720-768)/2 = -24.
            profile.XX = graphics.PreferredBackBufferWidth;
            profile.YY = graphics.PreferredBackBufferHeight;
            profile.XR = profile.XX / 1280.0f;
            profile.YR = profile.YY / 720.0f;
            profile.XE =( profile.XX - 1024f)/2f;
            profile.YE = (profile.YY - 768f) / 2f;
            // The ThreadManager runs ThreadCode delegates: Update2 is the physics body, Doload
            // draws the loading screen, and Timer2.actionTimer drives the mission clock.
            tmgr2 = new ThreadManager(this);
            Components.Add(tmgr2);
            physicsCode = new ThreadCode(Update2);
            smoothCode = new ThreadCode(Doload);
            if (timerCode2 == null)
                timerCode2 = new ThreadCode(Timer2.actionTimer);
            IsMouseVisible = true;
        }


        /// <summary>
        /// Losing focus pauses the music and sound cues and mutes the Default category; any
        /// exception is swallowed, for example one raised before LoadContent has created the audio.
        /// </summary>
        private void Game1_Deactivated(object sender, System.EventArgs e)
        {
            try
            {
                if (OurContent.theAudio != null)
                    OurContent.theAudio.pause();
                if (OurContent.audioCategory != null)
                    OurContent.audioCategory.Pause();
                OurContent.audioCategory.SetVolume(0);
            }
            catch { }
        }
        /// <summary>
        /// On regaining focus, music resumes when the profile's music setting is 0, which means on
        /// throughout this class. If the media player had stopped, the music is also reset and
        /// played.
        /// </summary>
        private void Game1_Activated(object sender, System.EventArgs e)
        {
            try
            {
                if (OurContent.theAudio != null)
                    if (profile.currentProfile.music == 0)
                        OurContent.theAudio.resume();
                if (MediaState.Stopped == MediaPlayer.State)
                {
                    if (OurContent.theAudio != null)
                        if (profile.currentProfile.music == 0)
                            OurContent.theAudio.reset();
                    if (OurContent.theAudio != null)
                        if (profile.currentProfile.music == 0)
                            OurContent.theAudio.play();
                }
                if (OurContent.audioCategory != null)
                    OurContent.audioCategory.Resume();
                // Cue volume returns to 0.5 only during a mission; in the menus it keeps its
                // current value, including the 0 set on deactivation.
                if (!OurContent.menuControl.menusRunning)
                    OurContent.audioCategory.SetVolume(0.5f);
            }
            catch { }
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Both branches compute width over height, for example 1280/720 ≈ 1.78; the
            // projections here, in LoadContent and in Reset all reuse this ratio.
            if (graphics.IsFullScreen)
                OurContent.aspectRatio = 1.0f * graphics.GraphicsDevice.Viewport.Width / graphics.GraphicsDevice.Viewport.Height;
            else
                OurContent.aspectRatio = (float)graphics.GraphicsDevice.Viewport.Width / (float)graphics.GraphicsDevice.Viewport.Height;
            // 45-degree vertical field of view with clip planes from 0.1 to 500 units.
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), OurContent.aspectRatio, 0.1f, 500.0f);
            
            // Fog values are static in GlobalShaderFog and are set once here for the whole run.
            GlobalShaderFog.FogAltitudeScale = 50;
            GlobalShaderFog.FogColor = Color.White;
            GlobalShaderFog.FogFar = 300;
            GlobalShaderFog.FogNear = 0;
            GlobalShaderFog.FogOn = true;
            GlobalShaderFog.FogThining = 2000;

            ourGameObjects = new List<GameObject>();

            device = graphics.GraphicsDevice;
            spriteBatch = new SpriteBatch(device);

            // The default viewport covers the whole back buffer; Height * 4 / 4 is the full
            // height.
            defaultViewport = device.Viewport;
            defaultViewport.X = 0;
            defaultViewport.Y = 0;
            defaultViewport.Width = device.Viewport.Width;
            defaultViewport.Height = device.Viewport.Height * 4 / 4;

            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.CornflowerBlue, 1.0f, 0);
            device.Viewport = defaultViewport;

            // The audio component is created only once, and killOldGame keeps it in Components, so
            // music survives mission changes.
            if (OurContent.theAudio == null)
            {
                OurContent.theAudio = new GameComponent1(this, spriteBatch, font, Content);


                Components.Add(OurContent.theAudio);
            }
            base.Initialize();
        }

        /// <summary>
        /// Loads content that lasts for the whole run: font, menus, engine services, effects, XACT
        /// audio and render targets.
        /// </summary>
        protected override void LoadContent()
        {
            hudActive = false;
            ourGameObjects.Clear();

            // Content3 is kept apart from Content2, which newGame unloads and rebuilds, so the
            // font and menus outlive every mission.
            Content3 = new ContentManager(Services);
            Content3.RootDirectory = "Content";
            font = Content3.Load<SpriteFont>(@"Font\Texture");
            profile.spriteFont = font;

            OurContent.menuControl = new menuControl(this, spriteBatch, font, Content3);
            // killProfile answers menu warnings, and switchEvent answers profile notifications.
            OurContent.menuControl.warning += new menuControl.Warning(killProfile);
            profile.notifyActive += new profile.Activation(switchEvent);

            Engine.SetupEngine(graphics, this);
            camera = new FPSCamera();
            Engine.Services.AddService(typeof(Camera), camera);
            camera.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), OurContent.aspectRatio, 0.1f, 250.0f);

            // The current JigLibX system is cleared before a Physics service is registered, and
            // ourPhysics is then taken back from the service container.
            JigLibX.Physics.PhysicsSystem.CurrentPhysicsSystem = null;
            Engine.Services.AddService(typeof(Physics), new Physics());
            ourPhysics = null;
            ourPhysics = Engine.Services.GetService<Physics>();

            OurContent.flameTexture = Content.Load<Texture2D>("Textures/flame");
            OurContent.noiseTexture = Content.Load<Texture3D>("Textures/noise4");
            OurContent.flameEffect = Content.Load<Effect>("Effects/BillboardFlame");
            OurContent.bumpmapEffect = Content.Load<Effect>(@"Effects\Shader");

            // One XACT engine, one wave bank and two sound banks read from the same file.
            // audioCategory is the Default category, whose volume and pause state change on focus,
            // pause and mission events.
            OurContent.audioEngine = new AudioEngine(@"Content\Audio\DunePatrol.xgs");
            OurContent.waveBank = new WaveBank(OurContent.audioEngine, @"Content\Audio\Wave Bank.xwb");
            OurContent.soundBank = new SoundBank(OurContent.audioEngine, @"Content\Audio\Sound Bank.xsb");
            OurContent.soundBank2 = new SoundBank(OurContent.audioEngine, @"Content\Audio\Sound Bank.xsb");
            OurContent.audioCategory = OurContent.audioEngine.GetCategory("Default");
            OurContent.audioCategory.SetVolume(0.5f);

            base.LoadContent();

            // One Update with an empty GameTime runs with menusRunning already true, so components
            // update once before the first frame.
            GameTime firstTime = new GameTime();
            OurContent.menuControl.menusRunning = true;
            base.Update(firstTime);
            tester = "";

            // Eye targets are fixed at 1280x720, the back-buffer size set in the constructor.
            leftTarget = new RenderTarget2D(device, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            rightTarget = new RenderTarget2D(device, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            // shadow, shadowTarget and carMenu take the back-buffer size from profile; carMenu is
            // where Doload composes the loading screen.
            OurContent.shadow = new RenderTarget2D(device, profile.XX / 1, profile.YY, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            OurContent.shadowTarget = new RenderTarget2D(device, profile.XX / 1, profile.YY / 1, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            OurContent.carMenu = new RenderTarget2D(device, profile.XX / 1, profile.YY / 1, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
        }

        /// <summary>
        /// Attached to every buggy's warning by newGame, so it hears events from all buggies. id is
        /// the reporting car's index and is compared with the player's CarObject.ourIndex; nothing
        /// happens once the mission has ended.
        /// </summary>
        private void lapEvent(int id, int lap, string message)
        {
            if (!missionData.endGame)
            {
                if (missionData.endGame)
                    return;
                // A message containing kill ends the mission only when it comes from the player's
                // car.
                if (message.Contains("kill"))
                {
                    if (id == CarObject.ourIndex)
                        missionData.kill();
                }
                else
                {
                    // A lap of zero or below carries an objective message, which is completed only
                    // for a living player car.
                    if (lap <= 0)
                    {
                        if (id == CarObject.ourIndex && CarObject.alive == true)
                            missionData.Complete(message);
                    }
                    if (lap > 0)
                    {
                        // With numLaps 3, laps 1 and 2 report Lap n complete to the player. A lap
                        // count reaching numLaps from any car kills the mission data, calls
                        // EndGame(1, 1) and puts the player's buggy on autodrive.
                        if (lap < OurContent.numLaps)
                        {
                            if (id == CarObject.ourIndex)
                                missionData.Complete("Lap " + lap + " complete.");
                        }
                        else
                        {
                            missionData.kill();
                            missionData.EndGame(1, 1);
                            CarObject.theStates.autodrive = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tears down the previous mission. It stops the timer and waits for its worker, unloads
        /// the terrain, removes every car and object from Components and from the physics system,
        /// then strips the remaining components. Reset stops the physics worker before newGame
        /// calls this.
        /// </summary>
        void killOldGame()
        {
            // Clearing threadIndex makes Update start a new physics worker when the menus next
            // close.
            threadIndex = -1;
            Timer2.TimerPause();
            Timer2.TimerKill();
            // Spins until the timer worker's flag drops, so the timer code is not running while
            // its objects are freed.
            while (Timer2.threadSwitch)
            { }

            // Sound cues stop at once rather than fading out.
            OurContent.audioCategory.Stop(AudioStopOptions.Immediate);
            if (ourTerrain != null)
            {
                ourTerrain.Unload();
                ourTerrain.Dispose();
            }
           
            if (CarObjects != null)
                if (CarObjects.Count > 0)
                {
                    // Cars are removed from the end backwards. They fill the first
                    // CarObjects.Count slots of ourGameObjects, so RemoveAt(m) drops the same car
                    // there without shifting the cars still to be removed.
                    for (int m = CarObjects.Count - 1; m >= 0; m--)
                    {
                        this.Components.Remove(CarObjects[m]);
                        ourPhysics.PhysicsSystem.RemoveBody(CarObjects[m].theBullet.PhysicsObject.Body);
                        ourPhysics.PhysicsSystem.CollisionSystem.RemoveCollisionSkin(CarObjects[m].theBullet.PhysicsObject.CollisionSkin);
                        CarObjects[m].Unload();
                        ourGameObjects.RemoveAt(m);
                        CarObjects[m] = null;
                    }
                    CarObject = null;
                    CarObjects.Clear();
                    CarObjects = null;
                }
            // The remaining level objects are taken from the front until the list is empty. Each
            // one's body and collision skin leave the physics system, and the using block disposes
            // its bullet. An exception there is swallowed so Unload and removal still happen.
            while (ourGameObjects.Count > 0)
            {
                try
                {
                    if (ourGameObjects[0].theBullet != null)
                    using (ourGameObjects[0].theBullet)
                    {
                    if (Components.Contains(ourGameObjects[0]))
                        Components.Remove(ourGameObjects[0]);
                    ourPhysics.PhysicsSystem.RemoveBody(ourGameObjects[0].theBullet.PhysicsObject.Body);
                    ourPhysics.PhysicsSystem.CollisionSystem.RemoveCollisionSkin(ourGameObjects[0].theBullet.PhysicsObject.CollisionSkin);
                    if (ourGameObjects[0].theBullet.theController != null)
                    {
                        ourGameObjects[0].theBullet.theController = null;
                    }
                        ourGameObjects[0].theBullet = null;
                    }
                }
                catch { }
                ourGameObjects[0].Unload();
                ourGameObjects[0] = null;
                ourGameObjects.RemoveAt(0);
            }

            // Strips every game component except the audio component, so music survives the change
            // of mission, and the GamerServicesComponent and ThreadManager added in the
            // constructor, which the game needs for its whole run.
            for (int m =this.Components.Count-1; m >=0; m--)
            {
                if (this.Components.IndexOf(OurContent.theAudio) != m && !(this.Components[m] is GamerServicesComponent) && this.Components[m] != tmgr2)
                    this.Components.RemoveAt(m);
            }
            // The list is dropped; newGame creates a fresh one before building the next mission.
            ourGameObjects.Clear();
            ourGameObjects = null;
            Timer2.TimerKill();
        }
        /// <summary>
        /// Builds a mission from the selected campaign and level. It frees the old mission, reloads
        /// per-mission content, reads counts and mission type from the level entry, creates mission
        /// data, terrain and buggies, then places the level objects. Doload redraws the loading
        /// text between steps.
        /// </summary>
        void newGame()
        {
            // The old mission has to be gone before Content2, which its assets came from, is
            // unloaded.
            killOldGame();
            if (Content2 != null)
            {
                try
                {
                    Content2.Unload();
                    Content2.Dispose();
                }
                catch { }
            }
            Content2 = null;
            Content2 = new ContentManager(Services);
            Content2.RootDirectory = "Content";
            // Two collections around WaitForPendingFinalizers also reclaim objects whose
            // finalizers ran after the first pass.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            tester = "\nPreparing game arena. ";
            Doload(null);

            freeFlight = false;         

            // The selected level is ourLevels[campaign][mission]: the campaign is the options
            // menu's selected item, and the mission is that item's selection index.
            OurContent.OldTerrain = OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex];
            // OldTerrain.floor is replaced with a new array of the same length, and the selected
            // level's floor elements are copied into it.
            OurContent.OldTerrain.floor = new menuControl.LevelData[OurContent.OldTerrain.floor.Length];
            OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].floor.CopyTo(OurContent.OldTerrain.floor, 0);

            profile.resetRecord();
            OurContent.clear();
            OurContent.placementLaps = 0;
            // The level's num vector packs its counts: Z is the enemy team, Y the number of
            // buggies and X the number of laps, so (3, 4, 1) gives 3 laps, 4 buggies and team 1.
            OurContent.enemyTeam = (int)OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].num.Z;
            OurContent.numBuggy = (int)OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].num.Y;
            OurContent.numLaps = (int)OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].num.X;

            // One lap-time slot per lap, each starting at zero.
            OurContent.lapTime = new float[OurContent.numLaps];
            OurContent.airTime = 0;
            for (int m = 0; m < OurContent.numLaps; m++)
                OurContent.lapTime[m] = 0;


            // Menu settings are written to the profile before the mission reads them.
            commitSettings();
            OurContent.missionType = OurContent.menuControl.ourLevels[OurContent.menuControl.menuOptions.selectedItem][OurContent.menuControl.menuOptions.itemList[OurContent.menuControl.menuOptions.selectedItem].itemSelectionIndex].missionType;

            resetGame = false;
            // New list for this mission; the buggies go in first, then CreatePoints adds the level
            // objects.
            ourGameObjects = new List<GameObject>();
            if (ourTerrain != null)
                ourTerrain.killTerrain();
            OurContent.running = false;


            if (missionData != null)
                missionData.Dispose();

            missionData = null;
            // Mission data loads through Content3, so it is not unloaded with Content2.
            missionData = new Data(this, this.Content3, spriteBatch, Content3.Load<SpriteFont>(@"Font\Texture"));

			freeFlight=false;         

            carIndex = 0;
            // Free flight starts at 45 degrees of yaw and -7.5 degrees of pitch (PiOver4 / 6).
            leftrightRot = MathHelper.PiOver4;
            updownRot = -MathHelper.PiOver4 / 6;
            
            threadIndex = -1;
            timerthreadIndex = -1;
            
            tester += "\nSetting up physics. ";
            Engine.GameScreens.Clear();
            // A camera is rebuilt only if none exists; otherwise the FPSCamera registered in
            // LoadContent is kept.
            if (camera == null)
            {
                Engine.Services.RemoveService(typeof(Camera));
                camera = new FPSCamera();
                Engine.Services.AddService(typeof(Camera), camera);
            }
            tester += " done";

            tester += "\nInitializing Terrain. ";
            Doload(null);
            ourTerrain = null;
            // The terrain constructor fills heightMapInfo, which the buggies and CreatePoints
            // read. CarObjects still holds the previous value here, and ourTerrain.ourGameObjects
            // is pointed at the new list further down.
            ourTerrain = new TerrainMap(this, Content2, out heightMapInfo, spriteBatch, CarObjects);

            tester += " done";

            tester += "\nCreating world objects. ";
            Doload(null);
            OurContent.boneTransforms = null;
            if (CarObjects != null)
                CarObjects.Clear();
            CarObjects = null;
            CarObjects = new List<Atv>();
            // numBuggy buggies are created; each is added to ourGameObjects, loaded, given
            // lapEvent as its warning handler and registered as a component, so CarObjects and
            // ourGameObjects hold it at the same index.
            for (int m = 0; m < OurContent.numBuggy; m++)
            {
                CarObjects.Add
                    (new Atv(
                        ref heightMapInfo, Content2, 
                        this, ref ourGameObjects,
                        ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor)
                    );
                ourGameObjects.Add(CarObjects[CarObjects.Count - 1]);
                
                CarObjects[CarObjects.Count - 1].Load();
                CarObjects[CarObjects.Count - 1].warning = new Atv.Warning(lapEvent);
                Components.Add(CarObjects[CarObjects.Count - 1]);

            
            }

            // Matrices are updated only after every buggy exists; the player takes car carIndex,
            // and the camera starts at its position.
            for (int m = 0; m < OurContent.numBuggy; m++)
                CarObjects[m].UpdateMatrices();
            CarObject = CarObjects[carIndex];
            camera.Position = CarObject.Position;
            camera.Target = CarObject.Orientation.Right;
            // The terrain is given the new buggy list rather than the one passed to its
            // constructor.
            ourTerrain.ourGameObjects = CarObjects;

            tester += " done";
            
            tester += "\nApplying player settings. ";
            Doload(null);
            // Terrain setup runs after the cars exist; CreatePoints then needs heightMapInfo and
            // the lens flare's light settings.
            ourTerrain.setup();
            CreatePoints();
        }

        /// <summary>
        /// Runs on the main thread, which also draws the loading screen. Every worker must be idle
        /// before newGame destroys the world.
        /// </summary>
        private void Reset()
        {
            // MonoGame draws only on the main thread, so newGame draws the loading screen (Doload)
            // itself as each step begins.
            
            IsMouseVisible = false;
            // The loading text is cleared, and the profile and timer are paused before the waits
            // below.
            tester = "";
            profile.isPaused = true;
            Timer2.TimerPause();
            // Spin until the timer, physics and third worker flags drop, then stop the physics and
            // timer threads, so none of them runs during teardown.
            while (Timer2.threadSwitch)
            {

            }
            while (this.threadSwitch)
            {

            }
            while (this.threadSwitch3)
            {
 
            }
            // The physics and timer workers are killed together, keyed on the physics index.
            if (threadIndex != -1)
            {
                tmgr2.KillThread(threadIndex);
                threadIndex = -1;
                tmgr2.KillThread(timerthreadIndex);
                timerthreadIndex = -1;
            }
           
            // Builds the whole mission, drawing loading frames as it goes.
            newGame();
            // The mission camera draws out to 500 units, twice the 250 set in LoadContent.
            camera.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), OurContent.aspectRatio, 0.1f, 500.0f);
            // The mouse is centred, and that state is saved as the origin for free-flight mouse
            // deltas.
            Mouse.SetPosition(device.Viewport.Width / 2, device.Viewport.Height / 2);
            originalMouseState = Mouse.GetState();
            hudActive = false;            
            if (profile.currentProfile.music == 0)
            {
                OurContent.theAudio.reset(true);
                OurContent.theAudio.play();
            }
            OurContent.menuControl.gameStatus.dead = false;
            profile.filesRequest = false;
            profile.msgRequest = false;
            profile.textRequest = false;
            // Cue volume drops to 0.25 for the mission start; resuming from the pause menu later
            // sets it to 0.5.
            OurContent.audioCategory.SetVolume(0.25f);
            tester+=" done";
            tester+="\nReady to roll.";
            // Hands the objective list built from OurContent.currentProfile to missionData.
            stateObjectives();
            tmgr2.KillThread(smooththreadIndex);
            smooththreadIndex = -1;
            // missionType is also the name of the cue played to open the mission.
            OurContent.soundBank.PlayCue(OurContent.missionType);
        }


        /// <summary>
        /// Places each build entry of the loaded level. A first pass sets every entry's height from
        /// the height map; a second pass creates an object of the matching class for each type,
        /// adds it as a component and appends it to ourGameObjects after the cars.
        /// </summary>
        void CreatePoints()
        {
            for (int m = 0; m < OurContent.OldTerrain.build.Length; m++)
            {
                // Height offset by type: 0 for type 1 and any unlisted type, 0.5 for a waypoint, 2
                // for a ball or gas, 2.5 for fire, 6.25 for signs (types 5 to 20) and 10 for
                // prizes (types 22 and 23).
                float off=0;

                if (OurContent.OldTerrain.build[m].type == 1) off = 0;
                if (OurContent.OldTerrain.build[m].type == 2) off = 2;//ball
                if (OurContent.OldTerrain.build[m].type == 3) off = 2;//gas
                if (OurContent.OldTerrain.build[m].type == 4) off = 0.5f;//waypoint
                if (OurContent.OldTerrain.build[m].type == 21) off = 2.5f;//fire
                if (OurContent.OldTerrain.build[m].type >= 22 && OurContent.OldTerrain.build[m].type <= 23) off = 10;//prize
                if (OurContent.OldTerrain.build[m].type >= 5 && OurContent.OldTerrain.build[m].type <= 20) off = 6.25f;//sign
                // X and Z are truncated to grid indexes, so a type 4 entry at X 10.7, Z 4.2 over a
                // height of 12 at [10, 4] gets Y = 12.5. Both indexes have to lie inside the
                // heights array.
                OurContent.OldTerrain.build[m].theData.Y = heightMapInfo.heights[(int)OurContent.OldTerrain.build[m].theData.X, (int)OurContent.OldTerrain.build[m].theData.Z] + off;                
            }

            // Type 1 entries receive a height but no object in this loop.
            for (int m = 0; m < OurContent.OldTerrain.build.Length; m++)
            {
                if (OurContent.OldTerrain.build[m].type == 2)
                {
                    // Balls are built at 0.3 of the entry's scale; the other classes use the scale
                    // as given.
                    Ball temp = new Ball(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One * 0.3f, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }
                if (OurContent.OldTerrain.build[m].type == 4)
                {
                    WayPoint temp = new WayPoint(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection,ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }
                if (OurContent.OldTerrain.build[m].type == 3)
                {
                    Gas temp = new Gas(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }
                if (OurContent.OldTerrain.build[m].type == 21)
                {
                    Fire temp = new Fire(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }

                if (OurContent.OldTerrain.build[m].type == 22 || OurContent.OldTerrain.build[m].type == 23)
                {
                    Prize temp = new Prize(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }

                if (OurContent.OldTerrain.build[m].type >= 5 && OurContent.OldTerrain.build[m].type <= 20)
                {
                    Sign1 temp = new Sign1(Content2, ref heightMapInfo, OurContent.OldTerrain.build[m].type, ourGameObjects, this, OurContent.OldTerrain.build[m].scale * Vector3.One, OurContent.OldTerrain.build[m].rotation, OurContent.OldTerrain.build[m].theData, ourTerrain.lensFlare.LightDirection, ourTerrain.lensFlare.sunColor);
                    Components.Add(temp);
                    ourGameObjects.Add(temp);
                }
            }
        }

        /// <summary>
        /// Ends the mission through missionData with zero won and lost counts and turns the HUD
        /// off; after the mission has ended, calls do nothing.
        /// </summary>
        private void EndGame()
        {

            if (missionData.endGame)
                return;
            int won = 0, lost = 0;

            if (hudActive)
            {
                hudActive = !hudActive;
            }

            missionData.EndGame(won, lost);
        }
        /// <summary>
        /// Pairs per-slot counts with display names for missionData.BeginGame.
        /// </summary>
        struct tempSt
        {
            public int[] targets;
            public string[] names;
        }
        /// <summary>
        /// Tallies OurContent.currentProfile entries into 20 objective slots. Slots 0 to 7 are
        /// fixed unit categories matched on type text; slots 8 and up hold consecutive runs of
        /// entries whose type contains target, grouped by name.
        /// </summary>
        private void stateObjectives()
        {
            tempSt theList;
            theList.targets = new int[20];
            theList.names = new string[20];
            int j = -1;
            string last = "";
            // Slots start at count 0 with an empty name.
            for (int m = 0; m < theList.targets.Length; m++)
            {
                theList.targets[m] = 0;
                theList.names[m] = "";
            }

            for (int m = 0; m < OurContent.currentProfile.Count; m++)
            {

                // Exact type matches go to slots 0 to 6 and skip the rest of the loop; both enemy
                // air types share slot 5.
                if (OurContent.currentProfile[m].type == "Friendly unit")
                {
                    theList.targets[0]++;
                    theList.names[0] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Friendly Attack Helicopter")
                {
                    theList.targets[1]++;
                    theList.names[1] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Friendly Mech unit")
                {
                    theList.targets[2]++;
                    theList.names[2] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Defence unit")
                {
                    theList.targets[3]++;
                    theList.names[3] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Patrol unit")
                {
                    theList.targets[4]++;
                    theList.names[4] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Enemy Attack Helicopter" || OurContent.currentProfile[m].type == "Enemy F-18 Hornet")
                {
                    theList.targets[5]++;
                    theList.names[5] = OurContent.currentProfile[m].type;
                    continue;
                }
                if (OurContent.currentProfile[m].type == "Enemy Mech unit")
                {
                    theList.targets[6]++;
                    theList.names[6] = OurContent.currentProfile[m].type;
                    continue;
                }
                // Abandoned matches have no continue, so an entry whose type also contains target
                // is counted again below.
                if (OurContent.currentProfile[m].type.Contains("Abandoned"))
                {
                    theList.targets[7]++;
                    theList.names[7] = OurContent.currentProfile[m].type;
                }
                
                // Entries named A, A, B give slot 8 a count of 2 and slot 9 a count of 1. An A
                // appearing again after B opens a new slot, since only the previous name is
                // compared. Each slot's name is the entry name, a newline, then its type.
                if (OurContent.currentProfile[m].type.Contains("target"))
                {
                    if (j == -1)
                    {
                        j = 8;
                        last = OurContent.currentProfile[m].name;
                    }

                    if (last != OurContent.currentProfile[m].name)
                    {
                        j++;
                        last = OurContent.currentProfile[m].name;
                        theList.targets[j]++;
                        theList.names[j] = last + "\n" + OurContent.currentProfile[m].type;
                    }
                    else
                    {
                        theList.targets[j]++;
                        theList.names[j] = last + "\n" + OurContent.currentProfile[m].type;
                    }
                }
            }

            // Unused slots are passed with count 0 and an empty name.
            missionData.BeginGame(theList.names, theList.targets, true);
        }
        /// <summary>
        /// Removes the camera and physics services and clears the engine screens used by
        /// LoadContent and newGame.
        /// </summary>
        protected override void UnloadContent()
        {
            Engine.Services.RemoveService(typeof(Camera));
            Engine.Services.RemoveService(typeof(Physics));
            Engine.GameScreens.Clear();
        }

        #region setup_menu
        /// <summary>
        /// Copies menu selections into the profile; switchEvent id 3 copies the other way, using
        /// the same item slots.
        /// </summary>
        void commitSettings()
        {            
            profile.currentProfile.hudPanel = OurContent.menuControl.audioVideo.itemList[0].itemSelectionIndex;
            profile.currentProfile.verbalReports = OurContent.menuControl.audioVideo.itemList[1].itemSelectionIndex;
            profile.currentProfile.music = OurContent.menuControl.audioVideo.itemList[2].itemSelectionIndex;
            profile.currentProfile.vibrate = OurContent.menuControl.audioVideo.itemList[3].itemSelectionIndex;
            profile.currentProfile.difficulty = OurContent.menuControl.audioVideo.itemList[4].itemSelectionIndex;
            profile.currentProfile.team = OurContent.menuControl.gamePlay.itemList[0].itemSelectionIndex;
            profile.currentProfile.camView = OurContent.menuControl.gamePlay.itemList[1].itemSelectionIndex;
        }
        #endregion setup_menu

        /// <summary>
        /// Draws one loading frame immediately, outside the normal Draw: the menus and the progress
        /// text are composed into carMenu, then copied to the back buffer and presented by EndDraw.
        /// </summary>
        void Doload(GameTime gameTime)
        {

            #region draw_Loading

            BeginDraw();

            device.SetRenderTarget(OurContent.carMenu);
            OurContent.menuControl.Draw();
            // Every 20th call adds a dot; calls 20 and 40 each lengthen the text by one.
            thety++;
            if (thety % 20 == 0)
                tester += ".";
            if (tester != null && tester != "")
            {
                spriteBatch.Begin();
                // The text sits at (456, 55) scaled by XR and YR, so exactly there at 1280x720,
                // and is drawn at 1.35 times size.
                spriteBatch.DrawString(font, tester, new Vector2(profile.XR * 456f, profile.YR * 55f), Color.White, 0, Vector2.Zero, 1.35f, SpriteEffects.None, 1.0f);
                spriteBatch.End();
            }
            

            device.SetRenderTarget(null);

            // Opaque blending copies carMenu over the whole back buffer.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
            spriteBatch.Draw(
                OurContent.carMenu, new Vector2(0, 0), null,
                new Color(new Vector4(Color.White.ToVector3(), 1.0f)),
                0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.End();
            EndDraw();
            #endregion draw_Loading
        }
        void setReset()
        {
            Reset();
        }

        /// <summary>
        /// Applies free-flight mouse look and, outside 3D mode, refreshes the view once per Update;
        /// in 3D mode DrawScene refreshes it once per eye instead.
        /// </summary>
        private void ProcessInput(GameTime gameTime)
        {

            #region handle_free_flight
            if (freeFlight)
            {
                currentMouseState = Mouse.GetState();
                
                // The mouse offset turns the view by 0.002 radians per pixel, so 100 pixels to the
                // right lowers leftrightRot by 0.2. Re-centring every update makes each offset the
                // movement since the previous update.
                xDifference = currentMouseState.X - originalMouseState.X;
                yDifference = currentMouseState.Y - originalMouseState.Y;
                leftrightRot -= 0.002f * xDifference ;
                updownRot -= 0.002f * yDifference;
                Mouse.SetPosition(device.Viewport.Width / 2, device.Viewport.Height / 2);
            }
            #endregion handle_free_flight

            if (!this.active3D)
            UpdateViewMatrix();

        }

        /// <summary>
        /// Places the camera from the player's buggy according to the profile's camView (0 to 3),
        /// or in free flight from keys and mouse angles, then builds camera.View with DPosition
        /// added to the eye point only.
        /// </summary>
        private void UpdateViewMatrix()
        {
            #region handle_camera
            if (!freeFlight)
            {
                if (profile.currentProfile.camView == 0)
                {
                    // View 0 is a chase camera. cpv moves 25% of the way toward the buggy's Left
                    // vector on each call, so a sharp turn eases in over several frames, and
                    // zeroing Y keeps it horizontal. The eye sits 7 units along cpv and 2 up,
                    // aimed at the buggy plus 1.25 up; world up keeps the horizon level.
                    camera.cpv = Vector3.Lerp(camera.cpv, CarObject.Orientation2.Left, 0.25f);
                    camera.cpv.Y = 0;
                    camera.cpv = Vector3.Normalize(camera.cpv);
                    camera.Position = CarObject.Position2 + camera.cpv * 7 + Vector3.Up * 2;
                    camera.Rotation = Matrix.CreateRotationY(-MathHelper.PiOver2) * CarObject.Orientation2;
                    camera.cameraRotatedUpVector = Vector3.Up;
                    camera.cameraRotatedTarget = Vector3.Transform(camera.cameraOriginalTarget, camera.Rotation);
                    camera.Target = CarObject.Position2 + -camera.cpv * 0 + Vector3.Up * 1.25f;
                }

                else if (profile.currentProfile.camView == 2)
                {
                    // View 2 sits 1 unit along the buggy's Left vector, with that vector's
                    // vertical part halved, and 1.4 along the buggy's Up vector. It looks at the
                    // buggy's centre at the same height and rolls with the buggy.
                    camera.cpv = CarObject.Orientation2.Left;
                    camera.cpv.Y *= 0.5f;
                    camera.cpv = Vector3.Normalize(camera.cpv);
                    camera.Position = CarObject.Position2 + camera.cpv * 1 + CarObject.Orientation2.Up * 1.4f;
                    camera.Rotation = Matrix.CreateRotationY(-MathHelper.PiOver2) * CarObject.Orientation2;
                    camera.cameraRotatedUpVector = CarObject.Orientation2.Up;
                    camera.cameraRotatedTarget = Vector3.Transform(camera.cameraOriginalTarget, camera.Rotation);
                    camera.Target = CarObject.Position2 + -camera.cpv * 0 + CarObject.Orientation2.Up * 1.4f;
                }

                else if (profile.currentProfile.camView == 3)
                {
                    // View 3 sits 3 units against cpv and 0.75 up the buggy's Up vector, and looks
                    // one unit further in that direction.
                    camera.cpv = CarObject.Orientation2.Left;
                    camera.cpv.Y *= 0.25f;
                    camera.cpv = Vector3.Normalize(camera.cpv);
                    camera.Position = CarObject.Position2 - camera.cpv * 3 + CarObject.Orientation2.Up * .75f;
                    camera.Rotation = Matrix.CreateRotationY(-MathHelper.PiOver2) * CarObject.Orientation2;
                    camera.cameraRotatedUpVector = CarObject.Orientation2.Up;
                    camera.cameraRotatedTarget = Vector3.Transform(camera.cameraOriginalTarget, camera.Rotation);
                    camera.Target = CarObject.Position2 - camera.cpv * 4 + CarObject.Orientation2.Up * .75f;
                }
                else if (profile.currentProfile.camView == 1)
                {
                    // View 1 sits 2.5 units along cpv and 2 up, aimed at the point 2 units along
                    // cpv, so it faces against cpv from half a unit away.
                    camera.cpv = CarObject.Orientation2.Left;
                    camera.cpv.Y *= 0.25f;
                    camera.cpv = Vector3.Normalize(camera.cpv);
                    camera.Position = CarObject.Position2 + camera.cpv * 2.5f + CarObject.Orientation2.Up * 2f;
                    camera.Rotation = Matrix.CreateRotationY(-MathHelper.PiOver2) * CarObject.Orientation2;
                    camera.cameraRotatedUpVector = CarObject.Orientation2.Up;
                    camera.cameraRotatedTarget = Vector3.Transform(camera.cameraOriginalTarget, camera.Rotation);
                    camera.Target = CarObject.Position2 + camera.cpv * 2 + CarObject.Orientation2.Up * 2f;
                }
            }
            else
            {
                #region keyboard_camera
                Vector3 cameraTranslation = new Vector3(0, 0, 0);

                KeyboardState tempState = Keyboard.GetState();

                float speed = 0.5f;
                if (tempState.IsKeyDown(Keys.LeftShift))
                    speed = 0.02f;

                if (tempState.IsKeyDown(Keys.I))
                    cameraTranslation += new Vector3(0, 0, -speed);
                if (tempState.IsKeyDown(Keys.K))
                    cameraTranslation += new Vector3(0, 0, speed);
                if (tempState.IsKeyDown(Keys.L))
                    cameraTranslation += new Vector3(speed, 0, 0);
                if (tempState.IsKeyDown(Keys.J))
                    cameraTranslation += new Vector3(-speed, 0, 0);
                if (tempState.IsKeyDown(Keys.Z))
                    cameraTranslation += new Vector3(0, -speed, 0);
                if (tempState.IsKeyDown(Keys.X))
                    cameraTranslation += new Vector3(0, speed, 0);
                #endregion
                // Pitch is applied before yaw, so translation and the forward vector follow where
                // the camera looks.
                camera.Rotation = Matrix.CreateRotationX(updownRot) * Matrix.CreateRotationY(leftrightRot);
                camera.Position += Vector3.Transform(cameraTranslation, camera.Rotation);
                camera.cameraRotatedUpVector = Vector3.Transform(camera.cameraOriginalUpVector, camera.Rotation);

                camera.cameraRotatedTarget = Vector3.Transform(camera.cameraOriginalTarget, camera.Rotation);
                camera.Target = camera.Position + camera.cameraRotatedTarget;
            }
            
            // DPosition shifts only the eye, not the target, so both eyes in 3D mode aim at the
            // same point.
            camera.View = Matrix.CreateLookAt(camera.Position + DPosition, camera.Target ,
                camera.cameraRotatedUpVector
                );
        }
#endregion handle_camera
       

        /// <summary>
        /// Feeds keyboard input to menuControl and reacts to the window it returns: profile
        /// storage, settings, pause and resume, and the start handshake that builds a mission
        /// through setReset. It runs on each Update while the menus are up.
        /// </summary>
        private void ProcessMenu(GameTime gameTime)
        {

            IsMouseVisible = true;
            currentKeyboardState = Keyboard.GetState();
            MenuWindow selection = OurContent.menuControl.MenuInput(gameTime, currentKeyboardState, previousKeyboardState);
            // With profile.devicePending at 0, an active hold window is told to end.
            if (profile.devicePending == 0 && OurContent.menuControl.holdMenu.runningState == WindowState.Active)
            {
                OurContent.menuControl.holdMenu.runningState = WindowState.Ending;
            }

            // Choosing a controller moves on to the game options.
            if (selection != null && selection == OurContent.menuControl.selectController)
            {
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.gameOptions;
                OurContent.menuControl.menusRunning = true;
                OurContent.menuControl.activeMenu.WakeUp();
            }

            if (OurContent.menuControl.activeMenu == OurContent.menuControl.confirmDeleteMenu)
            {
                // The confirm title shows the name of the profile about to be deleted.
                OurContent.menuControl.confirmDeleteMenu.menuTitle = "Delete profile: "+profile.delete;
            }

            if (selection != null && selection == OurContent.menuControl.confirmDeleteMenuYes)
            {
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.loadMenu;
                OurContent.menuControl.activeMenu.WakeUp();
                profile.deleteRequest = true;
            }

            // When the audio/video window is returned, the music choice applies at once: index 0
            // plays, any other index stops.
            if (selection != null && selection == OurContent.menuControl.audioVideo)
            {
                profile.currentProfile.music = OurContent.menuControl.audioVideo.itemList[2].itemSelectionIndex;
                if (OurContent.menuControl.audioVideo.itemList[2].itemSelectionIndex == 0)
                {
                    OurContent.theAudio.play();
                }
                else OurContent.theAudio.stop();
            }

            // Choosing campaign options without a profile file name adopts the signed-in gamertag
            // as the name, marks the profile loaded and commits the settings; the main menu then
            // offers Play Game and game status.
            if (selection != null && selection == OurContent.menuControl.menuOptions)
            {
                if (profile.currentProfile.filename == "")
                    if (profile.gamer != null)
                    {
                        profile.currentProfile.filename = profile.gamer.Gamertag;
                        profile.profileLoaded = true;
                        commitSettings();
                    }
                MenuWindow.MenuItem temp = OurContent.menuControl.menuMain.itemList[0];
                temp.itemText = "Play Game";
                OurContent.menuControl.menuMain.itemList[0] = temp;
                OurContent.menuControl.gameStatus.dead = false;
            }

            // Choosing storage clears pending profile requests and the device, then raises
            // showSelector, which Draw turns into profile.Show.
            if (selection != null && selection == OurContent.menuControl.storageDevice)
            {
                profile.noStorage = false;
                profile.killRequests();
                profile.device = null;
                profile.resetVariables();
                profile.showSelector = true;
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.gameOptions;
                OurContent.menuControl.activeMenu.WakeUp();
            }

            // Opening the load menu without a connected device shows a message box, and an empty
            // file list triggers a new file-name request.
            if (selection != null && selection == OurContent.menuControl.loadMenu)
            {
                if (profile.device == null || !profile.device.IsConnected)
                {
                    profile.messageBox();
                }
                if (OurContent.menuControl.loadMenu.itemList == null || OurContent.menuControl.loadMenu.itemList.Count == 0)
                    profile.filesRequest = true;
            }
            if (selection != null && selection == OurContent.menuControl.gameStatus)
            {
                missionData.gameStatus();
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.menuMain;
                OurContent.menuControl.activeMenu.WakeUp();
            }
            if (selection != null && selection == OurContent.menuControl.purchaseGame)
            {
                Guide.ShowMarketplace(profile.ourControl);
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.menuMain;
                OurContent.menuControl.activeMenu.WakeUp();
            }
            // The file name comes from the load menu's selected item; Draw performs the load.
            if (selection != null && selection == OurContent.menuControl.loadProfile)
            {
                profile.currentProfile.filename = OurContent.menuControl.loadMenu.itemList[OurContent.menuControl.loadMenu.selectedItem].itemText;
                profile.loadRequest = true;
                if (profile.device != null && profile.device.IsConnected)
                    OurContent.menuControl.holdMenu.runningState = WindowState.Starting;


            }

            // Starting is a two-stage handshake on the starting window. While it is active,
            // closeWindow is set, and in the same call setReset builds the whole mission before
            // the window is told to end.
            if (OurContent.menuControl.activeMenu == OurContent.menuControl.starting)
            {
                if (OurContent.menuControl.starting.runningState == WindowState.Active)
                {
                    closeWindow = true;
                }
            }
            if (closeWindow && OurContent.menuControl.starting.runningState == WindowState.Active)
            {
                OurContent.menuControl.dotrun = true;
                OurContent.menuControl.xpos = (int)(profile.XR * 493);

                // Sign-in state at build time, checked again once the window has closed.
                lastSign = profile.signedIn;
                
                setReset();
                OurContent.menuControl.starting.runningState = WindowState.Ending;
                threadSwitch4 = false;
                OurContent.menuControl.dotrun = false;
                
             
            }
            // Once the window is inactive, an unchanged sign-in state closes the menus, and Update
            // then starts the workers. A changed state sends the menus to the end-game screen and
            // kills the mission data.
            if (closeWindow && OurContent.menuControl.starting.runningState == WindowState.Inactive)
            {
                closeWindow = false;

                if (lastSign == profile.signedIn)
                    OurContent.menuControl.menusRunning = false;
                else
                {
                    OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                    OurContent.menuControl.endGame();
                    try
                    {
                        missionData.kill();

                    }
                    catch { }
                }
            }

            if (selection != null && selection == OurContent.menuControl.resetLevel)
            {
                OurContent.menuControl.transition();

            }
            // Resuming continues the timer and restores cue volume and playback; resumeGame makes
            // JoystickInput2 adopt the current pad state, so the button that resumed is not read
            // as a new press.
            if (selection != null && selection == OurContent.menuControl.resumeGameMenu)
            {
                resumeGame = true;
                Timer2.TimerResume();
                OurContent.audioCategory.SetVolume(0.5f);
                OurContent.audioCategory.Resume();

                // With pause-menu item 2 at index 1, the timer is paused again straight after
                // resuming.
                if (OurContent.menuControl.pauseMenu.itemList[2].itemSelectionIndex == 1)
                {
                    Timer2.TimerPause();
                }
            }

            if (selection != null && selection == OurContent.menuControl.restate)
            {
                missionData.reState();
                OurContent.menuControl.activeMenu.runningState = WindowState.Ending;
                OurContent.menuControl.activeMenu = OurContent.menuControl.pauseMenu;
                OurContent.menuControl.activeMenu.WakeUp();
            }
            // A save is requested from the save window, or when going from game options back to
            // the main menu. The hold window opens only with a connected device; settings are
            // committed and saveRequest is set either way.
            if (selection != null && (selection == OurContent.menuControl.saveMenu || (oldMenuSelection == OurContent.menuControl.gameOptions && selection == OurContent.menuControl.menuMain)))
            {
                if (profile.device != null && profile.device.IsConnected)
                {
                    OurContent.menuControl.saveMenu.runningState = WindowState.Inactive; 
                    OurContent.menuControl.holdMenu.runningState = WindowState.Starting;
                    
                }
                commitSettings();
                profile.saveRequest = true;

            }
            // Free-roam mode re-enables the options and status entries before the menu transition.
            if (selection != null && selection == OurContent.menuControl.columnFreeRoamMode)
            {
                OurContent.menuControl.menuOptions.dead = false;
                OurContent.menuControl.gameStatus.dead = false;

                OurContent.menuControl.transition();
            }


            // Choosing the kill window moves to the options menu and, with music on, restarts the
            // music from the beginning.
            if (selection != null && selection == OurContent.menuControl.killMenu)
            {
                OurContent.menuControl.activeMenu = OurContent.menuControl.menuOptions;
                OurContent.menuControl.activeMenu.WakeUp();
                if (profile.currentProfile.music == 0
                    && OurContent.menuControl.activeMenu != OurContent.menuControl.killMenu)
                {
                    OurContent.theAudio.reset(false);
                    OurContent.theAudio.play();
                }
            }

            // Exit kills thread 5, the timer, and every thread index below tmgr2.Count, then sets
            // leave, which Update turns into Exit once ProcessMenu returns.
            if (selection == OurContent.menuControl.exitGame)
            {
                tmgr2.KillThread(5);
                   Timer2.TimerKill();
                for (int i = 0; i < tmgr2.Count; i++)
                    tmgr2.KillThread(i);

                for (int i = 0; i < 1000000; i++)
                { }
                leave = true;
            }
            // The last selection lets the next call recognise the move from game options to main
            // used for saving.
            oldMenuSelection = selection;
            previousKeyboardState = currentKeyboardState;
        }

        /// <summary>
        /// Physics worker body run by the ThreadManager. While a mission runs, is not being reset
        /// and is not paused, it advances each buggy's own physics and then integrates the JigLibX
        /// system by oldTime. threadSwitch stays true for the whole body so Reset and Update can
        /// wait for it.
        /// </summary>
        private void Update2(GameTime gameTime)
        {
            threadSwitch = true;
            if (OurContent.running)
            {
                if (!resetGame)
                {
                    if (!profile.isPaused)
                    {
                        #region termios
                        try
                        {
                            if (CarObjects != null)
                            {
                                // Buggies are read from ourGameObjects using CarObjects' count,
                                // which relies on the cars filling its first slots.
                                for (int i = 0; i < CarObjects.Count; i++)
                                {

                                    ((Atv)ourGameObjects[i]).doPhysics2(oldTime);
                                }

                                // The loop body runs exactly once per call.
                                for (int m = 0; m < 1;m++)
                                {
                                    ourPhysics.PhysicsSystem.Integrate(oldTime);
                                    // The next step is as long as the real time since the previous
                                    // call of this worker, e.g. 0.012 s after 12 ms.
                                    oldTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
                                }
                            }
                        }
                        catch { }
                        #endregion termios
                    }
                }
            }
            // Exceptions inside the step are discarded above, so the flag is cleared on every
            // pass.
            threadSwitch = false;
        }

        /// <summary>
        /// Runs from Update after a mission ends with resetGame set. It restarts the menu music and
        /// asks the menus to step back; on success it advances the campaign to the next mission, to
        /// the next campaign, or to the end of the game after the last campaign.
        /// </summary>
        private void missionOver()
        {
            // Cues are muted until a new mission raises the volume again.
            OurContent.audioCategory.SetVolume(0);
            if (profile.currentProfile.music == 0)
            {
                OurContent.theAudio.stop();
                OurContent.theAudio.reset(false);
                OurContent.theAudio.play();
            }
            // Copying the pad state keeps the button held at mission end from counting as a new
            // press.
            lastGamePadState = currentGamePadState;
            profile.back = true;

            if (!missionData.success)
                return;

            menuControl menus = OurContent.menuControl;
            int campaign = menus.menuOptions.selectedItem;
            int lastMission = menus.ourLevels[campaign].Count - 1;
            int currentMission = menus.menuOptions.itemList[campaign].itemSelectionIndex;
            MenuWindow.MenuItem temp;

            // If this was not the last mission, the selection moves one on. Progress is recorded
            // only when the new index equals the profile's mission count: playing index 2 with a
            // count of 3 gives index 3, raises the count to 4 and requests a save, while replaying
            // index 0 gives index 1 and leaves the count at 3.
            if (lastMission > currentMission)
            {
                temp = menus.menuOptions.itemList[campaign];
                temp.itemSelectionIndex++;
                if (profile.currentProfile.mission[campaign] == temp.itemSelectionIndex)
                {
                    profile.commitRecord();
                    profile.currentProfile.mission[campaign]++;
                    if (!profile.noStorage && !profile.currentProfile.complete)
                        profile.saveRequest = true;
                }
                menus.menuOptions.itemList[campaign] = temp;
                menus.nextMission();
                return;
            }

            // After a last mission, allComplete is true only if every campaign's count minus one
            // equals this campaign's last index, for example all counts at 4 with a last index of
            // 3.
            bool allComplete = true;
            if (lastMission == currentMission)
            {
                for (int m = 0; m < menus.ourLevels.Length; m++)
                    allComplete &= profile.currentProfile.mission[m] - 1 == lastMission;
            }
            else
                allComplete = false;

            // Campaigns 0 to 2 lead to the next campaign's first mission unless all campaigns are
            // complete, in which case nothing more happens here. Campaign 3 and above mark the
            // profile complete, save once and show the end of the game.
            if (campaign < 3)
            {
                if (!allComplete)
                {
                    // Progress is recorded only when this last mission is the furthest unlocked
                    // one, so a replay of a finished campaign changes nothing.
                    if (lastMission == currentMission && profile.currentProfile.mission[campaign] == lastMission + 1)
                    {
                        profile.currentProfile.campaignText = menus.menuOptions.itemList[campaign].itemText;
                        profile.currentProfile.missionText = menus.menuOptions.itemList[campaign].itemSelection[0];
                        profile.commitRecord();
                        profile.currentProfile.campaign = campaign + 1;
                        profile.currentProfile.mission[campaign]++;
                        if (!profile.noStorage && !profile.currentProfile.complete)
                            profile.saveRequest = true;
                    }
                    // The options menu moves to the next campaign at mission index 0 before
                    // nextMission.
                    menus.menuOptions.selectedItem++;
                    temp = menus.menuOptions.itemList[menus.menuOptions.selectedItem];
                    temp.itemSelectionIndex = 0;
                    menus.menuOptions.itemList[menus.menuOptions.selectedItem] = temp;
                    OurContent.audioCategory.Pause();
                    menus.nextMission();
                }
            }
            else
            {
                // The complete flag blocks repeated saves for a finished game.
                if (!profile.noStorage && !profile.currentProfile.complete)
                {
                    profile.currentProfile.complete = true;
                    profile.commitRecord();
                    profile.saveRequest = true;
                }
                OurContent.audioCategory.Pause();
                menus.endOfGame();
            }
        }

        /// <summary>
        /// Splits each frame three ways. While the window is inactive, only components update.
        /// While the menus run, the workers are stopped and ProcessMenu runs, and the frame in
        /// which the menus close starts the workers. During a mission, input, audio, components and
        /// terrain update.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            #region update

            // Losing focus pauses the profile, which Update2 also checks.
            profile.isPaused = !IsActive;
            
            if (!profile.isPaused)
            {
                if (OurContent.menuControl.menusRunning)
                {
                    GamePad.SetVibration(profile.ourControl, 0, 0);
                    // On return to the menus, the workers are stopped and fixed steps with vsync
                    // are restored.
                    if (threadIndex != -1)
                    {
                        IsFixedTimeStep = true;
                        this.graphics.SynchronizeWithVerticalRetrace = true;
                        tmgr2.KillThread(threadIndex);
                        threadIndex = -1;
                        tmgr2.KillThread(timerthreadIndex);
                        timerthreadIndex = -1;                        
                    }

                    ProcessMenu(gameTime);
                    
                    if(leave)
                    {
                        base.Exit();
                        
                        base.Update(gameTime);
                    }
                    else 
                    {
                        // base.Update is skipped while threadSwitch4 is set.
                        if (!threadSwitch4)
                            base.Update(gameTime);

                        if (!OurContent.menuControl.menusRunning)
                        {
                            try
                            {
                                #region setupGame

                                // Missions run with variable time steps, so ElapsedGameTime, which
                                // Update2 uses as its step length, follows real frame time.
                                IsFixedTimeStep = false;
                                
                                this.graphics.SynchronizeWithVerticalRetrace = true;
                                // Workers are added only if none is running; the returned indexes
                                // are kept for killing them later.
                                if (threadIndex == -1)
                                    threadIndex = tmgr2.AddThread2(physicsCode, 0, 5);
                                if (timerthreadIndex == -1)
                                    timerthreadIndex = tmgr2.AddThread2(timerCode2, 0, 3);
                                // The frame in which the mission starts is not drawn.
                                base.SuppressDraw();
                                hudActive = true;
                                #endregion setupGame

                            }
                            catch { }
                        }
                    }
                }
                else if (!resetGame)
                {
                    // A mission end reported by missionData skips this frame's draw. Failure opens
                    // the menu transition; success sets resetGame, so the next frame takes the
                    // missionOver branch.
                    if (missionData.endGame && missionData.isMissionRunning)
                    {
                        base.SuppressDraw();                       
                        OurContent.audioCategory.Pause();
                        if (!missionData.success)
                        {
                            OurContent.menuControl.transition();
                        }
                        else
                            resetGame = true;
                    }
                    #region normal_distribution
                    HandleInput();
                    // Before the mission starts running, missionData's interface timer advances
                    // once per frame.
                    if (!missionData.isMissionRunning)
                        missionData.interfaceT_Elapsed();
                    // The player buggy's damage is shown as ten times its value without decimals,
                    // so 4.56 shows as 45%; its width right-aligns the HUD text in DrawAll.
                    strtext = ((int)(10 * ourGameObjects[0].damage)).ToString() + "%";
                    strsize = font.MeasureString(strtext).X;
                    // OurContent.running follows missionData and gates Update2's physics.
                    OurContent.running = missionData.hasMissionBegun;
                    profile.carIndex = CarObject.ourIndex;
                    // The XACT engine is updated once per frame while the mission plays.
                    OurContent.audioEngine.Update();

                    base.Update(gameTime);
                    ourTerrain.Update();

                    ProcessInput(gameTime);
                    #endregion normal_distribution
               
                }
                else
                {
                    // Waits for the timer, physics and third worker flags before the campaign
                    // state changes.
                    while (Timer2.threadSwitch)
                    { }
                    while (this.threadSwitch)
                    { }
                    while (this.threadSwitch3)
                    {

                    }
                    missionOver();
                }
            }
            else
            {

                // While the window is inactive, components still update, but no game logic runs.
                base.Update(gameTime);
            }
            #endregion update

        }

        /// <summary>
        /// Draws the terrain and then every component with the current camera.View; in 3D mode the
        /// view is rebuilt here, once per eye, with that eye's DPosition.
        /// </summary>
        public void DrawScene(GameTime gameTime)
        {
            if(this.active3D)
            UpdateViewMatrix();
            ourTerrain.DrawTerrain2(camera.View, gameTime);            

            base.Draw(gameTime);

        }
        private static readonly object _locker = new object();
        
        private static readonly object _locker2 = new object();

        /// <summary>
        /// Draws one mission frame: a shadow pass, the scene once or twice for red-cyan 3D, then
        /// the HUD on top.
        /// </summary>
        public void DrawAll(GameTime gameTime)
        {
            // olTime becomes frames per second from the last frame's whole milliseconds: 16 ms
            // gives 62.5, and 0 ms leaves it at 0 so nothing divides by zero.
            olTime = gameTime.ElapsedGameTime.Milliseconds;

            if (olTime != 0)
                olTime = 1000.0f / olTime;
            
            // Shadow pass into shadowTarget: terrain instances first, then every non-car object
            // from index CarObjects.Count onward.
            device.SetRenderTarget(OurContent.shadowTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            ourTerrain.DrawInstances(true);
            for (int m = CarObjects.Count; m < ourGameObjects.Count; m++)
            {
                ourGameObjects[m].DrawShadows();
            }
            device.SetRenderTarget(null);
            if (!active3D)
            {
                DPosition = Vector3.Zero;
                DTarget = Vector3.Zero;
                DrawScene(gameTime);
            }
            else
            {
                // The eyes sit 0.1 units forward and back along the buggy's forward axis: the left
                // image is drawn with +0.1 and the right after negation. DTarget is zero in both
                // branches.
                DPosition = (CarObject.Orientation2.Forward * 0.1f);
                DTarget = CarObject.Orientation2.Forward * 0;
            device.SetRenderTarget(leftTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            DrawScene(gameTime);

            DPosition *= -1;
                DTarget *= -1;

            device.SetRenderTarget(rightTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            DrawScene(gameTime);

            device.SetRenderTarget(null);

            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);

            // Additive blending tints the left image red and the right cyan, giving an anaglyph
            // for red-cyan glasses.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            spriteBatch.Draw(leftTarget, new Vector2(0, 0), null,
            new Color(new Vector4(Color.Red.ToVector3(), 1.0f)),
            0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.Draw(rightTarget, new Vector2(0, 0), null,
            new Color(new Vector4(Color.Cyan.ToVector3(), 1.0f)),
            0, Vector2.Zero, 1, SpriteEffects.None, 0);
            spriteBatch.End();

            }

            try
            {
                // HUD: a panel at 35% opacity at (60, 45), labels for position, lap and damage,
                // and their values from the player buggy at ourGameObjects[0].
                spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);
                spriteBatch.Draw(ourTerrain.hud, 45 * Vector2.UnitY + Vector2.UnitX * 60, null,
                    new Color(new Vector4(Color.White.ToVector3(), 0.35f)),
                    0, Vector2.Zero, 1, SpriteEffects.None, 1);
                spriteBatch.DrawString(font, "Position: \nLap: \nDamage:", 48 * Vector2.UnitY + Vector2.UnitX * 60, Color.CornflowerBlue * 2,0,Vector2.Zero,1.6f,SpriteEffects.None,0);
                spriteBatch.DrawString(font, ((Atv)this.ourGameObjects[0]).leadPosition.ToString() + "\n" + ((Atv)this.ourGameObjects[0]).theStates.lapIndex, 50 * Vector2.UnitY + Vector2.UnitX * (235), Color.CornflowerBlue*2, 0, Vector2.Zero, 1.6f, SpriteEffects.None, 0);
                // The damage text ends at x = 266: its measured width times the 1.4 draw scale is
                // subtracted, so a width of 30 starts it at 224.
                spriteBatch.DrawString(font, strtext, 152 * Vector2.UnitY + Vector2.UnitX * (266) - Vector2.UnitX * strsize*1.4f, Color.CornflowerBlue * 2, 0, Vector2.Zero, 1.4f, SpriteEffects.None, 0);


                spriteBatch.End();
            }
            catch
            {
                // If drawing throws, End is tried so the batch is not left open; if that throws as
                // well, a Begin and End pair resets it.
                try
                {
                    spriteBatch.End();
                }
                catch
                {
                    spriteBatch.Begin();
                    spriteBatch.End();
                }
            }
        }

        /// <summary>
        /// During the menus, this services pending profile requests (delete, save, load, file list,
        /// message, device selector) and draws the menus. During a mission it draws DrawAll and,
        /// before the mission runs, missionData's overlay; nothing is drawn while resetGame is set.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            #region draw
            float time = (float)gameTime.TotalGameTime.TotalMilliseconds / 100.0f;

            #region menu_draw

            if (OurContent.menuControl.menusRunning)
            {
                // Each request runs on every menu frame while its flag stays set.
                if (profile.deleteRequest)
                {
                    profile.Delete(this.Content);
                }
                if (profile.saveRequest)
                {
                    profile.Save();
                }
                if (profile.loadRequest)
                {
                    profile.Load();
                }
                if (profile.filesRequest)
                {
                    profile.Filenames();
                }
                if (profile.msgRequest)
                {
                    profile.msg();
                }
                if (profile.showSelector)
                {
                    profile.Show();
                }

                // The menus draw straight to the back buffer.
                device.SetRenderTarget(null);

                OurContent.menuControl.Draw();
                // menuControl.pauseGame is called when drawing the menus has closed them.
                if (!OurContent.menuControl.menusRunning)
                {
                    OurContent.menuControl.pauseGame();
                }
            }
            #endregion menu_draw
            else
            {
                if (!resetGame)
                {
                    #region game_drawing

                    DrawAll(gameTime);
                    if (!missionData.isMissionRunning)
                        missionData.Draw();
                    #endregion game_drawing

                }
            }

            #endregion draw
        }

        /// <summary>
        /// Reads pad input through JoystickInput2, then keyboard presses: Space calls clearit on
        /// the player buggy, Q ends the mission as a success, and F10 toggles the 3D view.
        /// </summary>
        private void HandleInput()
        {
             
            #region xbox360_controller
            currentKeyboardState = Keyboard.GetState();
            currentMouseState = Mouse.GetState();

            JoystickInput2();
            // Each key acts only on its press edge: up in the previous state and down now.
            if (previousKeyboardState.IsKeyUp(Keys.Space) && currentKeyboardState.IsKeyDown(Keys.Space))
            {
                CarObject.clearit();
            }
           

            if (previousKeyboardState.IsKeyUp(Keys.Q) && currentKeyboardState.IsKeyDown(Keys.Q))
            {
                missionData.endGame = true;
                missionData.success = true;
            }

            if (previousKeyboardState.IsKeyUp(Keys.F10) && currentKeyboardState.IsKeyDown(Keys.F10))
                active3D = !active3D;
            #endregion xbox360_controller
            // Saved for the next call's edge tests.
            previousKeyboardState = currentKeyboardState;
            previousMouseState = currentMouseState;

        }

        /// <summary>
        /// Reads the extended pad state for the profile's controller and acts on button press
        /// edges, where a button was released on the last call and is pressed now; the buggy gets
        /// both states for its own checks.
        /// </summary>
        private void JoystickInput2()
        {
            OurContent.input.Update();
            // The Nuclex player index is the profile's controller index plus
            // OurContent.platformindex.
            currentGamePadState = OurContent.input.GetGamePad((Nuclex.Input.ExtendedPlayerIndex)((int)profile.ourControl + OurContent.platformindex)).GetExtendedState();
            
            // Without braces, the isMissionRunning test guards only the button 1 check: before the
            // mission runs, button 1 kills the mission data.
            if (!missionData.isMissionRunning)
            if (lastGamePadState.GetButton(1) == ButtonState.Released &&
                currentGamePadState.GetButton(1) == ButtonState.Pressed)
            {
                missionData.kill();
            }
            // Button 6 or 7 pauses: the timer stops, cues are muted and paused, and the pause menu
            // opens. && binds tighter than ||, so each button is its own edge test.
            if ((lastGamePadState.GetButton(6) == ButtonState.Released &&
                currentGamePadState.GetButton(6) == ButtonState.Pressed)
                || lastGamePadState.GetButton(7) == ButtonState.Released &&
                currentGamePadState.GetButton(7) == ButtonState.Pressed)
            {
                Timer2.TimerPause();

                OurContent.audioCategory.SetVolume(0);
                OurContent.audioCategory.Pause();
                OurContent.menuControl.pauseGame();

            }
            // Button 2 cycles camView 0, 1, 2, 3, 0 and writes it into gamePlay item 1 so the menu
            // shows the same view.
            if (lastGamePadState.GetButton(2) == ButtonState.Released &&
                currentGamePadState.GetButton(2) == ButtonState.Pressed)
            {
                profile.currentProfile.camView++;
                if (profile.currentProfile.camView > 3)
                    profile.currentProfile.camView = 0;

                MenuWindow.MenuItem temp2 = OurContent.menuControl.gameOptions.itemList[1];

                temp2 = OurContent.menuControl.gamePlay.itemList[1];
                temp2.itemSelectionIndex = profile.currentProfile.camView;
                OurContent.menuControl.gamePlay.itemList[1] = temp2;
            }
            // After a resume, the stale state is replaced so the resume press does not reach the
            // buggy as a new edge.
            if (resumeGame)
            {
                resumeGame = false;
                lastGamePadState = currentGamePadState;
            }
            // The buggy takes driving input only between the mission's start and its end.
            if (missionData.hasMissionBegun)
                if (!missionData.endGame)
                    CarObject.HandleInput(lastGamePadState, currentGamePadState);

            // Saved for the next call's edge tests.
            lastGamePadState = currentGamePadState;
        }
    }
}
