/*
 * Runs one screen of a menu system: a list of items, each linking to another MenuWindow and
 * optionally carrying a set of options, preview textures, a description and campaign text. An
 * outer loop drives it through three calls: Update moves the slide-and-fade animation from
 * Starting to Active and from Ending to Inactive over 800 ms; ProcessInput reads keyboard, gamepad
 * and mouse edges and returns the window that should be current next; Draw renders the screen and
 * also does mouse hit-testing. Draw and ProcessInput share state: the mouse states, the selected
 * item, which arrow the mouse is over, the red error tint that Draw fades back to beige, and a
 * flag that Draw raises for an empty item list. Throughout, the last item in the list is the back
 * or exit entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nuclex.Input.Devices;

namespace Xbox360Game1
{
    /// <summary>
    /// One menu screen. Items are added in display order, and the last one added becomes the back
    /// entry that Escape and the back buttons follow.
    /// </summary>
    public class MenuWindow
    {
        /// <summary>
        /// Sparkles drawn around the title, two per title character. They are allocated only when
        /// the title is non-empty.
        /// </summary>
        stars[] theStars;
        /// <summary>
        /// Mouse state from the latest poll. Both ProcessInput and Draw refresh it, and a click
        /// counts only when it is Pressed here and Released in previousMouseState.
        /// </summary>
        MouseState currentMouseState;
        MouseState previousMouseState;

        /// <summary>
        /// A twinkling star drawn around the menu title.
        /// </summary>
        public struct stars
        {
            public float width;
            public float height;
            public Vector2 pos;
            /// <summary>
            /// Peak scale a star grows to before it starts shrinking.
            /// </summary>
            public float max;
            public float amp;
            /// <summary>
            /// Per-frame change in amp. It is positive while growing and negated once amp passes
            /// max.
            /// </summary>
            public float dir;
            /// <summary>
            /// Per-star generator, seeded in the constructor so every star follows its own
            /// repeatable sequence.
            /// </summary>
            Random random;

            public void update()
            {
                // Grows or shrinks the star by one step. With dir 0.005 and max 0.1, amp passes
                // max after 21 frames, then falls back to zero over about as many frames.
                amp += dir;
                if (amp > max)
                    dir = -dir;
                if (amp <= 0)
                {
                    // Once the star has shrunk to nothing it is re-placed with fresh parameters,
                    // so it reappears elsewhere.
                    init();
                }
            }

            public void init()
            {
                // Re-rolls position and timing. max falls in [0.05, 0.25) and dir in [0.0025,
                // 0.0125), both larger than the first cycle's ranges from the constructor.
                pos = new Vector2((float)random.NextDouble() * width, (float)random.NextDouble() * height);
                amp = 0.0f;
                max = (float)random.NextDouble() * 0.2f + 0.05f;
                dir = (float)random.NextDouble() * 0.01f + 0.0025f;
            }

            public stars(float w, float h, int i)
            {
                width = w;
                height = h;
                // The caller passes index*15 as the seed, so each star's sequence depends only on
                // its index.
                random = new Random(i);
                pos = new Vector2((float)random.NextDouble() * width, (float)random.NextDouble() * height);
                amp = 0.0f;
                // First cycle uses smaller ranges than init: max in [0, 0.1) and dir in [0,
                // 0.005).
                max = (float)random.NextDouble() * 0.1f;
                dir = (float)random.NextDouble() * 0.005f;
            }
        }

        /// <summary>
        /// A struct that represents an item in this menu.
        /// It has a text (displayed in the menu) and
        /// a link to another menu (if the item was selected)
        /// </summary>
        public struct MenuItem
        {
            public string itemText;
            /// <summary>
            /// Option labels cycled with left and right. A null value makes the item a plain link
            /// with no options.
            /// </summary>
            public string[] itemSelection;
            /// <summary>
            /// Index of the current option. Draw also uses it to index itemTexture and
            /// itemDescription, so those arrays must be at least as long as itemSelection.
            /// </summary>
            public int itemSelectionIndex;
            /// <summary>
            /// Window returned when the item is chosen. Draw reads its dead flag for every visible
            /// item, and a null link makes ProcessInput ignore all input while that item is
            /// selected.
            /// </summary>
            public MenuWindow itemLink;
            /// <summary>
            /// Names of preview textures under Textures\minis, one per option. A null entry shows
            /// no preview for that option.
            /// </summary>
            public string[] itemTexture;
            /// <summary>
            /// Extra text drawn under the list while this item is selected. It is split on
            /// newlines, and values of one character or less do not move the button hint down.
            /// </summary>
            public string itemCampaign;
            /// <summary>
            /// One description per option, word-wrapped beside the list. On Mission menus an entry
            /// containing "version" blocks selection.
            /// </summary>
            public string[] itemDescription;


            /// <summary>
            /// Constructs a new MenuItem
            /// </summary>
            /// <param name="itemText"> The text of the item</param>
            /// <param name="itemLink "> The link to another menu with will be opened then the item is selected</param>
            public MenuItem(String itemText, MenuWindow itemLink, string[] select, int defa, string[] ourTextures, string campaign, string[] description)
            {
                // The arrays are stored as given, not copied, so later changes by the caller show
                // up in the menu.
                this.itemText = itemText;
                itemSelection = select;
                itemTexture = ourTextures;
                itemSelectionIndex = defa;
                this.itemLink = itemLink;
                this.itemCampaign = campaign;
                this.itemDescription = description;
            }
        }
        /// <summary>
        /// The time that should pass until the window is completly opened or closed
        /// </summary>
        TimeSpan changeSpan; 

        /// <summary>
        /// The current state of the window
        /// </summary>
        WindowState windowState;

        
        /// <summary>
        /// A list of all items in this window. If one of them is selected, the window that choosen
        /// gets active.
        /// </summary>
        public List<MenuItem> itemList;
        /// <summary>
        /// The currently selected item
        /// </summary>
        public int selectedItem;

        /// <summary>
        /// The current state of change (opening or closing). This variable and the windowState variables
        /// determinse if it is the animation phase or not. The range is [0.0, 1.0]
        /// </summary>
        double changeProgress;
        /// <summary>
        /// The SpriteFont of the window. Determines the size and style of writting.
        /// </summary>
        ContentManager Content;
        /// <summary>
        /// Font for descriptions, option values and campaign text, as supplied by the caller.
        /// </summary>
        SpriteFont spriteFont;
        /// <summary>
        /// Font for the title and item labels, loaded in the constructor with tightened spacing.
        /// </summary>
        SpriteFont font;
        /// <summary>
        /// The title of the window.
        /// </summary>
        public string menuTitle;

        /// <summary>
        /// A texture drawn as the window background.
        /// </summary>
        Texture2D backgroundImage;

        /// <summary>
        /// Panel texture, stretched behind the list, description, preview and campaign text.
        /// </summary>
        Texture2D menuImage;
        /// <summary>
        /// Bar texture drawn behind every row and, brighter, as the moving highlight.
        /// </summary>
        Texture2D menuSelect;
        Texture2D arrow;
        /// <summary>
        /// Button hint shown for live links. The constructor chooses which texture it is from words
        /// in the title.
        /// </summary>
        Texture2D buttonA;

        /// <summary>
        /// Button hint shown when the selected item is dead or blocked by the trial message.
        /// </summary>
        Texture2D buttonY;
        /// <summary>
        /// Button hint shown when the back entry is selected.
        /// </summary>
        Texture2D buttonB;
        Texture2D star;

        /// <summary>
        /// Marks this window as unavailable. Items linking to it are drawn grey, do not pulse, and
        /// fail with a red flash when chosen.
        /// </summary>
        public bool dead;

        /// <summary>
        /// Links to this window if one entry of another window that links to this window was selected
        /// </summary>
        public MenuWindow previousLink = null;

        /// <summary>
        /// Number of wrapped description lines filled into numStrings during the current Draw.
        /// </summary>
        int numLines = 0;

        /// <summary>
        /// Scratch buffer reused across Draw for every split. The stars are positioned from
        /// numStrings[0] while it still holds the title's first line, so that split must stay just
        /// before the star loop.
        /// </summary>
        string[] numStrings = null;
        /// <summary>
        /// Preview texture for the selected option, reloaded by name each frame.
        /// </summary>
        Texture2D ourTex = null;
        char[] numChars = new char[] { '\n' };

        /// <summary>
        /// Analog stick accumulators. Each call adds 2.5 times the stick deflection, and passing
        /// ±10 counts as one step before wrapping to the opposite bound. Nothing resets them when
        /// the stick is centred, so they keep their value between moves.
        /// </summary>
        float posx = 0, posy = 0;

        /// <summary>
        /// Slide direction. True slides in from the right and out to the right; false uses the
        /// left.
        /// </summary>
        bool theS = true;
        /// <summary>
        /// Smoothed row of the selection, clamped to 0..7. The highlight, option arrows and
        /// description panel follow it instead of jumping.
        /// </summary>
        float theOffset = 0.0f;

        /// <summary>
        /// Triangle-wave counter driven by counterSign. Starting at 0 it climbs to 16, flips, falls
        /// back to 0 and flips again.
        /// </summary>
        int theCount = 0;
        int counterSign = 1;

        /// <summary>
        /// Pulse amount, theCount/50, so it ranges over 0 to 0.32. Draw uses it before recomputing
        /// it, so earlier drawing sees last frame's value.
        /// </summary>
        float calc = 0.0f;

        /// <summary>
        /// Tint for panels and selected text. A failed selection sets it to red, and each Draw
        /// moves it 10% back toward beige, so after about 22 frames only 10% of the difference
        /// remains.
        /// </summary>
        Vector3 errors = Color.Beige.ToVector3();
        /// <summary>
        /// Trial-mode notice. A non-empty value suppresses the A-button hint, and it is reset only
        /// in frames that draw a preview texture.
        /// </summary>
        string theMessage = "";

        /// <summary>
        /// Raised by Draw when the item list is empty. The next ProcessInput clears it and returns
        /// the main menu.
        /// </summary>
        bool theProblem = false;

        /// <summary>
        /// True while the last mouse movement ended inside the list area. It enables mouse clicks
        /// as a select.
        /// </summary>
        bool mouseActive = false;
        /// <summary>
        /// Which part of an option row the mouse is over, as found by the previous Draw: 0 the
        /// label, 1 the left arrow, 2 the right arrow. ProcessInput reads it to turn a click into
        /// an option change or a select.
        /// </summary>
        int mouseSelect = 0;

        /// <summary>
        /// Screen y of the first row. Draw recomputes it every frame from profile.YE.
        /// </summary>
        int vertical = 200;
        /// <summary>
        /// Creates a new MenuWindow instance.
        /// </summary>
        /// <param name="spriteFont"> The SpriteFont that should be used to write the menu items</param>
        /// <param name="menuTitle"> The title of the menu</param>
        /// <param name="backgroundImage"> The texture that will be drawn as background</param>
        public MenuWindow(SpriteFont spriteFont, String menuTitle, Texture2D backgroundImage, ContentManager Cont)
        {
            // Stored and reused by Draw to load preview textures on demand.
            Content = Cont;

            itemList = new List<MenuItem>();
            // Length of each open or close animation. Update divides elapsed milliseconds by it.
            changeSpan = TimeSpan.FromMilliseconds(800);
            selectedItem = 0;
            changeProgress = 0.0;
            // New windows are hidden until WakeUp or runningState sets them to Starting.
            windowState = WindowState.Inactive;

            this.spriteFont = spriteFont;
            this.menuTitle = menuTitle;
            this.backgroundImage = backgroundImage;

            menuImage = Content.Load<Texture2D>("Textures\\menu\\intro2");
            menuSelect = Content.Load<Texture2D>("Textures\\menu\\intro");
            arrow = Content.Load<Texture2D>("Textures\\menu\\cursor_arrow");

            // Content.Load returns the cached instance for a name already loaded by the same
            // ContentManager. The spacing change below therefore applies to every holder of this
            // font from that manager.
            font = Content.Load<SpriteFont>("Font\\Texture");

            font.Spacing = -9.5f;
            // Stars and button hints are created only for titled windows. Draw uses them for every
            // window that has a background and items.
            if (menuTitle != null && menuTitle != "")
            {
                // For example, "Main Menu" has 9 characters and gets 18 stars.
                theStars = new stars[2 * menuTitle.Length];

                // The A-button hint texture varies by title text; buttonB and buttonY are the same
                // for every window.
                if (menuTitle.Contains("Saved Profiles"))
                    buttonA = Content.Load<Texture2D>("Textures\\buttons\\commandY3");
                else if (menuTitle.Contains("Main") || menuTitle.Contains("Successfully"))
                    buttonA = Content.Load<Texture2D>("Textures\\buttons\\commandY5");
                else
                    buttonA = Content.Load<Texture2D>("Textures\\buttons\\commandY4");

                buttonB = Content.Load<Texture2D>("Textures\\buttons\\commandY4");

                buttonY = Content.Load<Texture2D>("Textures\\buttons\\commandY6");
                star = Content.Load<Texture2D>("Textures\\menu\\black");

                for (int i = 0; i < theStars.Length; i++)
                {
                    // Stars are scattered over an area 2.5 times the title's width and 1.25 times
                    // its height, measured in the title font.
                    theStars[i] = new stars((font.MeasureString(menuTitle).X * 2.5f), (font.MeasureString(menuTitle).Y * 1.25f), i * 15);
                }
            }

        }

        /// <summary>
        /// Adds a new menu item to the menu
        /// </summary>
        /// <param name="itemText">The text that is displayed in the menu</param>
        /// <param name="itemLink">The link to another menu</param>
        public void AddMenuItem(String itemText, MenuWindow itemLink)
        {
            // Plain link item. Adding order is display order, and the last item added is treated
            // as the back entry.
            MenuItem item = new MenuItem(itemText, itemLink, null, 0, null, null, null);
            itemList.Add(item);
        }

        public void AddMenuItem(String itemText, MenuWindow itemLink, string[] select, int defa)
        {
            // Option item. defa is the starting option and must be a valid index into select.
            MenuItem item = new MenuItem(itemText, itemLink, select, defa, null, null, null);
            itemList.Add(item);
        }

        public void AddMenuItem(String itemText, MenuWindow itemLink, string[] select, string[] tex, int defa)
        {
            // Option item with a preview per option. tex is indexed in parallel with select.
            MenuItem item = new MenuItem(itemText, itemLink, select, defa, tex, null, null);
            itemList.Add(item);
        }

        public void AddMenuItem(String itemText, MenuWindow itemLink, string[] select, string[] tex, string campaign, string[] description, int defa)
        {
            // Full item. Description entries are indexed by option like the textures, and campaign
            // is shown under the list while the item is selected.
            MenuItem item = new MenuItem(itemText, itemLink, select, defa, tex, campaign, description);
            itemList.Add(item);
        }



        /// <summary>
        /// Sets the window into the state that it can be displayed to the user.
        /// The gracefull animation to show the window is going to be displayed.
        /// </summary>
        public void WakeUp()
        {
            // Assigns the field directly, bypassing the runningState setter, so theS and the
            // selection are left as they were.
            windowState = WindowState.Starting;
        }

        /// <summary>
        /// The current state of the window
        /// </summary>
        public WindowState runningState
        {
            get { return windowState; }
            set
            {
                // Reopening always slides in from the right. If the back entry was left selected
                // it jumps back to the first item.
                if (value == WindowState.Starting)
                {
                    theS = true;
                    if (itemList != null)
                    {
                        if (selectedItem == (itemList.Count - 1))
                            selectedItem = 0;
                    }
                }
                if (value == WindowState.Ending)
                {
                    // Closing defaults to sliding out left. ProcessInput overrides this after
                    // calling the setter when it goes back.
                    theS = false;
                }
                windowState = value;
            }
        }
        /// <summary>
        /// Updates the currente animation state, if necessary
        /// </summary>
        /// <param name="timePassedSinceLastFrame">The elapsed game time since the previouse call</param>
        public void Update(double timePassedSinceLastFrame)
        {
            // Progress only advances while animating. At 16.7 ms per frame it gains about 0.021,
            // so a transition takes about 48 frames.
            if (windowState == WindowState.Starting || windowState == WindowState.Ending)
                changeProgress += timePassedSinceLastFrame / changeSpan.TotalMilliseconds;
            if (changeProgress >= 1.0)
            {
                // Any overshoot past 1.0 is dropped. Progress stays 0 while Active or Inactive,
                // which Draw relies on for full opacity.
                changeProgress = 0.0;
                if (windowState == WindowState.Starting)
                    windowState = WindowState.Active;
                else if (windowState == WindowState.Ending)
                    windowState = WindowState.Inactive;
            }
        }

        /// <summary>
        /// Process the user input in the menu and calls the item link menu, if one item were selected.
        /// </summary>
        /// <returns> The new current menu</returns>
        public MenuWindow ProcessInput(ExtendedGamePadState lastGamePadState, ExtendedGamePadState currentGamePadState, KeyboardState previousKeyboardState, KeyboardState currentKeyboardState)
        {
            // Shifts mouse history so a click registers only on the frame the left or right button
            // goes down.
            previousMouseState = currentMouseState;
            currentMouseState = Mouse.GetState();
            // Any exception raised in here sends the player to the main menu instead of
            // propagating.
            try
            {
                // An empty menu cannot be navigated, so control returns to the main menu.
                if (itemList == null || itemList.Count == 0 || theProblem)
                {
                    theProblem = false;
                    return profile.menuMain;
                }
                // An item with no link freezes the window: every input is ignored while it is
                // selected.
                if (itemList[selectedItem].itemLink == null)
                    return this;
                    //If the selection has moved down the analog stick, or the down button was pressed we select the next item

                    if (Math.Abs(currentGamePadState.X) > 0.1f || Math.Abs(currentGamePadState.Y) > 0.1f)
                    {
                        // Deflections up to 0.1 on both axes are ignored. Beyond that, a full tilt
                        // of 1.0 crosses +10 from 0 in 5 calls, and after wrapping to -10 needs 9
                        // more calls for the next step.
                        posx += currentGamePadState.X * 2.5f;
                        posy += currentGamePadState.Y * 2.5f;
                    }

                    // Down: key press edge, the D-pad hat reaching 18000 (180 degrees, in
                    // hundredths of a degree), or the stick accumulator passing -10.
                    if ((previousKeyboardState.IsKeyUp(Keys.Down) && currentKeyboardState.IsKeyDown(Keys.Down) ||
                        (lastGamePadState.Pov1 != 18000 && currentGamePadState.Pov1 == 18000) ||
                        posy < -10))
                    {
                        selectedItem++;
                        { try { OurContent.soundBank2.GetCue("menu_change").Play(); } catch { } };
                    }

                    //If the selection has moved up the analog stick, or the up button was pressed we select the prevoius item
                    if (previousKeyboardState.IsKeyUp(Keys.Up) && currentKeyboardState.IsKeyDown(Keys.Up) ||
                        (lastGamePadState.Pov1 != 0 && currentGamePadState.Pov1 == 0) ||
                        posy > 10)
                    {
                        // Up: key press edge, the hat reaching 0, or the accumulator passing +10.
                        selectedItem--;
                        { try { OurContent.soundBank2.GetCue("menu_change").Play(); } catch { } };
                    }
                    // The selection is clamped, not wrapped, so moving down from the last item
                    // stays on it.
                    if (selectedItem >= itemList.Count)
                        selectedItem = itemList.Count - 1;
                    if (selectedItem < 0)
                        selectedItem = 0;
                    

                    // MenuItem is a struct, so this is a copy. Option changes are written back by
                    // replacing the list entry.
                    MenuItem newItem = itemList[selectedItem];

                    // Left: a click while the left arrow is hovered, the Left key, the hat at
                    // 27000, or the accumulator passing -10.
                    if ((currentMouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released && mouseSelect == 1 ||
                        (previousKeyboardState.IsKeyUp(Keys.Left) && currentKeyboardState.IsKeyDown(Keys.Left)) ||
                        (lastGamePadState.Pov1 != 27000 && currentGamePadState.Pov1 == 27000) ||
                        posx < -10))
                    {
                        if (newItem.itemSelection != null)
                        {
                            if (newItem.itemSelectionIndex > 0)
                            {
                                // Marking the button as already down stops the same click from
                                // also counting as a select further on.
                                previousMouseState = currentMouseState;
                                newItem.itemSelectionIndex--;
                                // A List indexer returns a copy of a struct element, so the edited
                                // copy replaces the stored one at the same position.
                                itemList.RemoveAt(selectedItem);
                                itemList.Insert(selectedItem, newItem);
                                { try { OurContent.soundBank2.GetCue("menu_change").Play(); } catch { } };
                            }
                        }
                    }
                    // Right: a click on the right arrow, the Right key, the hat at 9000, or the
                    // accumulator passing +10.
                    if ((currentMouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released && mouseSelect == 2 ||
                    (previousKeyboardState.IsKeyUp(Keys.Right) && currentKeyboardState.IsKeyDown(Keys.Right)) ||
                        (lastGamePadState.Pov1 != 9000 && currentGamePadState.Pov1 == 9000) ||
                        posx > 10))
                    {
                        if (newItem.itemSelection != null)
                        {
                            // Stops at the last option rather than wrapping.
                            if (newItem.itemSelectionIndex < (newItem.itemSelection.Length - 1))
                            {
                                previousMouseState = currentMouseState;
                                newItem.itemSelectionIndex++;
                                itemList.RemoveAt(selectedItem);
                                itemList.Insert(selectedItem, newItem);
                                { try { OurContent.soundBank2.GetCue("menu_change").Play(); } catch { } };
                            }
                        }
                    }

                    // After a step the accumulator jumps to the opposite bound, so holding the
                    // stick repeats steps at a steady rate instead of every frame.
                    if (posx < -10)
                        posx = 10;
                    if (posx > 10)
                        posx = -10;
                    if (posy < -10)
                        posy = 10;
                    if (posy > 10)
                        posy = -10;

                    //profile delete
                    if ((previousKeyboardState.IsKeyUp(Keys.Delete) && currentKeyboardState.IsKeyDown(Keys.Delete)) ||
                       (lastGamePadState.GetButton(3) == ButtonState.Released && currentGamePadState.GetButton(3) == ButtonState.Pressed))
                    {
                        // Delete (key or gamepad button 3) only works on Saved Games menus, not on
                        // the back entry and not on "<empty>" slots. The slot name is handed over
                        // through profile before switching to the delete menu.
                        if (menuTitle.Contains("Saved Games"))
                        {
                            if (selectedItem < (itemList.Count - 1))
                            {
                                if (itemList[selectedItem].itemText != "<empty>")
                                {
                                    profile.delete = itemList[selectedItem].itemText;
                                    profile.obj = "Delete";
                                    selectedItem = 0;
                                    runningState = WindowState.Ending;
                                    return profile.menuDelete;
                                }
                            }
                        }
                    }

                    //If the back button is pressed we return to the previous window
                    if ((previousKeyboardState.IsKeyUp(Keys.Escape) && currentKeyboardState.IsKeyDown(Keys.Escape)) ||
                            (lastGamePadState.GetButton(1) == ButtonState.Released && currentGamePadState.GetButton(1) == ButtonState.Pressed) ||
                            (currentMouseState.RightButton == ButtonState.Pressed && previousMouseState.RightButton == ButtonState.Released) ||
                            (lastGamePadState.GetButton(8) == ButtonState.Released && currentGamePadState.GetButton(8) == ButtonState.Pressed))
                    {
                        // Back: Escape, gamepad button 1 or 8, or a right click. It follows the
                        // last item's link; a window whose last item has no link ignores back.
                        if (itemList[itemList.Count - 1].itemLink != null)
                        {
                            // When profile.back is set, one back press is consumed to clear it and
                            // processing continues without leaving.
                            if (!profile.back)
                            {
                                runningState = WindowState.Ending;
                                { try { OurContent.soundBank2.GetCue("menu_select").Play(); } catch { } };
                                // Set after the setter so this window slides out to the right, the
                                // opposite of forward navigation.
                                theS = true;
                                return (itemList[itemList.Count - 1].itemLink);
                            }
                            profile.back = false;
                        }
                        else
                            return this;
                    }

                    //If the select button is pressed a new window will be displayed
                    //and this window will be closed
                    if ((lastGamePadState.GetButton(0) == ButtonState.Released && currentGamePadState.GetButton(0) == ButtonState.Pressed) ||
                        ((((mouseSelect == 0 && mouseActive) || (itemList.Count == 1 && itemList[0].itemText == "")) &&
                        (currentMouseState.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released)) ||
                        (previousKeyboardState.IsKeyUp(Keys.Enter) && currentKeyboardState.IsKeyDown(Keys.Enter)) ||
                        (lastGamePadState.GetButton(11) == ButtonState.Released && currentGamePadState.GetButton(11) == ButtonState.Pressed)))
                    {
                        // Selecting in trial mode is refused on Mission menus for any option past
                        // the first, apart from the back entry. Select comes from gamepad button 0
                        // or 11, Enter, or a left click while the mouse is over an item label or
                        // on a single-blank-item message screen.
                        if (selectedItem != (itemList.Count - 1) && menuTitle.Contains("Mission"))
                        {
                            if ((itemList[selectedItem].itemSelectionIndex > 0) && Guide.IsTrialMode)
                            {
                                { try { OurContent.soundBank2.GetCue("fail").Play(); } catch { } };
                                errors = Color.Red.ToVector3();
                                return this;
                            }
                        }
                        // Empty save slots and dead targets fail with a sound and a red flash.
                        if (itemList[selectedItem].itemText.Contains("<empty>") || itemList[selectedItem].itemLink.dead)
                        {
                            { try { OurContent.soundBank2.GetCue("fail").Play(); } catch { } };
                            errors = Color.Red.ToVector3();
                            return this;
                        }

                        // Allowed when the link exists and the menu is not a Mission menu, or the
                        // back entry is chosen, or the chosen option's description does not
                        // contain "version". Anything else fails.
                        if (itemList[selectedItem].itemLink != null && (!menuTitle.Contains("Mission") || selectedItem == (itemList.Count - 1) || (itemList[selectedItem].itemDescription != null && !(itemList[selectedItem].itemDescription[itemList[selectedItem].itemSelectionIndex].Contains("version")))))
                        {
                            runningState = WindowState.Ending;
                            { try { OurContent.soundBank2.GetCue("menu_select").Play(); } catch { } };
                            if (selectedItem == (itemList.Count - 1))
                            {
                                // Going back resets the selection so the window reopens at the
                                // top, and slides this window out to the right.
                                selectedItem = 0;
                                theS = true;
                                return (itemList[itemList.Count - 1].itemLink);
                            }
                            else
                            {
                                // Records where the player came from before handing over.
                                itemList[selectedItem].itemLink.previousLink = this;
                                // This window slides out right (theS true) when the target is the
                                // back link, or its item list is null or empty. Otherwise it
                                // slides left: for a separate submenu with three items, theS
                                // becomes false.
                                theS = !(itemList[itemList.Count - 1].itemLink != itemList[selectedItem].itemLink && itemList[selectedItem].itemLink.itemList != null) || itemList[selectedItem].itemLink.itemList.Count == 0;
                                return (itemList[selectedItem].itemLink);
                            }
                        }
                        else
                        {
                            { try { OurContent.soundBank2.GetCue("fail").Play(); } catch { } };
                            errors = Color.Red.ToVector3();
                            return this;
                        }
                    }
                    return this;
                
            }
            catch { return profile.menuMain;
            }
        }

        /// <summary>
        /// Draws the menu (including animation, if necessary)
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            // Expects spriteBatch to be between Begin and End on entry. It switches blend states
            // with End/Begin pairs and leaves the batch begun with NonPremultiplied blending.
            currentMouseState = Mouse.GetState();

            // The pulse counter advances every frame, even while the window is hidden.
            theCount += counterSign;
            if ((theCount > 15) || (theCount < 1))
            {
                counterSign *= -1;
            }

            if (windowState == WindowState.Inactive)
                return;

            // Eases the linear progress so slides start and stop gently.
            float fade = MathHelper.SmoothStep(0, 1, (float)changeProgress);

            // Both list anchors follow the profile offsets each frame.
            vertical = 200 + (int)profile.YE;

            int tempVertical = vertical;

            float horizontal = 330 + profile.XE;
            float ourAlpha;
            float scaling;
            Color tint;

            // Row scale. Rows are (int)(35*1.2) = 42 pixels apart, and button placement uses
            // (int)(36*1.2) = 43.
            float text = 1.2f;
            float sizing = 0.9f;

            switch (windowState)
            {
                // Slides in from 800 pixels away while alpha rises to 0.9. Halfway, with fade 0.5,
                // the window is 400 pixels off and at alpha 0.45.
                case WindowState.Starting:
                    if (!theS)
                        horizontal -= 800 * (1 - fade);
                    else
                        horizontal += 800 * (1 - fade);
                    ourAlpha = fade;
                    ourAlpha *= 0.9f;
                    scaling = 1;
                    tint = new Color(new Vector4(0.6f + (float)fade * 0.4f, 0.6f + (float)fade * 0.4f, 1, ourAlpha));
                    break;
                // Slides 800 pixels out while fading, shifting the tint toward green.
                case WindowState.Ending:
                    if (!theS)
                        horizontal -= 800 * (float)fade;
                    else
                        horizontal += 800 * (float)fade;
                    ourAlpha = 1 - fade;
                    ourAlpha *= 0.9f;
                    scaling = 1;
                    tint = new Color(new Vector4(1 - (float)fade * 0.4f, 1, 1 - (float)fade * 0.4f, ourAlpha));
                    break;
                case WindowState.Active:
                default:
                    // Active windows have progress 0, so fade is 0 and alpha is 0.9.
                    ourAlpha = 1 - fade;
                    ourAlpha *= 0.9f;
                    scaling = 1;
                    tint = new Color(new Vector4(1, 1, 1, ourAlpha));
                    break;
            }

            if(itemList == null || itemList.Count == 0)
                theProblem = true;
            else
            {
                ourTex = null;

                // Fades any red error flash back toward beige.
                errors = Vector3.Lerp(errors, Color.Beige.ToVector3(), 0.1f);

                if (itemList[selectedItem].itemTexture != null)
                {
                    if (itemList[selectedItem].itemTexture[itemList[selectedItem].itemSelectionIndex] != null)
                    {
                        // Loaded every frame by name; ContentManager returns the cached texture
                        // after the first load.
                        ourTex = Content.Load<Texture2D>("Textures\\minis\\" + itemList[selectedItem].itemTexture[itemList[selectedItem].itemSelectionIndex]);
                    }
                    else
                        ourTex = null;
                }

                // Moves 15% of the remaining distance each frame. Going from row 0 to row 3 gives
                // 0.45, then about 0.83.
                theOffset = MathHelper.Lerp(theOffset, MathHelper.Clamp((float)selectedItem, 0, 7), 0.15f);

                // Anchor for the preview box and description, kept level with the smoothed
                // selection row.
                Vector2 n = new Vector2(horizontal - 250f, tempVertical + text * 35 * theOffset - 10);
                Color k = new Color(new Vector4(Color.White.ToVector3(), ourAlpha));

                // The background is stretched by the profile's resolution factors. A window
                // without a background draws nothing else.
                if (backgroundImage != null)
                    spriteBatch.Draw(backgroundImage, new Vector2(),
                        null, tint * 1.25f, 0, Vector2.Zero, new Vector2(profile.XR, profile.YR), SpriteEffects.None, scaling);
                else
                    return;

                // The header is centred on horizontal+182: at scale 1.5, half the scaled width is
                // 0.75 times the measured width.
                if (menuTitle.Contains("Main Menu"))
                {
                    if (profile.currentProfile.filename != null && profile.currentProfile.filename != "")
                    {
                        spriteBatch.DrawString(font, "Current Player: " + profile.currentProfile.filename + ", Score: " + profile.currentProfile.numFailure.ToString(), new Vector2(horizontal + 182f - 0.75f * font.MeasureString("Current Profile: " + profile.currentProfile.filename + ", Score: " + profile.currentProfile.numFailure.ToString()).X,
                       tempVertical - 130), new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero, new Vector2(1.5f, 1.5f), SpriteEffects.None, 1);
                    }
                    else
                    {
                        spriteBatch.DrawString(font, "Current Profile: Guest, Score: " + profile.currentProfile.numFailure.ToString(), new Vector2(horizontal + 182f - 0.75f * font.MeasureString("Current Profile: Guest, Score: " + profile.currentProfile.numFailure.ToString()).X,
                       tempVertical - 130), new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero, new Vector2(1.5f, 1.5f), SpriteEffects.None, 1);

                    }


                }
                // A single blank item marks a message screen: only the title is drawn, and only
                // when it spans several lines.
                if (itemList.Count == 1 && itemList[0].itemText == "" && menuTitle != "Enter new profile" )
                {
                    

                    if (menuTitle.Contains("\n"))
                    {
                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                        numStrings = menuTitle.Split(numChars);

                        // Each line is centred at scale 2.5 (half width = 1.25 × measured width)
                        // and rows are 29 pixels apart.
                        for (int i = 0; i < numStrings.Length; i++)
                            spriteBatch.DrawString(font, numStrings[i], new Vector2(horizontal + 180f - 1.25f * font.MeasureString(numStrings[i]).X, 29 * i + tempVertical - 85),
                        new Color(new Vector4(k.ToVector3() * ourAlpha, (float)ourAlpha)), 0, Vector2.Zero, new Vector2(2.5f, 2.5f), SpriteEffects.None, 1);

                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    }
                }
                else
                {
            

            // Greedy word wrap of the current option's description. Words are added while 1.4
            // times the line's width stays under 250 pixels. numStrings is sized to the word
            // count, and lines never outnumber words.
            if (itemList[selectedItem].itemDescription != null)
            {
                char[] m = { '\n', ' ' };

                string newText = "";
                string[] ad = null;
                    
                    ad = itemList[selectedItem].itemDescription[itemList[selectedItem].itemSelectionIndex].Split(m);
                    numStrings = new string[ad.Length];
                    numLines = 0;

                    // Split always returns at least one element, so the first word always starts
                    // the first line.
                    newText = (ad[0] + " ");

                    for (int i = 1; i < ad.Length; i++)
                    {
                        if (i < ad.Length)
                            if ((1.4f * spriteFont.MeasureString(newText).X + 1.4f * spriteFont.MeasureString(ad[i] + " ").X) < 250)
                                newText = newText + ad[i] + " ";
                            else
                            {
                                numStrings[numLines] = newText;
                                newText = (ad[i] + " ");
                                numLines++;
                            }
                     }

                    // Stores the last, partly filled line.
                    numStrings[numLines] = newText;
                    numLines++;

                // The panel grows by 0.0475 of texture height per line and is raised slightly as
                // lines are added.
                spriteBatch.Draw(menuImage, n + new Vector2(660,7 - 1.995f * numLines), null, new Color(new Vector4(errors,ourAlpha * 0.75f)), 0, new Vector2(0, 0), new Vector2(0.2f * sizing, 0.0475f * numLines), SpriteEffects.None, scaling);

                // Each line is drawn twice, a faint blue shadow and then white text, centred on x
                // 778 from the anchor at scale 1.2.
                for (int i = 0; i < numLines; i++)
                {
                    spriteBatch.DrawString(spriteFont, numStrings[i],
                        n + new Vector2(778 - 0.6f * spriteFont.MeasureString(numStrings[i]).X, 2 + 29 * i), new Color(new Vector4(Color.LightBlue.ToVector3()
                        , ourAlpha * 0.5f * 1)), 0, Vector2.Zero, 1.2f, SpriteEffects.None, 0.5f);
                    spriteBatch.DrawString(spriteFont, numStrings[i],
                        n + new Vector2(776 - 0.6f * spriteFont.MeasureString(numStrings[i]).X, 4 + 29 * i), new Color(new Vector4(Color.White.ToVector3()
                        , ourAlpha * 1)), 0, Vector2.Zero, 1.2f, SpriteEffects.None, 1.0f);
                }
            }

                if (ourTex != null)
                {
                    // The preview box and texture sit to the left of the selected row.
                    spriteBatch.Draw(menuImage, n + new Vector2(-28, -3 ), null, new Color(new Vector4(errors, ourAlpha * 0.75f)), 0, new Vector2(0, 0), new Vector2(0.18f, 0.25f), SpriteEffects.None, scaling);
                    spriteBatch.Draw(ourTex, n + new Vector2(-17, 13),
                    null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, new Vector2(0, 0), new Vector2(1.02f * 1, 0.96f), SpriteEffects.None, scaling);

                    theMessage = "";

                    if (menuTitle.Contains("Mission"))
                    {
                        if (selectedItem < (itemList.Count - 1))
                        {
                            if (itemList[selectedItem].itemSelectionIndex > 0)
                            {
                                if (Guide.IsTrialMode)
                                {
                                    // The notice appears only in trial mode for later options on
                                    // Mission menus. When it appears, the A-button hint is hidden.
                                    theMessage = ("Purchase full game\n         to play.");
                                }
                                // Shadow pass, growing and drifting up-left as the pulse rises.
                                spriteBatch.DrawString(spriteFont, theMessage,
                                    n + new Vector2(-18 - calc * 15, 60 - calc * 5), new Color(new Vector4(Color.DarkBlue.ToVector3()
                                    , ourAlpha * 0.5f * 2)), 0, Vector2.Zero, 1.2f + (float)calc * 0.25f, SpriteEffects.None, 1.0f);
                                spriteBatch.DrawString(spriteFont, theMessage,
                                    n + new Vector2 (-20 - calc * 15, 58 - calc * 5), new Color(new Vector4(errors
                                    , ourAlpha * 3)), 0, Vector2.Zero, 1.2f + (float)calc * 0.25f, SpriteEffects.None, 1.0f);
                            }
                        }
                    }

                }

                // Chooses the button hint: B on the back entry (except on the Main Menu), A for
                // live links with no trial notice, otherwise Y. It sits below at most 8 rows. With
                // 5 items and no campaign it lands at vertical + 215 + 36.
                if (selectedItem == (itemList.Count - 1) && menuTitle != "Main Menu")
                {

                    if (itemList[selectedItem].itemCampaign == null || itemList[selectedItem].itemCampaign == "" || itemList[selectedItem].itemCampaign.Length <= 1)
                        spriteBatch.Draw(buttonB, new Vector2(horizontal + 54 - (float)calc * 35,
                            vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 30 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);
                    else
                        spriteBatch.Draw(buttonB, new Vector2(horizontal + 54 - (float)calc * 35,
                            152 + vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 45 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);

                }
                else if (itemList[selectedItem].itemLink.dead == false && theMessage == "")
                {
                    if (itemList[selectedItem].itemCampaign == null || itemList[selectedItem].itemCampaign == "" || itemList[selectedItem].itemCampaign.Length <= 1)
                        spriteBatch.Draw(buttonA, new Vector2(horizontal + 54 - (float)calc * 35,
                            vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 30 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);
                    else
                        spriteBatch.Draw(buttonA, new Vector2(horizontal + 54 - (float)calc * 35,
                            152 + vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 45 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);
                }
                else if (menuTitle != "Main Menu")
                {
                    if (itemList[selectedItem].itemCampaign == null || itemList[selectedItem].itemCampaign == "" || itemList[selectedItem].itemCampaign.Length <= 1)
                        spriteBatch.Draw(buttonY, new Vector2(horizontal + 54 - (float)calc * 35,
                            vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 30 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);
                    else
                        spriteBatch.Draw(buttonY, new Vector2(horizontal + 54 - (float)calc * 35,
                            152 + vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 45 * text - (float)calc * 6.25f),
                            null, new Color(new Vector4(Color.White.ToVector3(), ourAlpha)), 0, Vector2.Zero,
                            new Vector2(0.4f + calc * 0.10f, 0.4f + calc * 0.15f), SpriteEffects.None, 0.1f);
                }

                // Campaign text goes in a panel under the list, one string per line.
                if (itemList[selectedItem].itemCampaign != null && itemList[selectedItem].itemCampaign != "")
                {

                    spriteBatch.Draw(menuImage, new Vector2(horizontal - 50 ,
                           vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 50 * text),
                           null, new Color(new Vector4(errors, ourAlpha * 0.25f)), 0, Vector2.Zero,
                           new Vector2(0.4f * sizing, 0.2f), SpriteEffects.None, scaling);

                    numStrings = (itemList[selectedItem].itemCampaign).Split(numChars);

                    if (itemList[selectedItem].itemDescription != null && itemList[selectedItem].itemDescription.Length > 0)
                    {
                        // With a description present, lines are drawn once in orchid, centred at
                        // scale 1.2.
                        for (int i = 0; i < numStrings.Length; i++)
                        {
                            spriteBatch.DrawString(spriteFont, numStrings[i],
                                    new Vector2(horizontal + 180 - 0.6f * spriteFont.MeasureString(numStrings[i]).X, 15 + vertical + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 45 * text + 29 * i), new Color(new Vector4(Color.Orchid.ToVector3() * 3
                                    , ourAlpha * 2)), 0, Vector2.Zero, 1.2f, SpriteEffects.None, 1.0f);
                            
                        }
                    }
                    else
                    {
                        // Without a description, lines are larger and pulse, drawn as a shadow
                        // pass and then a tinted pass.
                        for (int i = 0; i < numStrings.Length; i++)
                        {
                            spriteBatch.DrawString(spriteFont, numStrings[i],
                                new Vector2(horizontal + 177 - (float)calc * 3.75f - 0.75f * spriteFont.MeasureString(numStrings[i]).X, 22 + vertical - (float)calc * 2 + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 50 * text + 46 * i), new Color(new Vector4(errors
                                , ourAlpha * 0.5f * 2)), 0, Vector2.Zero, 1.5f + (float)calc / 25, SpriteEffects.None, 0.5f);
                            spriteBatch.DrawString(spriteFont, numStrings[i],
                                new Vector2(horizontal + 177 - (float)calc * 3.75f - 0.75f * spriteFont.MeasureString(numStrings[i]).X, 20 + vertical - (float)calc * 2 + (int)MathHelper.Clamp((float)itemList.Count, 0, 8) * (int)(36 * text) + 50 * text + 46 * i), new Color(new Vector4(errors
                                , ourAlpha * 2)), 0, Vector2.Zero, 1.5f + (float)calc / 25, SpriteEffects.None, 1.0f);
                        }
                    }
                }

          //Second pass
                spriteBatch.End();

                // The title is drawn with ordinary alpha blending in its own batch.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

                // Leaves the title lines in numStrings for the star positions below.
                numStrings = menuTitle.Split(numChars);

                // Shadow copy offset 5 pixels right and up, then the main copy, both centred at
                // scale 2.5.
                spriteBatch.DrawString(font, numStrings[0], new Vector2(horizontal + 185f - 1.25f * font.MeasureString(numStrings[0]).X, tempVertical - 80), new Color(new Vector4(Color.CornflowerBlue.ToVector3() * ourAlpha, (float)ourAlpha * 0.5f)),
                    0, Vector2.Zero, new Vector2(2.5f, 2.5f), SpriteEffects.None, 1);
                spriteBatch.DrawString(font, numStrings[0], new Vector2(horizontal + 180f - 1.25f * font.MeasureString(numStrings[0]).X, tempVertical - 75), new Color(new Vector4(k.ToVector3() * ourAlpha, (float)ourAlpha)),
                    0, Vector2.Zero, new Vector2(2.5f, 2.5f), SpriteEffects.None, 1);

                spriteBatch.End();

                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                    float add = 0.0f;
                    if ((itemList[itemList.Count - 1].itemText.Contains("Menu") || itemList[itemList.Count - 1].itemText.Contains("Exit")))
                    {
                        // A Menu or Exit last item sits lower in the list, so the panel is made
                        // taller to cover it.
                        add = 0.03f;
                    }

                    // The panel height covers the visible rows (up to 8) plus one.
                    spriteBatch.Draw(menuImage, new Vector2(horizontal - 50, (tempVertical - 30)),
                    null, new Color(new Vector4(errors, ourAlpha * 0.5f)), 0, new Vector2(0, 0), new Vector2(0.4f * sizing, 0.06f * (MathHelper.Clamp((float)itemList.Count, 0, 8) + 1) + add), SpriteEffects.None, 0.0f);
                
                // The selected item pulses only when its target is live.
                if (!itemList[selectedItem].itemLink.dead)
                    calc = theCount / 50.0f;
                else
                    calc = 0.0f;
                

                // Cleared every frame, so a click only changes options when this frame's hit test
                // finds an arrow.
                mouseSelect = 0;

                spriteBatch.End();

                //Stars

                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);

                // Stars animate once per Draw and are drawn additively around the title's left
                // edge.
                for (int i = 0; i < theStars.Length; i++)
                {
                    theStars[i].update();
                    spriteBatch.Draw(star, theStars[i].pos + new Vector2(horizontal + 180f - 1.25f * font.MeasureString(numStrings[0]).X - star.Width * theStars[i].amp * 0.5f, tempVertical - 60 - star.Height * theStars[i].amp * 0.5f), null, new Color(new Vector4(Color.CornflowerBlue.ToVector3(), ourAlpha)), 0, new Vector2(0, 0), new Vector2(theStars[i].amp, theStars[i].amp), SpriteEffects.None, scaling);
                }

                // The highlight bar appears only when fully open. It sits lower for Menu and Exit
                // rows, which get an extra gap in the list.
                if (windowState == WindowState.Active)
                    if (itemList[selectedItem].itemText.Contains("Menu") || itemList[selectedItem].itemText.Contains("Exit"))
                    {
                        spriteBatch.Draw(menuSelect, new Vector2(profile.XE + 295, vertical + 13 + theOffset * (int)(35 * text)), null, new Color(new Vector4(Color.White.ToVector3() * errors * 4, ourAlpha * 0.5f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.14f), SpriteEffects.None, 0.0f);
                    }
                    else
                    {
                        spriteBatch.Draw(menuSelect, new Vector2(profile.XE + 295, vertical - 5 + theOffset * (int)(35 * text)), null, new Color(new Vector4(Color.White.ToVector3() * errors * 4, ourAlpha * 0.5f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.14f), SpriteEffects.None, 0.0f);
                           
                        //Item Selection

                        if (itemList[selectedItem].itemSelection != null)
                        {
                            Color forLeft = Color.White, forRight = Color.White;

                            spriteBatch.End();
                            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                            // Hit-tests the option row under the mouse. Left of horizontal+150 is
                            // the label. Right of the midpoint between the two arrow positions
                            // (each +25) is the right arrow. Anything between is the left arrow.
                            if ((itemList[selectedItem].itemSelection.Length > 1) && (selectedItem == ((currentMouseState.Y - vertical) / (int)(35 * text))))
                            {
                                if(currentMouseState.X < (horizontal + 150))
                                {
                                            mouseSelect = 0;
                                }
                                else if(currentMouseState.X > (((horizontal + 265 - (float)calc * 35 * sizing + 0.5f * sizing * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X + 25) + 
                                    (horizontal + 240 - (float)calc * 35 * sizing - 0.67f * sizing * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X + 25)) * 0.5f))
                                {
                                    mouseSelect = 2;
                                    forRight = Color.Purple;
                                }
                                else
                                    {
                                        mouseSelect = 1;
                                        forLeft = Color.Purple;
                                    }
                            }
                            // The right arrow appears only when a later option exists.
                            if ((itemList[selectedItem].itemSelection.Length - 1) > itemList[selectedItem].itemSelectionIndex)
                            {
                                spriteBatch.Draw(arrow, new Vector2(horizontal + 265 - (float)calc * 35 * sizing + 0.5f * sizing * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X,
                                    -(float)calc * 25 - 15 + vertical + theOffset * (int)(35 * text)), null, new Color(new Vector4(forRight.ToVector3(), ourAlpha)), 0, new Vector2(0, 0), new Vector2(1 * sizing + (float)calc, 1 + (float)calc), SpriteEffects.None, 0.0f);
                            }
                            // The left arrow is the same texture mirrored, shown only past the
                            // first option.
                            if (itemList[selectedItem].itemSelectionIndex > 0)
                            {
                                spriteBatch.Draw(arrow, new Vector2(horizontal + 240 - (float)calc * 35 * sizing - 0.67f * sizing * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X,
                                    -(float)calc * 25 - 15 + vertical + theOffset * (int)(35 * text)), null, new Color(new Vector4(forLeft.ToVector3(), ourAlpha)), 0, new Vector2(0, 0), new Vector2(1 * sizing + (float)calc, 1 + (float)calc), SpriteEffects.FlipHorizontally, 0.0f);
                            }

                        }
                    }
                spriteBatch.End();

                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                // Hover selection runs only on frames where the mouse moved, so the keyboard and
                // pad keep control while the mouse is still. With vertical 200, a mouse at y 300
                // selects row (300-200)/42 = 2.
                if (currentMouseState.X != previousMouseState.X || currentMouseState.Y != previousMouseState.Y)
                    if (currentMouseState.X > horizontal - 50 && currentMouseState.X < horizontal + 400 && currentMouseState.Y > vertical && 
                        currentMouseState.Y < vertical + itemList.Count * (int)(35 * text) + 10)
                    {
                        mouseActive = true;
                        selectedItem = (currentMouseState.Y - vertical) / (int)(35 * text);
                        selectedItem = (int)MathHelper.Clamp((float)selectedItem, 0, itemList.Count - 1);
                    }
                    else
                    {
                        mouseActive = false;
                    }

                // Shows up to 8 rows, scrolling so the selection stays in the last visible slot.
                // With 12 items and item 10 selected, rows 3 to 10 are drawn; with item 2
                // selected, rows 0 to 7.
                for (int i = (int)(MathHelper.Clamp(selectedItem - 7, 0, itemList.Count)); 
                    i < MathHelper.Clamp(MathHelper.Clamp(selectedItem - 7, 0, itemList.Count) + 8, 0, itemList.Count); i++)
                {
                    if ((itemList[i].itemText.Contains("Menu") || itemList[i].itemText.Contains("Exit")))
                    {
                        // Menu and Exit entries get an extra gap before them to separate them from
                        // the rest.
                        tempVertical += (int)(18 * text);
                    }

                    Vector2 newTemp = new Vector2(horizontal, tempVertical);

                    Vector2 mouseTemp = new Vector2(horizontal + 200, (vertical + theOffset * (int)( 35 * text) + 10));
                    Color newTint = new Color(new Vector4(Color.Beige.ToVector3(), ourAlpha));
                    if (i == selectedItem)
                        newTint = Color.Gold * 2;
                    else
                        newTint = Color.Lavender * 1;
                    // Dead targets override the normal and selected tints.
                    if (itemList[i].itemLink.dead)
                        newTint = Color.DarkGray * 1;


                    if (itemList[i].itemSelection == null)
                    {
                        if(!itemList[i].itemLink.dead)
                            spriteBatch.Draw(menuSelect, newTemp + new Vector2(-33, -5), null, new Color(new Vector4(Color.Beige.ToVector3(), ourAlpha * 0.5f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.12f), SpriteEffects.None, 0.0f);
                        else
                            spriteBatch.Draw(menuSelect, newTemp + new Vector2(-33, -5), null, new Color(new Vector4(Color.Gray.ToVector3(), ourAlpha * 0.7f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.12f), SpriteEffects.None, 0.0f);
                        
                        // Only the first line is measured, so multi-line labels are centred by
                        // their first line.
                        numStrings = itemList[i].itemText.Split(numChars);
                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                        if (i == selectedItem)
                        {
                            // The selected label is centred on horizontal+178 and stretches with
                            // the pulse, taller than wide.
                            spriteBatch.DrawString(font, itemList[i].itemText, newTemp + new Vector2(178 - text * 0.6f * font.MeasureString(numStrings[0]).X - (float)calc * 0.45f * text * 0.8f * font.MeasureString(numStrings[0]).X, -3 - 1.4f * (float)calc * text * 0.5625f * spriteFont.MeasureString(numStrings[0]).Y),
                        new Color(new Vector4(newTint.ToVector3() * errors * 1, ourAlpha * 1)), 0, Vector2.Zero, new Vector2(text * 1.2f + (float)calc*0.9f, text * 1.2f + (float)calc * 1.8f), SpriteEffects.None, scaling);
                        }
                        else
                        {
                            spriteBatch.DrawString(font, itemList[i].itemText, newTemp + new Vector2(178 - text * 0.6f * font.MeasureString(numStrings[0]).X , -3),
                        new Color(new Vector4(newTint.ToVector3() * 1, ourAlpha * 1)), 0, Vector2.Zero, new Vector2(text * 1.2f, text * 1.2f), SpriteEffects.None, scaling);
                        }
                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

                    }

                    else
                    {
                        // On an option row under the mouse, hovering an arrow turns the label
                        // white instead of gold.
                        if (i == selectedItem && mouseActive && selectedItem == ((currentMouseState.Y - vertical) / (int)(35 * text)))
                            if (mouseSelect == 0)
                                newTint = Color.Gold * 2;
                            else
                                newTint = Color.White;
                        if(!itemList[i].itemLink.dead)
                            spriteBatch.Draw(menuSelect, newTemp + new Vector2(-33, -5), null, new Color(new Vector4(Color.Beige.ToVector3(), ourAlpha * 0.5f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.12f), SpriteEffects.None, 0.0f);
                        else
                            spriteBatch.Draw(menuSelect, newTemp + new Vector2(-33, -5), null, new Color(new Vector4(Color.DarkGray.ToVector3(), ourAlpha * 0.7f)), 0, new Vector2(0, 0), new Vector2(0.3725f * sizing, 0.12f), SpriteEffects.None, 0.0f);

                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

                        // Adds " Campaign" to the label, which Mission menus show as a heading
                        // under the list for the selected item.
                        numStrings = (itemList[i].itemText + " Campaign").Split(numChars);

                        if (i == selectedItem && itemList[selectedItem].itemCampaign != null)
                        {
                            if (menuTitle.Contains("Mission"))
                            {
                                spriteBatch.DrawString(spriteFont, numStrings[0],
                                    new Vector2(horizontal + 178 - text * 0.625f * spriteFont.MeasureString(numStrings[0]).X, 247 + vertical), new Color(new Vector4(Color.CornflowerBlue.ToVector3()
                                    , ourAlpha * 1)), 0, Vector2.Zero, text * 1.25f, SpriteEffects.None, 1.0f);

                            }
                        }

                        // The selected option's value is drawn twice, a dark blue shadow and then
                        // the tinted text, at the smoothed highlight position between the arrows.
                        if(i == selectedItem)

                            spriteBatch.DrawString(spriteFont, itemList[i].itemSelection[itemList[i].itemSelectionIndex],
                            mouseTemp + new Vector2(82 - 0.6f * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X, -12 - (float)calc * 18),
                            new Color(new Vector4(Color.DarkBlue.ToVector3(), ourAlpha)), 0, Vector2.Zero, new Vector2(1.2f * sizing, text * 1 + (float)calc * 1.8f), SpriteEffects.None, scaling);

                        // Option labels are left-aligned, unlike plain items, which are centred.
                        spriteBatch.DrawString(font, itemList[i].itemText, newTemp + new Vector2(-20, 0), new Color(new Vector4(newTint.ToVector3(), 1)),
                           0, Vector2.Zero, text * 1.2f * sizing, SpriteEffects.None, scaling);

                        if(i == selectedItem)

                            spriteBatch.DrawString(spriteFont, itemList[i].itemSelection[itemList[i].itemSelectionIndex],
                                mouseTemp + new Vector2(80 - 0.6f * spriteFont.MeasureString(itemList[selectedItem].itemSelection[itemList[selectedItem].itemSelectionIndex]).X, -10 - (float)calc * 18),
                            new Color(new Vector4(newTint.ToVector3() * errors, 1)), 0, Vector2.Zero, new Vector2(1.2f * sizing, text * 1 + (float)calc * 1.8f), SpriteEffects.None, scaling);

                        spriteBatch.End();
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    }
                    // Advances to the next row, 42 pixels down.
                    tempVertical += (int)(35 * text);
               }

                // Saves this frame's mouse state as the baseline for the next movement and click
                // checks.
                previousMouseState = currentMouseState;
                }
            }
        }
    }
}
