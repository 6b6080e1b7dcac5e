/*
 * Holds the player's profile and the counters for the mission in progress as static state, and
 * moves that profile to and from storage. The console path works in steps. First, Show picks a
 * StorageDevice through endShow. Then Load, Save, Delete and Filenames each begin one asynchronous
 * container open, refusing while devicePending is above 0, and the matching callback reads or
 * writes an XML-serialized playerProfile as <filename>.sav. The ContentManager overloads do the
 * same work synchronously with .xml files under the content root. Results reach the menus through
 * notifyActive with an integer id, and warnings go out through warning, msgRequest and msg.
 */
#region Using Statements

using System;

using System.IO;

using System.Xml.Serialization;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Storage;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;

#endregion



namespace Xbox360Game1

{

    public class profile

    {
 /// <summary>
 /// Ids raised in this class are: 0 after device selection, 1 after file listing and most failures,
 /// 2 after a console delete, 3 after a load or name entry, and 4 after a successful console save.
 /// </summary>
 public delegate void Activation(int id);

   /// <summary>
   /// This event is raised with no null check, so a handler must be attached before any storage or
   /// name method runs.
   /// </summary>
   public static event Activation notifyActive;


   static public AvatarRenderer avatarRenderer;
   static public AvatarDescription avatarDescription;
   /// <summary>
   /// unsupported looks up every character of a profile name in this font.
   /// </summary>
   public static SpriteFont spriteFont;
   public static MenuWindow menuMain = null;
   public static MenuWindow menuDelete = null;


    /// <summary>
    /// XmlSerializer writes these public fields to the .sav and .xml profile files. As a struct,
    /// playerProfile is copied on assignment, but a copy still shares its mission array with the
    /// source.
    /// </summary>
    public struct playerProfile
    { 

        public string filename;
        public string userName;
        public int team;
        public int campaign;
        public string campaignText;
        public string missionText;
        public int[] mission;
        public int numTanks;
        public int numHelos;
        public int numMechs;
        public int numUpgrades;

        public int numUnits;
        public int numVictory;
        public long numFailure;
        public int friendlyTargets1;
        public int friendlyTargets2;
        public int enemyTargets1;
        public int enemyTargets2;
        public int secondaryTargets1;
        public int secondaryTargets2;
        public int camView;
        public int driverOrder;
        public int trackLights;
        public int commanderOrder;
        public int hudPanel;
        public int verbalReports;
        public int music;
        public int vibrate;
        public int difficulty;
        public int score;
        public bool complete;
        public int fullScreen;
        public int controller;

        /// <summary>
        /// Every entry becomes 1. This throws if mission is null, as it is in a default
        /// playerProfile.
        /// </summary>
        public void init()
        {
            for (int i=0; i < mission.Length; i++)
                mission[i] = 1;
            mission[0] = 1;  //campaign 1, mission 1 always starts unlocked
        }

        /// <summary>
        /// A struct constructor must assign every field before it calls an instance method, which
        /// is why init comes last. driverOrder and trackLights start at 1, and the other counters
        /// start at 0.
        /// </summary>
        public playerProfile(string filename)
        {
            this.filename = filename;
            userName = "";
            team = 0;
            campaign = 0;
            mission = new int[4];
            numTanks = 0;
            numHelos = 0;
            numMechs = 0;
            numUpgrades = 0;

            numUnits = 0;
            numVictory = 0;
            numFailure = 0;
            friendlyTargets1 = 0;
            friendlyTargets2 = 0;
            enemyTargets1 = 0;
            enemyTargets2 = 0;
            secondaryTargets1 = 0;
            secondaryTargets2 = 0;
            camView = 0;
            driverOrder = 1;
            trackLights = 1;
            commanderOrder = 0;
            hudPanel = 0;
            verbalReports = 0;
            music = 0;
            vibrate = 0;
            difficulty = 0;
            score = 0;
            campaignText = "War College";
            missionText = "Tank vs. tank";
            complete = false;

            fullScreen = 0;
            controller = 0;

            init();
        }
    };



        /// <summary>
        /// The empty filename makes Save return without saving until a name is entered through
        /// keyboardInput.
        /// </summary>
        public static playerProfile currentProfile = new playerProfile("");

        /// <summary>
        /// These counters cover the mission in progress. commitRecord adds them into
        /// currentProfile, and resetRecord zeroes them.
        /// </summary>
        public static int numTanks = 0;
        public static int numHelos = 0;
        public static int numUpgrades = 0;
        public static int numMechs = 0;
        public static int friendlyTargets1 = 0;
        public static int friendlyTargets2 = 0;
        public static int enemyTargets1 = 0;
        public static int enemyTargets2 = 0;
        public static int secondaryTargets1 = 0;
        public static int secondaryTargets2 = 0;
        public static int numUnits = 0;
        public static int score = 0;
        /// <summary>
        /// Timer2.actionTimer reads this flag and skips every timer while it is true.
        /// </summary>
        public static bool isPaused = false;



        /// <summary>
        /// A null gamer makes Show switch storage off.
        /// </summary>
        public static Microsoft.Xna.Framework.GamerServices.SignedInGamer gamer = null;
        public static bool profileLoaded = false;
        public static bool deviceCancel = false;
        public static bool deviceError = false;
        public static bool signedIn = false;
        public static bool back = false;

        /// <summary>
        /// endShow sets the device. While it is non-null, Show never opens the selector again.
        /// </summary>
        public static StorageDevice device = null;

        /// <summary>
        /// Counts container opens still waiting for their callback. Every entry method returns at
        /// once while it is above 0, and each callback lowers it. killRequests sets it back to 0.
        /// </summary>
        public static int devicePending = 0;
        
        /// <summary>
        /// Each storage method clears its own request flag, some only after the open has started. A
        /// request that returns early because of devicePending therefore stays set.
        /// </summary>
        public static bool deleteRequest = false;
        public static bool saveRequest = false;
        public static bool loadRequest = false;
        public static bool textRequest = false;
        public static bool filesRequest = false;
        public static bool msgRequest = false;
        public static bool showSelector = false;
        public static string warning = "";
        /// <summary>
        /// Setting this to "Delete" makes msgCallback delete the local profile file when the first
        /// button is chosen.
        /// </summary>
        public static string obj = "";
      
        public static bool noStorage = false;

        public static PlayerIndex ourControl;
        public static bool connected = false;
        public static string[] buttons = null;
        /// <summary>
        /// Holds -1 while a message box is open, and also after a box is dismissed without a
        /// choice.
        /// </summary>
        public static int buttonSelected = 0;
    
        
        /// <summary>
        /// The profile name without extension, used by both delete paths. The console callback
        /// appends .sav to this field itself.
        /// </summary>
        public static string delete = null;

        public static string[] temps = null;

        private static string[] name = null;

        /// <summary>
        /// These separators cut a stored path down to its bare file name.
        /// </summary>
        static private char[] theC = { '\\' };
        static private char[] theP = { '.' };

        static private string[] butt = { "OK" };

        public static string theName = " ";

        public static int errors = 0;

        /// <summary>
        /// msgCallback passes this to the local Delete. If it is null, that delete throws inside
        /// its try and silently does nothing.
        /// </summary>
        public static ContentManager Content;

        //Dimension Vars
        public static int XX = 0;
        public static int YY = 0;
        public static float XR = 1.0f;
        public static float YR = 1.0f;
        public static float XE = 1.0f;
        public static float YE = 1.0f;

        public static string currentUser = "";

        public static int carIndex = 0;
        public static bool autodrive = false;


        /// <summary>
        /// Most counters are added onto the stored totals, but secondaryTargets1 and 2 replace
        /// them. Example: a stored numTanks of 5 plus a session value of 2 gives 7, while a stored
        /// secondaryTargets1 of 5 and a session value of 2 gives 2. The session counters are not
        /// cleared here, so a second call before resetRecord adds them again.
        /// </summary>
        public static void commitRecord()
        {
                currentProfile.numTanks += numTanks;
                currentProfile.numHelos += numHelos;
                currentProfile.numMechs += numMechs;
                currentProfile.numUpgrades += numUpgrades;
                currentProfile.friendlyTargets1 += friendlyTargets1;
                currentProfile.friendlyTargets2 += friendlyTargets2;
                currentProfile.enemyTargets1 += enemyTargets1;
                currentProfile.enemyTargets2 += enemyTargets2;
                currentProfile.secondaryTargets1 = secondaryTargets1;
                currentProfile.secondaryTargets2 = secondaryTargets2;
                currentProfile.numUnits += numUnits;
                currentProfile.score += score;
        }


        /// <summary>
        /// isPaused and currentProfile are left unchanged.
        /// </summary>
        public static void resetRecord()
        {
            numTanks = 0;
            numHelos = 0;
            numMechs = 0;
            numUpgrades = 0;
            friendlyTargets1 = 0;
            friendlyTargets2 = 0;
            enemyTargets1 = 0;
            enemyTargets2 = 0;
            secondaryTargets1 = 0;
            secondaryTargets2 = 0;

            numUnits = 0;

            score = 0;
        }

        /// <summary>
        /// The selector opens only when a gamer exists, the Guide is not showing, storage has not
        /// been switched off, and no device has been chosen. If the Guide is visible, showSelector
        /// stays set. Once device is set, this method does nothing.
        /// </summary>
        public static void Show()
        {
            try 
            {
                if (gamer != null)
                {
                    if (noStorage)
                        showSelector = false;
                    if (!Guide.IsVisible && !noStorage && device == null)
                    {

                        // endShow receives the result. showSelector is cleared only after the
                        // selector call has started without throwing.
                        StorageDevice.BeginShowSelector(ourControl, endShow, null);
                        showSelector = false;

                    }
                }
                else noStorage = true;
            }
            catch 
            {
                noStorage = true; 
                deviceError = true; 
            }
        }


        /// <summary>
        /// No text is typed here. The current profile's filename goes straight to keyboardInput,
        /// which builds a fresh profile from it if the name passes validation.
        /// </summary>
        public static void Keyboard()
        {
            try
            {
                textRequest = false;
                keyboardInput(currentProfile.filename);
            }
            catch { deviceError = true; }
        }

        public static void Delete(string name)
        {
            // This returns before clearing deleteRequest, so the request stays set until the
            // pending open completes.
            if (devicePending > 0)
                return;

            deleteRequest = false;

            try
            {
                if (!noStorage && device != null && device.IsConnected)
                {
                    // The file removed is the one named by the static delete field at the time
                    // containerDeleteCallBack runs.
                    device.BeginOpenContainer("Desert Hopper", containerDeleteCallBack, null);
                    devicePending++;
                }
                else
                {
                    // Only the first failure shows the warning. After that noStorage is true, and
                    // this branch stays quiet.
                    if (!noStorage)
                        messageBox();
                    noStorage = true;
                }
            }
            catch (Exception exc)
            {
                // killRequests resets devicePending to 0, so a failed open does not block later
                // requests.
                killRequests();
                noStorage = true;
                deviceError = true;
                messageBox2(exc.Message);
                notifyActive(1);  //close busy menu
            }
        }

        public static void Load()
        {
            if (devicePending > 0)
                return;

            try
            {
                if (!noStorage && device != null && device.IsConnected)
                {

                    device.BeginOpenContainer("Desert Hopper", containerLoadCallBack, null);
                    // profileLoaded stays false until the callback finds and reads the file.
                    profileLoaded = false;
                    devicePending++;
                    loadRequest = false;
                }
                else
                {
                    if (!noStorage)
                        messageBox();
                    noStorage = true;
                }
            }
            catch (Exception exc)
            {
                killRequests();
                noStorage = true;
                deviceError = true;
                messageBox2(exc.Message);
                // A blank profile has an empty filename, so a later Save returns without writing
                // it.
                currentProfile = new playerProfile("");
                profileLoaded = false;
                notifyActive(3);  //close busy menu
            }
        }

        public static void Save()
        {
            // This check comes before the devicePending check. Without a signed-in gamer or a
            // profile name, the request is dropped even while another open is pending.
            if (!signedIn || currentProfile.filename == "")
            {
                saveRequest = false;
                return;
            }

            if (devicePending > 0)
                return;

            try
            {
                if (!noStorage)
                {
                    if (device != null && device.IsConnected)
                    {
                        device.BeginOpenContainer("Desert Hopper", containerSaveCallBack, null);
                        devicePending++;
                        saveRequest = false;
                    }

                    else
                    {
                        if (!noStorage)
                            messageBox();
                        noStorage = true;
                        notifyActive(1);  //close busy menu
                    }
                }

            }
            catch (Exception exc)
            {
                killRequests();
                noStorage = true;
                deviceError = true;
                messageBox2(exc.Message);
                notifyActive(1);  //close busy menu
            }
        }


        public static void Filenames()
        {
            if (devicePending > 0)
                return;

            // temps is emptied before the open starts, so a listing that fails leaves no old list
            // behind.
            filesRequest = false;
            temps = null;

            try
            {
                if (!noStorage && device != null && device.IsConnected)
                {
                    device.BeginOpenContainer("Desert Hopper", containerFilesCallBack, null);
                    devicePending++;
                }
                else
                {
                    noStorage = true;
                    notifyActive(1);  //close busy menu
                }
            }
            catch (Exception)
            {
                killRequests();
                noStorage = true;
                deviceError = true;
                notifyActive(1);  //close busy menu
            }
        }



        public static void messageBox2(string e)
        {
        }

 
        public static void messageBox()
        {
            // killRequests runs first because it clears msgRequest; the flags set after it remain
            // set. killRequests never touches filesRequest.
            killRequests();

            msgRequest = true;
            noStorage = true;
            deviceError = true;
            warning = "There is currently no active storage device from which to load"
                    + " and save profiles. You can select one from the Options Menu"
                    + " at any time.\n\n";
            filesRequest = true;
        }


        public static bool unsupported(string text)
        {
            // Returns true if any character is missing from the font, and false for an empty name.
            // It throws if spriteFont is null.
            bool stat = false;
            for (int i = 0; i < text.Length; i++)
                if (!spriteFont.Characters.Contains(text[i]))
                    stat = true;
            return stat;
        }


        /// <summary>
        /// Validation runs in this order. A null or empty name becomes DefaultGame and is accepted
        /// with a notice. A name over 20 characters is rejected. Otherwise, a single unsupported
        /// character rejects the name. Example: a 21-character name sets status, so currentProfile
        /// stays unchanged and notifyActive is not raised.
        /// </summary>
        public static void keyboardInput(string retval)
        {
            bool status = false;
            try
            {
            if (retval == null || retval.Length == 0)
            {

                    retval = "DefaultGame";

                    warning = "The profile has been given the name: " + retval;
                    msgRequest = true;
            }
            else if(retval.Length > 20)
            {
                warning = "The profile name supplied is greater than 20 characters, Please choose one of lesser length.";
                msgRequest = true;
                    status = true;
            }
            else
            {
                status = unsupported(retval);
                if(status)
                {
                        warning = "The profile name contains character(s) that are not supported by the game. Please choose another.";
                        msgRequest = true;
                }
            }

            if (!status)
            {
                // An accepted name starts a fresh profile with every field at its constructor
                // default. A save is queued only when a connected device exists.
                currentProfile = new playerProfile(retval);
                profileLoaded = true;
                if (!noStorage)
                    if (device != null && device.IsConnected)
                        saveRequest = true;
                notifyActive(3);
            }
            }
            catch
            {
                // Any failure, such as spriteFont being null, falls back to a fresh DefaultGame
                // profile and still raises notifyActive(3).
                msgRequest = true;
                retval = "DefaultGame";
                warning = "The profile has been given the name: " + retval;
                currentProfile = new playerProfile(retval);
                profileLoaded = true;
                notifyActive(3);
            }
        }

        public static void msg()
        {
            try
            {
                // If no caller prepared buttons, the single OK button is used. buttons is reset to
                // null afterward, so the next box starts from that default again.
                if (buttons == null)
                {
                    buttons = butt;
                }

                buttonSelected = -1;

                Guide.BeginShowMessageBox(ourControl, "Please Note!",
                    warning, buttons, 0, MessageBoxIcon.Warning, msgCallback, null);

                // This flag is cleared only after the box has started. If BeginShowMessageBox
                // throws, msgRequest stays set.
                msgRequest = false;
                buttons = null;
            }
            catch
            { }
        }

       
        public static void msgCallback(System.IAsyncResult result)
        {
            // A box dismissed without choosing a button leaves -1.
            buttonSelected = Guide.EndShowMessageBox(result) ?? -1;

            // Only a box tagged Delete, with its first button chosen, deletes anything. obj is
            // cleared either way.
            if (obj == "Delete")
            {
                if (buttonSelected == 0)
                { 
                    Delete(Content);
                }
            }

            obj = "";
        }

        public static void endShow(System.IAsyncResult result)
        {
            try
            {
                device = StorageDevice.EndShowSelector(result);

                theName = result.ToString();

                // A null device means the selector closed without a choice, so noStorage is set
                // along with the warning.
                if (device == null)
                {
                    warning = "The game progress will not be saved until a storage device "
                           + "is selected. You can select a device from the Options Menu"
                           + " at any time.";
                    msgRequest = true;
                    noStorage = true;
                }
                // notifyActive(0) fires on both paths, including when no device was picked.
                notifyActive(0); //close busy menu
            }
            catch
            {
                warning = "The game progress will not be saved until a storage device "
                           + "is selected. You can select a device from the Options Menu"
                           + " at any time.";
                msgRequest = true;
                noStorage = true;
                notifyActive(0); //close busy menu
          }
        }


 
        // Containers

        /// <summary>
        /// Method to turn off the BusyMenu.
        /// </summary>
        /// <param name="result">Passed by IAsyncResult</param>
        public static void containerFilesCallBack(IAsyncResult result)
        {
            try
            {
                try
                {
                    // The file list stays null if the container cannot be opened. The container
                    // is disposed however the listing ends.
                    using (StorageContainer storageContainer = device.EndOpenContainer(result))
                    if (storageContainer != null)
                    {
                        // The *.sav pattern limits the list to profile saves in the container.
                        temps = storageContainer.GetFileNames("*.sav");


                        if (temps != null)
                        {
                            // Each entry is cut after its last backslash and then before its first
                            // dot. Example: Profiles\Bob.sav becomes Bob.sav and then Bob, while
                            // A.B.sav would come out as A.
                            for (int i = 0; i < temps.Length; i++)
                            {
                                name = temps[i].Split(theC);
                                temps[i] = name[name.Length - 1];
                                name = temps[i].Split(theP);
                                temps[i] = name[0];
                            }
                        }
                    }
                    // notifyActive(1) fires whether or not a list was read.
                    notifyActive(1); //close busy menu
                }
                catch
                {
                    notifyActive(1); //close busy menu
                }
            }
            catch (Exception)
            { }
            // Placed outside both try blocks so the pending count drops even when listing fails. A
            // failure may already have zeroed it through killRequests.
            if (devicePending > 0) devicePending--;
        }


        /// <summary>
        /// Method to turn off the BusyMenu.
        /// </summary>
        /// <param name="result">Passed by IAsyncResult</param>
        public static void containerDeleteCallBack(IAsyncResult result)
        {
            try
            {
                // device is read here, so it must still be set when the open completes.
                StorageContainer storageContainer = device.EndOpenContainer(result);

                if (storageContainer != null && delete != null)
                {
                    // The field itself is changed, so after a delete of Bob it holds Bob.sav.
                    delete = delete + ".sav";
                    storageContainer.DeleteFile(delete);
                }
                storageContainer.Dispose();
                notifyActive(2); //close busy menu

            }
            catch (Exception exc)
            {
                // The error path reports id 2 as well, so the delete menu hears back either way.
                killRequests();
                noStorage = true;
                deviceError = true;
                messageBox2(exc.Message);
                notifyActive(2); //close busy menu
            }
            if (devicePending > 0) devicePending--;
        }

        /// <summary>
        /// Callback method to load a user profile.
        /// </summary>
        /// <param name="result"></param>
        public static void containerLoadCallBack(IAsyncResult result)
        {
            try
            {
                // The container and the file are disposed even when the file cannot be read.
                using (StorageContainer storageContainer = device.EndOpenContainer(result))
                if (storageContainer != null)
                {
                    // The file is looked up by the current profile's name, so that name must be
                    // set before Load starts.
                    if (storageContainer.FileExists(currentProfile.filename + ".sav"))
                    {
                        //read profile and deserialize
                        XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));
                        using (System.IO.Stream file = storageContainer.OpenFile(currentProfile.filename + ".sav", FileMode.Open, FileAccess.Read))
                            currentProfile = (playerProfile)serializer.Deserialize(file);
                        profileLoaded = true;
                        notifyActive(3); //close busy menu
                    }
                    else
                    {
                        profileLoaded = false;
                        notifyActive(3); //close busy menu
                        // A missing file is not an error. profileLoaded stays false and a save is
                        // queued to create the file.
                        saveRequest = true;
                    }
                }



            }
            catch (Exception exc)
            {
                // On failure the profile becomes a fresh DefaultGame profile, and both id 3 and id
                // 1 are raised.
                killRequests();
                noStorage = true;
                deviceError = true;
                temps = null;
                currentProfile = new playerProfile("DefaultGame");
                messageBox2(exc.Message);
                notifyActive(3); //close busy menu
                notifyActive(1);
            }
            if (devicePending > 0) devicePending--;
        }

        /// <summary>
        /// Callback method to save a user profile.
        /// </summary>
        /// <param name="result"></param>
        public static void containerSaveCallBack(IAsyncResult result)
        {
            try
            {
                // The existing file is removed first, then a new file is written in full. The
                // file and the container are released even when writing fails.
                using (StorageContainer storageContainer = device.EndOpenContainer(result))
                {
                    // If the save application data file exists, delete it.
                    if (storageContainer.FileExists(currentProfile.filename + ".sav"))
                        storageContainer.DeleteFile(currentProfile.filename + ".sav");

                    //save the profile
                    XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));
                    using (System.IO.Stream file = storageContainer.OpenFile(currentProfile.filename + ".sav", FileMode.Create, FileAccess.Write))
                        serializer.Serialize(file, currentProfile);
                }

                profileLoaded = true;
                // Success reports id 4. Every failure reports id 1 instead, after killRequests has
                // run.
                notifyActive(4); //close busy menu
            }
            catch (Exception exc)
            {
                killRequests();
                noStorage = true;
                deviceError = true;
                messageBox2(exc.Message);
                notifyActive(1); //close busy menu
            }
            if (devicePending > 0) devicePending--;//done 
        }

        /// <summary>
        /// noStorage is left as it is, so storage that was switched off stays off.
        /// </summary>
        public static void resetVariables()
        {
            deviceCancel = false;
            deviceError = false;
            devicePending = 0;
        }


        /// <summary>
        /// Also empties temps. filesRequest is the only request flag not cleared.
        /// </summary>
        public static void killRequests()
        {
            devicePending = 0;
            temps = null;
            deleteRequest = false;
            saveRequest = false;
            loadRequest = false;
            textRequest = false;
            msgRequest = false;
            showSelector = false;
        }


        /// <summary>
        /// Reads &lt;root&gt;/DataTest/Profile/&lt;filename&gt;.xml. A missing file returns without
        /// raising notifyActive. Every exception is swallowed, so an unreadable file leaves
        /// currentProfile and profileLoaded as they were.
        /// </summary>
        public static void Load(ContentManager Content)
        {

            try
            {
                FileStream fileStream;
                if (File.Exists(Content.RootDirectory + "/DataTest/Profile/" + currentProfile.filename + ".xml"))
                    fileStream = new FileStream(Content.RootDirectory + "/DataTest/Profile/" + currentProfile.filename + ".xml", FileMode.Open);
                else
                    return;

                XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));

                // The file is closed even when it does not hold a valid profile.
                using (fileStream)
                    currentProfile = (playerProfile)serializer.Deserialize(fileStream);

                profileLoaded = true;
                notifyActive(3); //close busy menu

            }
            catch
            { }
        }

        public static void Load2(ContentManager Content)
        {
            try
            {
                FileStream fileStream;
                // The named profile's .xml file must exist, but the data read comes from the
                // shared lastsave.sav written by Save2.
                if (File.Exists(Content.RootDirectory + "/DataTest/Profile/" + currentProfile.filename + ".xml"))
                    fileStream = new FileStream(Content.RootDirectory + "/DataTest/Profile/lastsave.sav", FileMode.Open);
                else
                    return;

                XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));

                // The file is closed even when it does not hold a valid profile.
                using (fileStream)
                    currentProfile = (playerProfile)serializer.Deserialize(fileStream);

                profileLoaded = true;
                notifyActive(3); //close busy menu

            }
            catch
            { }
        }


        /// <summary>
        /// Writes the .xml file, replacing any old one, then calls Save2 to write the same profile
        /// to lastsave.sav. Save2 runs only if the first write succeeded, and its own failures are
        /// silent.
        /// </summary>
        public static void Save(ContentManager Content)
        {
            try
            {
                if (!Directory.Exists(Content.RootDirectory + "/DataTest/Profile"))
                {
                    Directory.CreateDirectory(Content.RootDirectory + "/DataTest/Profile");
                }

                FileStream fileStream = File.Open(Content.RootDirectory + "/DataTest/Profile/" + currentProfile.filename + ".xml",
                                             FileMode.Create);

                XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));

                using (fileStream)
                    serializer.Serialize(fileStream, currentProfile);

                Save2(Content);
            }
            catch (Exception exc)
            {
                // The player is told that the profile was not saved.
                warning = exc.Message;
                msgRequest = true;
            }

        }

        public static void Save2(ContentManager Content)
        {
            try
            {
                if (!Directory.Exists(Content.RootDirectory + "/DataTest/Profile"))
                {
                    Directory.CreateDirectory(Content.RootDirectory + "/DataTest/Profile");
                }

                FileStream fileStream = File.Open(Content.RootDirectory + "/DataTest/Profile/lastsave.sav",
                                             FileMode.Create);

                XmlSerializer serializer = new XmlSerializer(typeof(playerProfile));

                using (fileStream)
                    serializer.Serialize(fileStream, currentProfile);

                // notifyActive(1) fires only after the copy has been written.
                notifyActive(1);

            }
            catch
            { }
        }



        /// <summary>
        /// Reads the static delete field without changing it. A missing file returns without
        /// raising notifyActive, though obj and deleteRequest are already cleared by then.
        /// </summary>
        public static void Delete(ContentManager Content)
        {
            deleteRequest = false;
            obj = "";

            try
            {
                if (File.Exists(Content.RootDirectory + "/DataTest/Profile/" + delete + ".xml"))
                    File.Delete(Content.RootDirectory + "/DataTest/Profile/" + delete + ".xml");
                else
                    return;

                notifyActive(1); //close busy menu
            }
            catch
            { }
        }

        public static string[] Filenames(ContentManager Content)
        {
            // These locals hide the static fields of the same names. This overload therefore
            // leaves the console list in the static temps untouched and returns its own array,
            // which is null when the folder does not exist.
            string[] temps = null;
            string[] name;
            char[] theC = { '\\' };
            char[] theP = { '.' };
            temps = null;

            try
            {

                if (!Directory.Exists(Content.RootDirectory + "/DataTest/Profile"))
                    temps = null;
                else
                    temps = Directory.GetFiles(Content.RootDirectory + "/DataTest/Profile", "*.xml");

                //display just the file name without path nor extension
                if (temps != null)
                {
                    // The trimming matches containerFilesCallBack, so Bob.xml in the profile
                    // folder becomes Bob.
                    for (int i = 0; i < temps.Length; i++)
                    {
                        name = temps[i].Split(theC);
                        temps[i] = name[name.Length - 1];
                        name = temps[i].Split(theP);
                        temps[i] = name[0];
                    }
                }
            }
            catch
            { }

            return temps;
        }
    }

}
