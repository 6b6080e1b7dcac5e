using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Nuclex.Input.Devices;
using Xunit;

namespace Xbox360Game1.Tests
{
    /// <summary>
    /// The jobs a player does, in the order a player does them, on one running game, with the
    /// rules they rest on tested where the game has brought them about.
    /// </summary>
    [Collection("game")]
    public class JobTests
    {
        readonly GameFixture game;
        readonly menuControl menus;

        public JobTests(GameFixture fixture)
        {
            game = fixture;
            menus = fixture.Menus;
        }

        /// <summary>
        /// Finds the saved profile anywhere under the per-process storage folder the fixture sets.
        /// Single throws when there is none or more than one, so a second Player.sav would fail
        /// every test that reads it.
        /// </summary>
        string ProfileFile
        {
            get { return Directory.GetFiles(GameFixture.Storage, "Player.sav", SearchOption.AllDirectories).Single(); }
        }

        /// <summary>
        /// Read through reflection on every use, so it gives the car of the mission loaded now
        /// rather than one from an earlier race.
        /// </summary>
        Atv Player
        {
            get { return game.Get<Atv>("CarObject"); }
        }

        List<GameObject> Scenery
        {
            get { return game.Get<List<GameObject>>("ourGameObjects"); }
        }

        /// <summary>Highlights a row of the active menu and chooses it with Enter.</summary>
        void Open(int row, MenuWindow expected)
        {
            // Sets the highlight directly instead of stepping to it with arrow keys, then waits,
            // through Choose, until the expected window is the active one.
            menus.activeMenu.selectedItem = row;
            game.Choose(Keys.Enter, expected);
        }

        void StartFirstMission()
        {
            // Settled also requires the active menu to be fully active, so the keys below are not
            // pressed into a window still opening or closing.
            Assert.True(game.Until(() => game.Settled));
            // After a race is quit through the pause menu (as J09 does), the game is already on
            // mission selection, so the main menu is gone through only when it is not.
            if (menus.activeMenu != menus.menuOptions)
                Open(0, menus.menuOptions);
            menus.menuOptions.selectedItem = 0;
            // Picks the first campaign's first mission; the row is changed in a copy and stored
            // back into the list.
            MenuWindow.MenuItem row = menus.menuOptions.itemList[0];
            row.itemSelectionIndex = 0;
            menus.menuOptions.itemList[0] = row;
            game.Press(Keys.Enter);
            // Loading a mission can take long, hence 60 seconds instead of the default 20.
            Assert.True(game.Until(() => !menus.menusRunning, 60), "the mission did not load");
            // The press that closed a finished race's results still counts as held in the next
            // race, so the mission panel may take a second press.
            Assert.True(game.Until(() =>
            {
                if (!game.Get<Data>("missionData").hasMissionBegun) game.Press(Keys.K);
                return Player.theStates.running;
            }), "the race did not start");
        }

        /// <summary>Stops the physics and timer workers from stepping, as a game out of focus does.</summary>
        void HoldWorld()
        {
            // An inactive window is what pauses the game. The wait makes sure the physics worker
            // (threadSwitch) and the timer worker have both stopped, so Step below is the only
            // thing moving the world.
            game.SetActive(false);
            Assert.True(game.Until(() => profile.isPaused && !game.Get<bool>("threadSwitch") && !Timer2.threadSwitch, 5));
        }

        void Step(int steps)
        {
            // Moves every car and then the physics system by 0.0133 seconds per step, always in
            // that order, so 200 steps are about 2.66 seconds of simulated time. It is meant to
            // follow HoldWorld, so the game's own workers do not step the world at the same time.
            Innovation.Physics physics = game.Get<Innovation.Physics>("ourPhysics");
            for (int i = 0; i < steps; i++)
            {
                foreach (Atv car in game.Get<List<Atv>>("CarObjects"))
                    car.doPhysics2(0.0133f);
                physics.PhysicsSystem.Integrate(0.0133f);
            }
        }

        [Fact]
        public void J01_StartShowsMainMenuThatKeysAndPadMove()
        {
            Assert.Same(menus.menuMain, menus.activeMenu);
            game.Press(Keys.Down);
            Assert.Equal(1, menus.menuMain.selectedItem);
            game.Hold(Keys.W, 12);
            Assert.Equal(0, menus.menuMain.selectedItem);
        }

        [Fact]
        public void J02_SignedInProfileIsWrittenAndReadBack()
        {
            Assert.Equal("Player", profile.currentProfile.filename);
            Assert.Contains("<filename>Player</filename>", File.ReadAllText(ProfileFile));

            // Raises the victory count in the file by hand, so the reload can be told apart from
            // the profile already in memory. The replace only takes effect while the stored count
            // is 0.
            File.WriteAllText(ProfileFile, File.ReadAllText(ProfileFile).Replace("<numVictory>0</numVictory>", "<numVictory>7</numVictory>"));
            profile.loadRequest = true;
            Assert.True(game.Until(() => profile.currentProfile.numVictory == 7 && game.Settled));

            // A message box result with nothing chosen must leave no button selected (-1).
            profile.msgCallback(AsyncOperation.Completed(null, null, null));
            Assert.Equal(-1, profile.buttonSelected);

            List<int> closed = new List<int>();
            // Records the window ids that notifyActive reports. A container request whose work
            // throws must report id 1 once and clear devicePending, rather than leave the storage
            // flow waiting.
            profile.Activation close = id => closed.Add(id);
            profile.notifyActive += close;
            profile.devicePending = 1;
            profile.containerFilesCallBack(AsyncOperation.Start(() => { throw new IOException("no container"); }, null, null));
            // Unsubscribed before the assertions, so a failing assertion does not leave the
            // handler attached.
            profile.notifyActive -= close;
            Assert.Equal(new[] { 1 }, closed);
            Assert.Equal(0, profile.devicePending);
        }

        [Fact]
        public void J03_OptionsAreSavedOnLeavingOptionsAndRestored()
        {
            // Row 3 of the main menu is game options, and row 1 there is audio and video. Right on
            // row 4 must reach the file as difficulty 1 once the menus are left back to the main
            // menu.
            Open(3, menus.gameOptions);
            Open(1, menus.audioVideo);
            menus.audioVideo.selectedItem = 4;
            game.Press(Keys.Right);
            game.Choose(Keys.Escape, menus.gameOptions);
            game.Choose(Keys.Escape, menus.menuMain);
            Assert.True(game.Until(() => game.Settled && File.ReadAllText(ProfileFile).Contains("<difficulty>1</difficulty>")));

            // Turns the row back to 0 only in memory, so reading the profile back is what must
            // bring it to 1 again.
            MenuWindow.MenuItem row = menus.audioVideo.itemList[4];
            row.itemSelectionIndex = 0;
            menus.audioVideo.itemList[4] = row;
            profile.loadRequest = true;
            Assert.True(game.Until(() => game.Settled && menus.audioVideo.itemList[4].itemSelectionIndex == 1));
        }

        [Fact]
        public void J04_ControlsAndCreditsOpenAndReturnWithPadButtons()
        {
            menus.menuMain.selectedItem = 1;
            game.Choose(Keys.J, menus.controlHelp2);
            game.Choose(Keys.J, menus.menuMain);
            menus.menuMain.selectedItem = 2;
            game.Choose(Keys.Enter, menus.audioScreen);
            game.Choose(Keys.K, menus.menuMain);
        }

        [Fact]
        public void J05_MissionSelectionListsCampaignsAndTrialPlaysOnlyFirstMissions()
        {
            Open(0, menus.menuOptions);
            // Four campaigns and a way back to the main menu; the first campaign offers two
            // missions, and the fourth holds two levels.
            Assert.Equal(new[] { "Desert Run", "Dune Sea", "Red Canyon", "Night Rally", "Main Menu" }, menus.menuOptions.itemList.Select(i => i.itemText));
            Assert.Equal(new[] { "Dune Lap", "Kidney Bowl" }, menus.menuOptions.itemList[0].itemSelection);
            Assert.Equal(2, menus.ourLevels[3].Count);

            menus.menuOptions.selectedItem = 0;
            // Right moves the first campaign's row to its second mission. In trial mode, Enter
            // must not start it: after five frames mission selection is still the active window.
            game.Press(Keys.Right);
            game.Press(Keys.Enter);
            game.Frames(5);
            Assert.Same(menus.menuOptions, menus.activeMenu);

            // A default pad state has no button array, which GetButton reads as all released, so
            // only the keyboard drives these direct calls. An empty old state with Enter in the
            // new one makes Enter a fresh press.
            ExtendedGamePadState pad = new ExtendedGamePadState();
            KeyboardState enter = new KeyboardState(Keys.Enter);
            // In the full version the same choice must move on to the free roam column. Trial mode
            // is set back in finally, so the later tests keep running as a trial.
            Guide.trialMode = false;
            try
            {
                Assert.Same(menus.columnFreeRoamMode, menus.menuOptions.ProcessInput(pad, pad, new KeyboardState(), enter));
                // Sets the window active again after the direct call, so the key presses below are
                // taken.
                menus.menuOptions.runningState = WindowState.Active;
            }
            finally { Guide.trialMode = true; }

            string[] descriptions = menus.menuOptions.itemList[0].itemDescription;
            string kept = descriptions[0];
            // With the first mission's description marked as a demo one, Enter on it in trial mode
            // must keep the window. The array belongs to the row, so it is changed in place and
            // then restored.
            descriptions[0] = kept + " Demo version.";
            game.Press(Keys.Left);
            Assert.Same(menus.menuOptions, menus.menuOptions.ProcessInput(pad, pad, new KeyboardState(), enter));
            descriptions[0] = kept;

            // Starts the first mission and leaves the game on the loading window; J06 waits for
            // that load to finish.
            game.Press(Keys.Enter);
            Assert.True(game.Until(() => menus.activeMenu == menus.starting));
        }

        [Fact]
        public void J06_MissionIsPlayedAgainstComputerDrivers()
        {
            Assert.True(game.Until(() => !menus.menusRunning, 60), "the mission did not load");
            // The player and three computer drivers.
            Assert.Equal(4, game.Get<List<Atv>>("CarObjects").Count);
            Assert.Contains(Scenery, o => o is Fire);
            Assert.Contains(Scenery, o => o is Prize);
            Assert.Contains(Scenery, o => o is Sign1);
            game.Press(Keys.K);
            Assert.True(game.Until(() => Player.theStates.running), "the race did not start");

            Atv rival = game.Get<List<Atv>>("CarObjects")[1];
            Vector3 start = Player.Position, rivalStart = rival.Position;
            game.Hold(Keys.W, 30);
            Assert.True(Vector3.Dot(Player.Position - start, Player.Orientation.Right) > 2, "the throttle did not move the buggy forward");
            Assert.True(Vector3.Distance(rival.Position, rivalStart) > 2, "the computer driver did not drive");
            game.Hold(Keys.D, 2);
            Assert.True(Player.Steer < 0);
            Assert.InRange(Player.leadPosition, 1, 4);
            Assert.Contains(game.Game.Components, c => c is GamerServicesComponent);
            Assert.Contains(game.Game.Components, c => c is ThreadManager);

            Data panel = game.Get<Data>("missionData");
            SoundBank sounds = OurContent.soundBank2;
            // Warn is called with no sound bank and must still record the warning. The bank is
            // restored in finally, so later sounds still play.
            OurContent.soundBank2 = null;
            try { panel.Warn("Engine upgrade found", panel.gold); }
            finally { OurContent.soundBank2 = sounds; }
            Assert.Same(panel.gold, panel.warning);
            panel.Save();
            // The record is read from a path relative to the working directory.
            Assert.Contains("<upgrades>1</upgrades>", File.ReadAllText(Path.Combine("Content", "DataTest", "record.xml")));
        }

        /// <summary>The terrain's patches hold only their own block, and its wrapped corners have no pits.</summary>
        [Fact]
        public void J06_TerrainWrapsWithoutPitsOrStretchedPatches()
        {
            TerrainMap terrain = game.Get<TerrainMap>("ourTerrain");
            // Reads each terrain patch's vertices by reflection. An X span above 80 would mean a
            // patch took in vertices beyond its own block.
            foreach (object patch in (Array)typeof(TerrainMap).GetField("quad", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(terrain))
            {
                VertexMultitextured[] vertices = (VertexMultitextured[])patch.GetType().GetField("tVertices").GetValue(patch);
                Assert.InRange(vertices.Max(v => v.Position.X) - vertices.Min(v => v.Position.X), 0, 80);
            }

            float[,] heights = game.Get<HeightMapInfo>("heightMapInfo").heights;
            int last = heights.GetLength(0) - 1;
            float corners = float.MaxValue;
            // Takes the lowest height in a 21 by 21 block at each of the four corners, with x and
            // y from 0 to 20, mirrored from last. For a mean height of 10, every corner point must
            // stay above 5.
            for (int x = 0; x <= 20; x++)
                for (int y = 0; y <= 20; y++)
                    corners = Math.Min(corners, Math.Min(Math.Min(heights[x, y], heights[last - x, y]), Math.Min(heights[x, last - y], heights[last - x, last - y])));
            Assert.True(corners > 0.5f * heights.Cast<float>().Average(), "a corner of the map sinks into a pit");
        }

        [Fact]
        public void J07_DroppedBuggyComesToRestWithoutNaNs()
        {
            HoldWorld();
            Atv car = Player;
            HeightMapInfo ground = game.Get<HeightMapInfo>("heightMapInfo");
            Vector3 spot = OurContent.OldTerrain.floor[5].theData;
            // Drops the buggy 3 units above the sixth track point, with no speed, spin or
            // throttle.
            car.Position = new Vector3(spot.X, ground.GetHeight(spot) + 3, spot.Z);
            car.Velocity = Vector3.Zero;
            car.theCar.Body.AngularVelocity = Vector3.Zero;
            car.theCar.Car.Accelerate = 0;
            game.Get<Innovation.Physics>("ourPhysics").PhysicsSystem.Integrate(0);
            car.doPhysics2(0);
            Step(200);
            Assert.InRange(car.Position.Y - ground.GetHeight(car.Position), 0.6f, 1.4f);
            Assert.True(car.Velocity.Length() < 1.5f);
            Assert.True(car.theCar.Car.allOnGround);
        }

        [Fact]
        public void J07_FireDamagesTheBuggyAndStaysPut()
        {
            HoldWorld();
            Fire fire = Scenery.OfType<Fire>().First();
            Vector3 firePlace = fire.Position;
            float damage = Player.damage;
            // Puts the player on the first fire with no speed. Three steps must raise the buggy's
            // damage, while the fire itself is not pushed away.
            Player.Position = firePlace;
            Player.Velocity = Vector3.Zero;
            Step(3);
            Assert.True(Player.damage > damage);
            Assert.Equal(firePlace, fire.Position);
        }

        [Fact]
        public void J07_HappyPrizeHidesOnContactAndScores()
        {
            HoldWorld();
            // After touching the prize whose animal is 23 and one physics step, Update must hide
            // the prize and add at least 1 to airTime.
            Prize prize = Scenery.OfType<Prize>().First(p => p.animal == 23);
            float bonus = OurContent.airTime;
            Player.Position = prize.Position;
            Step(1);
            prize.Update(new GameTime());
            Assert.False(prize.alive);
            Assert.True(OurContent.airTime >= bonus + 1);
        }

        [Fact]
        public void J07_SceneryKeepsSharedArtAndRestsOffTheMap()
        {
            HoldWorld();
            HeightMapInfo ground = game.Get<HeightMapInfo>("heightMapInfo");
            // A spare sign built only to be unloaded. Its body and collision skin are taken out of
            // the physics system first, and unloading it must not dispose the texture the content
            // manager keeps for the other signs.
            Sign1 spare = new Sign1(null, ref ground, 5, new List<GameObject>(), game.Game, Vector3.One, Vector3.Zero, Vector3.Zero, Vector3.Down, Vector3.One);
            Innovation.Physics physics = game.Get<Innovation.Physics>("ourPhysics");
            physics.PhysicsSystem.RemoveBody(spare.theBullet.PhysicsObject.Body);
            physics.PhysicsSystem.CollisionSystem.RemoveCollisionSkin(spare.theBullet.PhysicsObject.CollisionSkin);
            spare.Unload();
            Assert.False(game.Game.Content.Load<Texture2D>(@"Models\signStraight").IsDisposed);

            Sign1 sign = Scenery.OfType<Sign1>().First();
            Vector3 place = sign.Position;
            // Places a sign at (-20, y, -20), off the map, where one update must leave it with no
            // velocity. Its place and speed are put back before the assertion, so a failure does
            // not leave the sign off the map.
            sign.Position = new Vector3(-20, place.Y, -20);
            sign.Velocity = Vector3.Zero;
            sign.Update(new GameTime());
            Vector3 velocity = sign.Velocity;
            sign.Position = place;
            sign.Velocity = Vector3.Zero;
            Assert.Equal(Vector3.Zero, velocity);
        }

        [Fact]
        public void J07_UpsideDownBuggyGetsRollOverPenalty()
        {
            HoldWorld();
            Atv car = Player;
            List<string> said = new List<string>();
            Atv.Warning game1 = car.warning;
            // Wraps the warning delegate to record each message while still passing it on to the
            // game's own handler, which is put back afterwards.
            car.warning = (id, lap, message) => { said.Add(message); game1(id, lap, message); };
            car.resetCar();
            car.doPhysics2(0.0133f);
            car.alive = true;
            car.theStates.running = true;
            // Rotating by pi about X turns the buggy upside down. This must give the roll over
            // penalty and take the car out of the race until resetCar and the next physics update
            // bring it back.
            car.Orientation = Matrix.CreateRotationX(MathHelper.Pi);
            car.doPhysics2(0.0133f);
            car.warning = game1;
            Assert.Contains("Roll Over, 3 sec. penalty.", said);
            Assert.False(car.alive);
            car.resetCar();
            car.doPhysics2(0.0133f);
            Assert.True(car.alive);

            Atv rival = game.Get<List<Atv>>("CarObjects")[1];
            // A rival with damage 10 must die on its update and start its deadT timer. Calling
            // that timer's handler ddT directly stands for the timer firing, and must bring the
            // rival back.
            rival.damage = 10;
            rival.Update(new GameTime(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(16)));
            Assert.False(rival.alive);
            Assert.True(((Timer3)typeof(Atv).GetField("deadT", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rival)).Enabled);
            rival.ddT(null, null);
            Assert.True(rival.alive);
        }

        [Fact]
        public void J08_CameraViewsCycleParticlesAndSunWork()
        {
            // Makes the window active again after the J07 tests held the world still.
            game.SetActive(true);
            int view = profile.currentProfile.camView;
            game.Press(Keys.C);
            Assert.Equal((view + 1) % 4, profile.currentProfile.camView);
            Assert.Equal(profile.currentProfile.camView, menus.gamePlay.itemList[1].itemSelectionIndex);
            game.Press(Keys.F10);
            Assert.True(game.Get<bool>("active3D"));
            // F10 is pressed a second time, so the 3D mode is off again for the later tests.
            game.Press(Keys.F10);

            ParticleSystem dust = Player.dustG;
            // Adding 1010 particles must stop at 1000 in the dust system, and one update with 6
            // seconds elapsed must leave none.
            for (int i = 0; i < 1010; i++)
                dust.AddParticle(Player.Position, Vector3.Up);
            Assert.Equal(1000, dust.ParticleCount);
            dust.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(6)));
            Assert.Equal(0, dust.ParticleCount);

            LensFlareComponent sun = game.Get<TerrainMap>("ourTerrain").lensFlare;
            Assert.Equal(@"Textures\lensflare\glow", sun.glow.Name);
            // The sun's light direction is the level's sun position, normalised. A second flare
            // built with glow2 loads its own texture and is removed again.
            Assert.Equal(Vector3.Normalize(OurContent.OldTerrain.sunPosition), sun.LightDirection);
            LensFlareComponent moon = new LensFlareComponent(game.Game, "glow2");
            game.Game.Components.Add(moon);
            Assert.Equal(@"Textures\lensflare\glow2", moon.glow.Name);
            game.Game.Components.Remove(moon);
        }

        [Fact]
        public void J09_PauseResumeFocusAndEndRace()
        {
            int ticks = 0;
            // A test timer that shows whether the timer worker runs: its ticks must stop while
            // paused or unfocused, and go on afterwards.
            Timer3 timer = Timer2.TimerGet(20);
            timer.Elapsed += (s, e) => { if (s != null) ticks++; };
            timer.Enabled = true;
            Assert.True(game.Until(() => ticks > 2, 5), "the race's timer did not fire");

            game.Press(Keys.P);
            Assert.True(game.Until(() => menus.activeMenu == menus.pauseMenu));
            int paused = ticks;
            game.Frames(10);
            Assert.Equal(paused, ticks);
            menus.pauseMenu.selectedItem = 2;
            game.Press(Keys.Enter);
            Assert.True(game.Until(() => !menus.menusRunning));
            Assert.True(game.Until(() => ticks > paused + 2, 5), "the timer did not resume");

            // With the window inactive the game pauses on its own. 300 ms of real time must then
            // pass without a tick or any movement of the buggy.
            game.SetActive(false);
            game.Frames(3);
            Vector3 still = Player.Position;
            int unfocused = ticks;
            Thread.Sleep(300);
            game.Frames(3);
            Assert.True(profile.isPaused);
            Assert.Equal(still, Player.Position);
            Assert.Equal(unfocused, ticks);
            game.SetActive(true);

            // Quits the race: pause, row 0 to the confirm window, then row 0 there back to mission
            // selection, where J10 starts the next race.
            game.Press(Keys.P);
            Assert.True(game.Until(() => menus.activeMenu == menus.pauseMenu && menus.pauseMenu.runningState == WindowState.Active));
            Open(0, menus.confirmMenu);
            Open(0, menus.menuOptions);
        }

        [Fact]
        public void J10_FinishedRaceShowsResultsThenNextMissionIsSelectedAndSaved()
        {
            StartFirstMission();
            HoldWorld();
            Atv rival = game.Get<List<Atv>>("CarObjects")[1];
            // Puts the rival on its last lap at the last track point, with a lap time 30000 under
            // its total, and runs its state update once while the world is held. The race must
            // then end while the player's last lap time is still 0.
            rival.theStates.lapIndex = OurContent.numLaps;
            rival.theObjects.positionIndex = OurContent.OldTerrain.floor.Length - 1;
            rival.theObjects.location = rival.Position;
            rival.hopTracker.laptime1 = rival.hopTracker.totalTime - 30000;
            rival.UpdateStates(null, null);
            game.SetActive(true);
            Data results = game.Get<Data>("missionData");
            Assert.True(results.endGame && !results.isMissionRunning);
            Assert.Equal(0, OurContent.lapTime[OurContent.numLaps - 1]);
            List<Data.missionList> panel = (List<Data.missionList>)typeof(Data).GetField("theList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(results);
            Assert.Contains(panel, line => line.text1.StartsWith("Total score: "));
            // Closing the results with B must move mission selection on to the second mission and
            // record 2 as the first campaign's progress, which must also reach the saved file.
            game.Press(Keys.K);
            Assert.True(game.Until(() => menus.menusRunning && menus.activeMenu == menus.menuOptions));
            Assert.Equal(1, menus.menuOptions.itemList[0].itemSelectionIndex);
            Assert.Equal(2, profile.currentProfile.mission[0]);
            Assert.True(game.Until(() => game.Settled && File.ReadAllText(ProfileFile).Contains("<int>2</int>")));

            // Winning the last mission again, after the campaign was finished, changes no progress.
            MenuWindow.MenuItem row = menus.menuOptions.itemList[0];
            row.itemSelectionIndex = 1;
            menus.menuOptions.itemList[0] = row;
            profile.currentProfile.mission[0] = 3;
            profile.currentProfile.campaign = 1;
            results.success = true;
            // missionOver is private and run by reflection. Progress and campaign are then set
            // back to 2 and 0 for the tests after this one.
            typeof(Game1).GetMethod("missionOver", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game.Game, null);
            Assert.Equal(3, profile.currentProfile.mission[0]);
            Assert.Equal(1, profile.currentProfile.campaign);
            profile.currentProfile.mission[0] = 2;
            profile.currentProfile.campaign = 0;
            menus.menuOptions.selectedItem = 0;

            game.Press(Keys.Escape);
            // Leads back to the main menu, where J10_Level starts.
            game.Choose(Keys.Escape, menus.menuMain);
        }

        /// <summary>Level data without a sky or a tile size, with its track by the map's edge, still loads.</summary>
        [Fact]
        public void J10_LevelWithoutSkyOrTileSizeAndTrackByTheEdgeLoads()
        {
            List<menuControl.missionLevel> levels = menus.ourLevels[0];
            // The floor array is cloned so that moving point 21 to Z 4, by the map's edge, leaves
            // the kept level's array unchanged. The finally block stores the kept level back even
            // when the start fails.
            menuControl.missionLevel kept = levels[0], level = kept;
            level.skybox = null;
            level.tileSizeMod = 2;
            level.floor = (menuControl.LevelData[])kept.floor.Clone();
            level.floor[21].theData.Z = 4;
            levels[0] = level;
            try { StartFirstMission(); }
            finally { levels[0] = kept; }

            TerrainMap terrain = game.Get<TerrainMap>("ourTerrain");
            // Without a sky the default cube map must be loaded, and none of the terrain's texture
            // weights may be NaN.
            Assert.Equal(@"Skybox\SkyCubeMap", terrain.skyboxTexture.Name);
            VertexMultitextured[] vertices = (VertexMultitextured[])typeof(TerrainMap).GetField("terrainVertices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(terrain);
            Assert.DoesNotContain(vertices, v => float.IsNaN(v.TexWeights.X + v.TexWeights.Y + v.TexWeights.Z + v.TexWeights.W));

            game.Press(Keys.P);
            Assert.True(game.Until(() => menus.activeMenu == menus.pauseMenu && menus.pauseMenu.runningState == WindowState.Active));
            // Quits the race through pause and confirm, back to mission selection and then the
            // main menu.
            Open(0, menus.confirmMenu);
            Open(0, menus.menuOptions);
            game.Choose(Keys.Escape, menus.menuMain);
        }

        /// <summary>Each physics step is as long as the real time since the one before.</summary>
        [Fact]
        public void J10_PhysicsStepIsTheRealTimeSinceTheLastStep()
        {
            Assert.True(menus.menusRunning);
            bool running = OurContent.running;
            // Running is set only for the one direct Update2 call and put back after it.
            OurContent.running = true;
            typeof(Game1).GetMethod("Update2", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game.Game, new object[] { new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(20)) });
            OurContent.running = running;
            // An elapsed time of 20 ms must become an oldTime of 0.02 seconds, compared to four
            // decimal places.
            Assert.Equal(0.02f, game.Get<float>("oldTime"), 4);
        }

        [Fact]
        public void J11_MusicPlaysMovesOnAndStops()
        {
            // Waits until a song plays and audioSum is no longer 0.
            Assert.True(game.Until(() => MediaPlayer.State == MediaState.Playing && OurContent.audioSum != 0));
            VisualizationData playing = OurContent.vd;
            OurContent.vd = null;
            // A new GameComponent1, given a content manager for a folder named Missing, must still
            // create the visualization data on its update. The game's own data is put back
            // afterwards.
            new GameComponent1(game.Game, null, null, new ContentManager(game.Game.Services, "Missing")).Update(new GameTime());
            Assert.NotNull(OurContent.vd);
            OurContent.vd = playing;
            MediaPlayer.Stop();
            // Stopping the song must lead the game to start another one.
            Assert.True(game.Until(() => MediaPlayer.State == MediaState.Playing), "the next song did not start");

            Open(3, menus.gameOptions);
            Open(1, menus.audioVideo);
            // On row 2 of audio and video, Right must stop the music and Left start it again.
            menus.audioVideo.selectedItem = 2;
            game.Press(Keys.Right);
            Assert.True(game.Until(() => MediaPlayer.State == MediaState.Stopped));
            game.Press(Keys.Left);
            Assert.True(game.Until(() => MediaPlayer.State == MediaState.Playing));
            game.Choose(Keys.Escape, menus.gameOptions);
            game.Choose(Keys.Escape, menus.menuMain);
            Assert.True(game.Until(() => game.Settled));
        }

        [Fact]
        public void J12_ExitAfterConfirmingClosesTheGame()
        {
            // Row 4 of the main menu opens the exit confirmation, where row 0 with Enter must set
            // the game's leave flag.
            Open(4, menus.finalizeMenu);
            menus.finalizeMenu.selectedItem = 0;
            game.Press(Keys.Enter);
            Assert.True(game.Get<bool>("leave"));
        }
    }
}
