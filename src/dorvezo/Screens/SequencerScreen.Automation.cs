/*
 * Turns mouse, keyboard and gamepad input into edits on the sequencer grid: wheel zoom and
 * scrolling, mapping the mouse to a grid cell and a quarter sub-position, inserting loop slices at
 * the cursor, and editing per-segment automation values. A range of automation segments is picked
 * by holding the select combo: the anchor is fixed on the 30th consecutive call and the end then
 * follows the cursor. AutomationSelectStart and AutomationSelectEnd turn the raw anchor and end
 * into an ordered, end-exclusive range. The range's first and last segments are changed through
 * the slider areas, the sticks or the step keys. UpdateInputAutomation then rewrites every segment
 * in between as a linear ramp. All of this shares the cursor fields, the scroll offsets, the hover
 * flags, the raw selection fields and the currently edited automation index.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MNCExtend;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Acts only while the mouse is active, and each wheel tick needs an exact left-modifier
        /// combination. Control alone zooms vertically, Alt alone zooms horizontally, no modifier
        /// scrolls rows and Shift alone scrolls columns. Any other combination, such as Control
        /// with Shift, does nothing. The cursor moves by the same step as the offset, so it stays
        /// on the same on-screen cell.
        /// </summary>
        public void HandleMouseWheel(StateAwareInputState inputState)
        {
            if (inputState.MouseActive)
            {
                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
                {
                    // mouse aktif
                    if (
                        inputState.IsKeyboardKeyDown(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        // Zoom changes by 10% of its current value, so it is multiplicative and
                        // not symmetric: 1.0 becomes 1.1 on one tick up, and one tick down then
                        // gives 0.99, not 1.0.
                        VerticalZoom += VerticalZoom * 0.10f;
                    }
                        
                    if (
                        inputState.IsKeyboardKeyDown(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        HorizontalZoom += HorizontalZoom * 0.10f;
                    }

                    if(
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        // No clamp is applied here; UpdateInputAutomation later clamps both
                        // offsets at zero but leaves the cursor as it is.
                        YScrollOffset--;
                        CursY--;
                    }
                    if(
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyDown(Keys.LeftShift)
                        )
                    {
                        // Shift with wheel up moves right, while plain wheel up moves the rows up,
                        // so the two axes use opposite directions for the same wheel motion.
                        XScrollOffset++;
                        CursX++;
                    }
                }

                // Mirrors the scroll-up branch with every step reversed, under the same modifier
                // rules.
                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
                {
                    if (
                        inputState.IsKeyboardKeyDown(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        VerticalZoom -= VerticalZoom * 0.10f;
                    }
                   
                    if (
                        inputState.IsKeyboardKeyDown(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        HorizontalZoom -= HorizontalZoom * 0.10f;
                    }

                    if (
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftShift)
                        )
                    {
                        YScrollOffset++;
                        CursY++;
                    }
                    if (
                        inputState.IsKeyboardKeyUp(Keys.LeftAlt) &&
                        inputState.IsKeyboardKeyUp(Keys.LeftControl) &&
                        inputState.IsKeyboardKeyDown(Keys.LeftShift)
                        )
                    {
                        XScrollOffset--;
                        CursX--;
                    }

                }
            }
        }

        private void LogInToEzmuzeCentral(selbevex.Game1 game)
        {
            // Login is given a callback, and LoggedIn runs with the captured game once that
            // callback is invoked.
            game.SelbevexCentral.Login(() => LoggedIn(game));
        }

        public void LoggedIn(selbevex.Game1 game)
        {
            // Posts a welcome alert that includes the user name taken from the same object that
            // performed the login.
            selbevex.Messaging.NewMessage("Logged in to ezmuze central", "Welcome, " + game.SelbevexCentral.UserName + "! Good to have you.", selbevex.AlertTypes.saxamaboom);

            // save the access token so we can log in without it being shared
            game.Settings.ECAccessToken = game.SelbevexCentral.AccessToken;
            // The token is copied into the settings before DoSaveSettings is called, so the save
            // includes it.
            game.DoSaveSettings();
        }


        public void NewSong(selbevex.Game1 game)
        {
            // Replaces the song object as a whole; anything that still holds the previous
            // MasterSong reference keeps seeing the old data.
            game.MasterSong = new selbevex.SongData(true);
        }

        private void OpenInsertLoopScreen(string channelType, Guid? pack, Guid? loop, int? slice, selbevex.Game1 game)
        {
            // The new screen receives a callback, and InsertAction runs with whatever model it
            // passes back, together with the game captured here.
            InsertLoopScreen screen = new InsertLoopScreen(spriteBatch, assets, channelType, pack, loop, slice, insertModel => InsertAction(insertModel, game));
            ScreenManager.AddScreen(screen);
        }

        private void InsertAction(InsertLoopScreen.InsertModel insertModel, selbevex.Game1 game)
        {
            // Slice 0 means every slice: slices 0 to 3 go into four consecutive columns starting
            // at the cursor, so with CursX = 5, columns 5, 6, 7 and 8 get slices 0, 1, 2 and 3.
            // Any other value is one-based, so Slice 3 stores slice 2 in the cursor column alone.
            if (insertModel.Slice == 0)
            {
                for(var i = 0; i < 4; i++)
                {
                    SetSlice(CursX + i, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, i);
                }
            }
            else
            {
                SetSlice(CursX, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, insertModel.Slice - 1);
            }
        }

        private void SetSlice(int x, int y, selbevex.SongData masterSong, Guid pack, Guid loop, int slice)
        {
            // An existing block is reused, so its other fields, such as its automation data, are
            // kept; only slice, loop and pack are overwritten before the block is written back.
            selbevex.SongData.BlockData newBlockData = masterSong.SafeGetBlock(x, y) ?? new selbevex.SongData.BlockData();
            newBlockData.Slice = slice;
            newBlockData.Loop = loop;
            newBlockData.Pack = pack;
            masterSong.SafeSetBlock(x, y, newBlockData);
        }

        /// <summary>
        /// Runs once per update. It handles playback and cursor input, maps the mouse onto the
        /// grid, applies scrolling and lane selection, then either edits through the hovered
        /// sliders or tracks the hold-to-select gesture. Finally it applies stick and step edits to
        /// the selection. It returns true only when an automation value changed in this call.
        /// </summary>
        public bool UpdateInputAutomation(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
        {
            bool updatedSong = false;

            // playback
            HandlePlayBack(gameTime, game, inputState);
            // if we've changed channels, update the quarter cursor pos
            UpdateInputQuarterCursorPos(game, inputState);

            // Stored in a field so the grid mapping below and any later use in the same frame work
            // from one mouse position.
            mousePos = inputState.CurrentState.MouseState.Position.ToVector2();

            // if the mouse is in the bounds of the grid (notably: not rebound the channel selector and time selector)
            // then we need to calculate the offset
            float channelHeaderWidthSized = channelHeaderWidth * VerticalZoom;
            // The grid starts to the right of the channel header and below headerSize. The header
            // width is scaled by VerticalZoom rather than HorizontalZoom, so mouse mapping and
            // drawing must agree on that.
            if (mousePos.X > channelHeaderWidthSized && mousePos.Y > headerSize && !hoveringLeftAutomation && !hoveringRightAutomation)
            {
                // Drag mode starts on a fresh left press inside the grid. While it is set, the
                // slider-hover branch below is skipped, so a drag that passes over a slider does
                // not change automation.
                if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && !dragAreaMode)
                {
                    dragAreaMode = true;
                    Debug.WriteLine("drag mode started");
                }

                if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                {
                    if (dragAreaMode)
                    {
                        dragAreaMode = false;
                        Debug.WriteLine("drag mode ended");
                    }
                }

                // Converts the mouse position to coordinates whose origin is the top-left corner
                // of the grid area.
                Vector2 gridRelativeSpace = mousePos - new Vector2(channelHeaderWidthSized, headerSize);
                float channelHeightSized = channelHeight * VerticalZoom;
                // Rows are spaced by the scaled channel height plus 4 pixels. With a scaled height
                // of 36 the row pitch is 40, so a grid-relative Y of 95 maps to row 2, plus
                // YScrollOffset.
                int spacing = 4;
                float sliceWidthSized = sliceWidth * HorizontalZoom;

                #region mouse

                // Example with a scaled slice width of 80: X = 290 gives column 3 with a 50 pixel
                // remainder. The fraction is 0.625, which times 4 gives 2.5, floored to
                // sub-position 2. X = 250 gives column 3 with sub-position 0.
                int mouseGridX = ((int)Math.Floor(gridRelativeSpace.X / sliceWidthSized));

                // The column is shifted by the horizontal scroll so that MouseCursX is a song
                // column, not a screen column.
                MouseCursX = mouseGridX + XScrollOffset;


                float xWidthOffSized = gridRelativeSpace.X % sliceWidthSized;


                float fractionAcross = xWidthOffSized / sliceWidthSized; // 0 = left, 1 = right

                // Each slice is split into four quarters, so the sub-position is in the range 0 to
                // 3 for any point inside the grid.
                float mouseCursXFloat = fractionAcross * 4.0f;
                double mouseCursXFloor = Math.Floor(mouseCursXFloat);
                MouseCursXSub = (int)mouseCursXFloor;


                // ordering sucks: has to be updated before cursor gets consumed, which means we don't know the true cursorpos

                MouseCursY = (int)(Math.Floor(gridRelativeSpace.Y / (channelHeightSized + spacing))) + YScrollOffset;


                // While either button is held, the edit cursor follows the mouse cell and quarter
                // on every call, so dragging moves the cursor continuously.
                if ((inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse)) && !hoveringLeftAutomation && !hoveringRightAutomation)
                {
                    CursY = MouseCursY;
                    CursX = MouseCursX;
                    cursXSubPos = MouseCursXSub;
                }
                #endregion
            }
            else
            {
                // -1 marks the mouse as outside the grid. MouseCursY and MouseCursXSub keep their
                // previous values.
                MouseCursX = -1;
            }

            // calculate where the mouse would be in the area
            drawMouseCursor = inputState.MouseActive;
            // handle the actual scrolling, destructive of cursor position
            if (inputState.ScrollLeft)
            {
                // Directional scrolling from the input state works like the wheel: offset and
                // cursor move together.
                XScrollOffset--;
                CursX--;
            }

            if (inputState.ScrollRight)
            {
                XScrollOffset++;
                CursX++;
            }

            if (inputState.ScrollDown)
            {
                YScrollOffset++;
                CursY++;
            }

            if (inputState.ScrollUp)
            {
                YScrollOffset--;
                CursY--;
            }


            // Both offsets are clamped only after every scroll source has been applied; CursX and
            // CursY are not clamped here.
            if (XScrollOffset < 0)
                XScrollOffset = 0;

            if (YScrollOffset < 0)
                YScrollOffset = 0;

            // The function keys choose which automation lane is edited: F9 selects 0, F10 selects
            // 2, F11 selects 1 and F12 selects 3. The value is used as an index into each block's
            // AutomationSystem.
            if (inputState.IsComboButtonJustPressed(new ComboInput {Key = Keys.F9 }))
            {
                CurrentAutomationEdit = 0;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F12 }))
            {
                CurrentAutomationEdit = 3;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F11 }))
            {
                CurrentAutomationEdit = 1;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F10 }))
            {
                CurrentAutomationEdit = 2;
            }


            // update the automation buttons if they're hovering
            // we're using the hovering set only in the update call (cleared by draw) so we need to do these checks in the same method
            if ((hoveringLeftAutomation || hoveringRightAutomation) && !dragAreaMode)
            {
                // The left slider edits the first segment of the selection, at the selection
                // start's X and row.
                if (hoveringLeftAutomation)
                {
                    Vector2 leftAreaRelativeMousePos = (inputState.CurrentState.MouseState.Position - new Point(leftAutomationSliderRect.X, leftAutomationSliderRect.Y)).ToVector2();
                    // The Y value is inverted so the top of the slider gives 1 and the bottom
                    // gives 0. For a height of 200 and a mouse 50 pixels below the top, percentY =
                    // 1 - 0.25 = 0.75. The clamps cover a mouse above or below the rectangle.
                    float percentY = 1.0f - (leftAreaRelativeMousePos.Y / leftAutomationSliderRect.Height);

                    // locked to 0 - 1 since its the height of the bar (which is set by the client anyway so not a totally idea mechanic- health checked it though)
                    if (percentY < 0)
                        percentY = 0;

                    if (percentY > 1)
                        percentY = 1;

                    // The left button writes the value (Start) and the right button writes the
                    // amplitude (AmpStart). Both use the same percentage, mark the song as updated
                    // and record when the left side was last adjusted.
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }))
                    {
                        // we're going to try auto virtualizing these:

                        SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, percentY);

                        updatedSong = true;
                        editAmpWithMouseModeLeft = true;
                        LastLeftAutomationAdjusted = DateTime.Now;
                    }

                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }))
                    {
                       SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, percentY);

                        updatedSong = true;
                        editAmpWithMouseModeLeft = true;
                        LastLeftAutomationAdjusted = DateTime.Now;

                    }
                    // The edit-mode flag is cleared only when neither button is held; holding
                    // either one keeps it set.
                    if (!inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse}) && !inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse}))
                    {
                        editAmpWithMouseModeLeft = false;
                    }

                }

                if (hoveringRightAutomation)
                {
                    Vector2 rightAreaRelativeMousePos =
                        (inputState.CurrentState.MouseState.Position -
                         new Point(rightAutomationSliderRect.X, rightAutomationSliderRect.Y)).ToVector2();
                    float percentY = 1.0f -
                                     (rightAreaRelativeMousePos.Y / rightAutomationSliderRect.Height);

                    // locked to 0 - 1 since its the height of the bar (which is set by the client anyway so not a totally idea mechanic- health checked it though)
                    if (percentY < 0)
                        percentY = 0;

                    if (percentY > 1)
                        percentY = 1;

                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }))
                    {
                        // The end side uses AutomationSelectEnd.VirtualizedX - 1 because the end
                        // is exclusive, so that index is the last segment inside the range. The
                        // row always comes from the selection start.
                        SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX -1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, percentY);

                        updatedSong = true;
                        editAmpWithMouseModeRight = true;
                        LastRightAutomationAdjusted = DateTime.Now;
                    }

                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }))
                    {
                        SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, percentY);

                        updatedSong = true;
                        editAmpWithMouseModeRight = true;
                        LastRightAutomationAdjusted = DateTime.Now;
                    }
                    if (!inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }) && !inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }))
                    {
                        editAmpWithMouseModeRight = false;
                    }
                }
            }
            else // only listen for automationSelectStart if we're not hovering an automation button
            {
                // automation input
                if (inputState.IsComboButtonJustPressed(
                    new ComboInput
                    {
                        GamePadButton = Buttons.A,
                        Key = Keys.LeftShift,
                        MouseButton = MouseButtons.LeftMouse
                    }))
                {
                    // A fresh press records the current cursor as the candidate anchor and
                    // restarts the hold count. The count goes up once per call, so the hold time
                    // depends on the update rate.
                    initialAutomationSelectStart = CurrentAutomationPos;
                    automationSelectHold = 0;
                }


                if (inputState.IsComboButtonDown(new ComboInput
                {
                    GamePadButton = Buttons.A,
                    Key = Keys.LeftShift,
                    MouseButton = MouseButtons.LeftMouse
                }))
                {
                    automationSelectHold++;

                    // On exactly the 30th held call the anchor is committed, and from the 31st
                    // call on the end follows the cursor. A press shorter than that leaves the
                    // previous selection as it was. Because the end is only set after the anchor,
                    // AutomationSelectEnd can rely on the anchor existing.
                    if (automationSelectHold == 30)
                    {
                        rawAutomationSelectStart = initialAutomationSelectStart;
                    }

                    if (automationSelectHold > 30)
                    {
                        rawAutomationSelectEnd = CurrentAutomationPos;
                    }
                }
                // only listen for Y changes if we aren't automation setting, since we cant change the Y when selecting
                // a zone, and the event of accidentally changing the Y is otherwise high
                else
                {
                    // The row cursor moves only while the select combo is not held.
                    UpdateInputYCursorPos(game, inputState);
                }

            }

            // Copy, trick, filter-speed, stick and step edits apply only while a selection at
            // least one segment wide exists.
            if (ShowAutomationSelect)
            {
                if (inputState.IsComboButtonJustPressed(
                        new ComboInput
                        {
                            GamePadButton = Buttons.X,
                            Key = Keys.C,
                            MouseButton = MouseButtons.RightMouse
                        }) && 
                    !hoveringLeftAutomation && !hoveringRightAutomation)
                {
                    // Right mouse also opens the copy menu, but not while a slider is hovered,
                    // because there right mouse edits amplitudes.
                    OpenAutomationCopyMenu(game, inputState);
                }

                if (inputState.IsComboButtonJustPressed(
                    new ComboInput
                    {
                        GamePadButton = Buttons.Y,
                        Key = Keys.T,

                    }))
                {
                   OpenTrickMenu(game, inputState);
                }
                // The left trigger acts as a modifier: it switches stick and step edits from the
                // value to the amplitude, and it blocks the filter-speed shortcut.
                bool leftTriggerHeld = inputState.IsComboButtonDown(new ComboInput {GamePadButton = Buttons.LeftTrigger});
                if (!leftTriggerHeld)
                    if (
                        inputState.IsComboButtonJustPressed(
                            new ComboInput {GamePadButton = Buttons.B, Key = Keys.R }))
                    {
                        OpenSetFilterSpeed(game, inputState);
                    }
                // A stick tilt beyond 0.1 adds a ramped amount on every call while held. The Add
                // methods clamp the result to the range 0 to 1.
                if (
                    Math.Abs(
                        inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) >
                    0.1f)
                {
                    if (leftTriggerHeld)
                    {
                        AddVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));
                    }
                    else
                    { 
                        AddVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));
                    }
                    LastLeftAutomationAdjusted = DateTime.Now;
                    updatedSong = true;
                }

                if (
                    Math.Abs(
                        inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) >
                    0.1f)
                {
                    if (leftTriggerHeld)
                    {
                        // As with the right slider, the end side edits the last segment inside the
                        // range, at end X - 1.
                        AddVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));
                    }
                    else
                    {
                        AddVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));
                    }

                    LastRightAutomationAdjusted = DateTime.Now;
                    updatedSong = true;
                }

                // snap the start up to the next 12.5% step, wrapping back to 0 after the top
                if (inputState.IsComboButtonJustPressed(
                        new ComboInput
                        {
                            GamePadButton = Buttons.LeftStick,
                            Key = Keys.Q
                        }))
                {
                    // With the trigger held the amplitude is stepped instead of the value.
                    // NextStep wraps a value at or above the top step back to 0.
                    if (leftTriggerHeld)
                    {
                        var start = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y,
                            CurrentAutomationEdit, game.MasterSong).AmpStart;
                        start = NextStep(start, 0.125f);
                        SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, start);
                    }
                    else
                    {
                        var start = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y,
                            CurrentAutomationEdit, game.MasterSong).Start;
                        start = NextStep(start, 0.125f);
                        SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, start);
                    }

                    LastLeftAutomationAdjusted = DateTime.Now;
                    updatedSong = true;
                }
                // snap the end up to the next 12.5% step, wrapping back to 0 after the top
                if (inputState.IsComboButtonJustPressed(
                    new ComboInput {GamePadButton = Buttons.RightStick, Key = Keys.E}))
                {
                    if (leftTriggerHeld)
                    {
                        float end = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX -1, AutomationSelectStart.Y,
                            CurrentAutomationEdit, game.MasterSong).AmpEnd;
                        end = NextStep(end, 0.125f);
                        SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX -1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, end);
                    }
                    else
                    {
                        float end = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX -1 , AutomationSelectStart.Y,
                            CurrentAutomationEdit, game.MasterSong).End;
                        end = NextStep(end, 0.125f);
                        SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX -1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, end);
                    }
                    LastRightAutomationAdjusted = DateTime.Now;
                    updatedSong = true;
                }

                // The four endpoint values are read once before the loop, so the loop's own writes
                // cannot feed back into the ramp. Start and AmpStart come from the first segment,
                // End and AmpEnd from the last segment (end X - 1).
                if (updatedSong)
                {
                    // get the values for the initial and end points of the range that we're going to lerp through our automations
                    float virtualizedStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;
                    float virtualizedEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;
                    float virtualizedAmpStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart;
                    float virtualizedAmpEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd;

                    // lerp through our automations, adjusting the automations as we go
                    var number = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
                    for (var i = 0; i < number; i++)
                    {
                        var virtualized = i + AutomationSelectStart.VirtualizedX;
                        // Example: a selection from X 8 to X 12 gives number = 4. With Start 0 and
                        // End 1 the segments become 0 to 0.25, 0.25 to 0.5, 0.5 to 0.75 and 0.75
                        // to 1. Each segment's end equals the next one's start, so the ramp is
                        // continuous, and the first start and last end are rewritten to their own
                        // values.
                        float leftLerpPercent = ((float)i / (float)number);
                        float rightLerpPercent = ((float)(i + 1) / (float)number);

                        var newStart = MathHelper.Lerp(virtualizedStart, virtualizedEnd, leftLerpPercent);
                        var newEnd = MathHelper.Lerp(virtualizedStart, virtualizedEnd, rightLerpPercent);
                        var newAmpStart = MathHelper.Lerp(virtualizedAmpStart, virtualizedAmpEnd, leftLerpPercent);
                        var newAmpEnd = MathHelper.Lerp(virtualizedAmpStart, virtualizedAmpEnd, rightLerpPercent);

                        SetVirtualizedAutomationStart(virtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newStart);
                        SetVirtualizedAutomationEnd(virtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newEnd);
                        SetVirtualizedAutomationAmpStart(virtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newAmpStart);
                        SetVirtualizedAutomationAmpEnd(virtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newAmpEnd);
                    }
                }
            }

            return updatedSong;
        }

       /// <summary>
       /// Returns the smallest step multiple, no higher than 1, that is strictly greater than the
       /// input, and 0 when there is none. With a step of 0.125: 0.3 gives 0.375, 0.375 gives 0.5,
       /// 0.9 gives 1, and 1 gives 0. Multiples of 0.125 are exact in binary floating point, so the
       /// repeated additions stay exact.
       /// </summary>
       public float NextStep(float input, float stepSize)
        {
            for (float i = stepSize; i <= 1; i += stepSize)
            {
                if (input < i)
                {
                    return i;
                }
            }
            return 0;
        }


        /// <summary>
        /// Each block holds four automation segments, and the segment index is virtualisedX % 4, so
        /// virtualised X 13 selects segment 1 of whatever block SafeGetBlockVirtualizedX returns.
        /// If no block exists it returns null.
        /// </summary>
        public selbevex.SongData.AutomationDataClass GetVirtualizedAutomation(int virtualisedX, int y, int automation, selbevex.SongData song)
        {
            var blockData = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (blockData == null) return null;
            var automationSystem = blockData.AutomationSystem[automation];
            var automationPos = virtualisedX % 4;
            if (automationSystem.Automation.Length == 0)
            {
                // An empty array is replaced in the automation system itself by a new four-element
                // array with default elements.
                automationSystem.Automation = new selbevex.SongData.AutomationDataClass[4];
            }

            // Clamps the index to the last element when the array is shorter than four: with
            // length 2, position 3 reads index 1.
            if (automationPos > automationSystem.Automation.Length - 1)
            {
                automationPos = automationSystem.Automation.Length - 1;
            }

            try
            {
                return automationSystem.Automation[automationPos];
            }
            catch
            {
                // Any exception from the lookup, such as a negative index produced by a negative
                // virtualisedX remainder, yields a new zero value that is not stored in the song,
                // so changes made to it never reach the song.
                return new selbevex.SongData.AutomationDataClass(0f, 0f);
            }
        }

        /// <summary>
        /// The Set methods write one field of the segment at virtualisedX % 4 and clear VertexValid
        /// on that automation system. When the block is missing they do nothing. Unlike
        /// GetVirtualizedAutomation, they do not handle an empty or short array.
        /// </summary>
        public void SetVirtualizedAutomationStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.Start = value;
                automationSystem.VertexValid = false;
            }
        }
        public void SetVirtualizedAutomationEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.End = value;
                automationSystem.VertexValid = false;
            }
        }
        public void SetVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.AmpStart = value;
                automationSystem.VertexValid = false;
            }
        }
        public void SetVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.AmpEnd = value;
                automationSystem.VertexValid = false;
            }
        }
        /// <summary>
        /// The Add methods add a signed delta to one field and clamp the result to the range 0 to
        /// 1: a Start of 0.95 plus 0.1 becomes 1, and 0.05 minus 0.1 becomes 0. They also clear
        /// VertexValid.
        /// </summary>
        public void AddVirtualizedAutomationStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.Start += value;
                if (automationData.Start > 1)
                {
                    automationData.Start = 1;
                }

                if (automationData.Start < 0)
                {
                    automationData.Start = 0;
                }
                automationSystem.VertexValid = false;
            }
        }
        public void AddVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.AmpStart += value;
                if (automationData.AmpStart > 1)
                {
                    automationData.AmpStart = 1;
                }

                if (automationData.AmpStart < 0)
                {
                    automationData.AmpStart = 0;
                }
                automationSystem.VertexValid = false;
            }
        }
        public void AddVirtualizedAutomationEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.End += value;
                if (automationData.End > 1)
                {
                    automationData.End = 1;
                }

                if (automationData.End < 0)
                {
                    automationData.End = 0;
                }
                automationSystem.VertexValid = false;
            }
        }
        public void AddVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block != null)
            {
                var automationSystem = block.AutomationSystem[automation];
                var automationPos = virtualisedX % 4;
                var automationData = automationSystem.Automation[automationPos];
                automationData.AmpEnd += value;
                if (automationData.AmpEnd > 1)
                {
                    automationData.AmpEnd = 1;
                }

                if (automationData.AmpEnd < 0)
                {
                    automationData.AmpEnd = 0;
                }
                automationSystem.VertexValid = false;
            }
        }



        /// <summary>
        /// A selection whose anchor and end share an X is hidden, which also keeps the segment
        /// count in the ramp loop above zero.
        /// </summary>
        public bool ShowAutomationSelect => (rawAutomationSelectStart != null) &&
                                            (rawAutomationSelectEnd != null) &&
                                            (AutomationSelectStart.VirtualizedX !=
                                             AutomationSelectEnd.VirtualizedX);

        /// <summary>
        /// Combines the cursor column and row with the quarter sub-position that the mouse mapping
        /// sets.
        /// </summary>
        private AutomationPackedPosition CurrentAutomationPos => new AutomationPackedPosition(CursX, CursY, cursXSubPos);

        /// <summary>
        /// Before an anchor exists this returns null, and while only the anchor exists it returns
        /// the anchor unchanged. Otherwise it takes the smaller X with the anchor's row, so
        /// dragging leftward from X 20 to X 12 gives a start of 12 and an end of 20.
        /// </summary>
        public AutomationPackedPosition AutomationSelectStart
        {
            get
            {
                if (rawAutomationSelectStart == null)
                    return null;

                if (rawAutomationSelectEnd == null)
                    return rawAutomationSelectStart;

                int startX = rawAutomationSelectStart.VirtualizedX;
                int endX = rawAutomationSelectEnd.VirtualizedX;

                return new AutomationPackedPosition(Math.Min(startX, endX), rawAutomationSelectStart.Y);
            }
        }

        /// <summary>
        /// The end takes the larger X and is exclusive. In AutomationEditor mode it uses the
        /// anchor's row, so the selection stays on one row. It reads rawAutomationSelectStart without
        /// a null check, so the anchor must be set whenever the end is. The hold logic keeps this
        /// by setting the anchor on call 30 and the end only after that.
        /// </summary>
        public AutomationPackedPosition AutomationSelectEnd
        {
            get
            {
                if (rawAutomationSelectEnd == null)
                    return null;

                int startX = rawAutomationSelectStart.VirtualizedX;
                int endX = rawAutomationSelectEnd.VirtualizedX;

                return new AutomationPackedPosition(Math.Max(startX, endX), Mode == SequencerMode.AutomationEditor ? rawAutomationSelectStart.Y : rawAutomationSelectEnd.Y);
            }
        }
    }
}
