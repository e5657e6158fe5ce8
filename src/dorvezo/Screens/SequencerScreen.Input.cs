/*
 * Turns each frame's mouse, keyboard and gamepad state into sequencer actions. UpdateInput is the
 * entry point. It first handles input shared by all modes: the speed and main menus, the
 * editor-switch keys, the channel header column, the bottom-edge speed menu and scroll clamping.
 * It then hands the frame to the handler for the current Mode and returns that handler's result.
 * The handlers share cursor fields (CursX, CursY, cursXSubPos), scroll offsets and selection
 * fields with the rest of the partial class. GetChannelHeaderRectangles supplies the header hit
 * areas used for both hovering and clicking, and mode changes are written to RequestedMode, not
 * Mode.
 */
using selbevex;
using static selbevex.SongData;
using dorvezo.Screens.Menus;
using MNCExtend;
using MoreLinq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Runs once per frame, and the order matters. Global shortcuts and header hit-testing run
        /// first, and HandleScroll clamps cursor and offsets before the mode handler sees them. The
        /// mode handler's return value becomes this method's result, and a mode not listed in the
        /// switch returns false.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            MouseMode = inputState.MouseActive;
            if (MouseMode)
            {
                mousePos = inputState.CurrentState.MouseState.Position.ToVector2();
            }
            else
            {
                // When the mouse is inactive the position is set to (-1, -1), left of and above
                // the screen, rather than kept at its last coordinates.
                mousePos = new Vector2(-1, -1);
            }

            //Global
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.LeftShoulder, Key = Keys.Tab }))
            {
                // Tab or LeftShoulder opens the speed menu in every mode, including playback.
                OpenSpeedMenu(game);
            }

            // During playback the main menu and editor-switch keys are ignored; the header column
            // and the playback handler still respond.
            if (Mode != SequencerMode.PlayBack)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Back, Key = Keys.Escape }))
                {
                    MainMenu.Open(game, inputState, spriteBatch, this);
                }
                if (inputState.IsKeyboardKeyJustPressed(Keys.F2))
                {
                    RequestedMode = SequencerMode.TriggerFxEditor;
                    // The automation selection copies the grid selection with the end column plus
                    // one. For SelectStart (2, 1) and SelectEnd (5, 3) it becomes (2, 1, 0) to (6,
                    // 3, 0).
                    rawAutomationSelectStart = new AutomationPackedPosition((int)SelectStart.X,
                                                (int)SelectStart.Y, 0);
                    rawAutomationSelectEnd = new AutomationPackedPosition((int)SelectEnd.X + 1,
                                                (int)SelectEnd.Y, 0);
                }
                if (inputState.IsKeyboardKeyJustPressed(Keys.F1))
                {
                    RequestedMode = SequencerMode.LoopEditor;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.F3))
                {
                    // Same selection conversion as the F2 branch.
                    RequestedMode = SequencerMode.AutomationEditor;
                    rawAutomationSelectStart = new AutomationPackedPosition((int)SelectStart.X,
                                                (int)SelectStart.Y, 0);
                    rawAutomationSelectEnd = new AutomationPackedPosition((int)SelectEnd.X + 1,
                                                (int)SelectEnd.Y, 0);
                }

                // A slider stays hovered while a mouse amplitude edit is in progress, even if the
                // pointer leaves its rectangle, and never counts as hovered during an area drag.
                hoveringLeftAutomation = (!dragAreaMode && MouseMode && leftAutomationSliderRect.Contains(inputState.CurrentState.MouseState.Position)) || editAmpWithMouseModeLeft;
                hoveringRightAutomation = (!dragAreaMode && MouseMode && rightAutomationSliderRect.Contains(inputState.CurrentState.MouseState.Position)) || editAmpWithMouseModeRight;
            }




            // The header column width scales with VerticalZoom, as do the channel row heights
            // below.
            float channelHeaderWidthZoom = channelHeaderWidth * VerticalZoom;

            if (mousePos.X < channelHeaderWidthZoom && mousePos.Y > headerSize)
            {


                float headerFullHeight = channelHeight * VerticalZoom;
                int gap = 4;

                Vector2 headerMousePos = mousePos - new Vector2(0, headerSize);

                // Rows are channelHeight * VerticalZoom tall plus a 4 px gap. For example, with 60
                // px rows (a 64 px pitch), a pointer 130 px below the header and YScrollOffset 1
                // give floor(2.03) + 1 = channel 3.
                int mouseOverChannel = (int)Math.Floor((headerMousePos.Y / (headerFullHeight + gap))) + YScrollOffset;

                // An index at or past the channel count falls to the else branch, which shows the
                // add-channel button.
                if (mouseOverChannel < game.MasterSong.Channels.Count)
                {

                    // CursY follows the pointer only while the left button is up. A press and drag
                    // therefore keeps working on the channel where it started, for example when
                    // dragging its volume strip.
                    if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                    {
                        CursY = mouseOverChannel;
                    }
                    mouseOverHeaders = true;

                    // Hit areas are laid out for CursY, the row last hovered with the button up.
                    ChannelHeaderRectangles rects = GetChannelHeaderRectangles(CursY);

                    hoveringMute = rects.MuteRectangle.Contains(mousePos);
                    hoveringSolo = rects.SoloRectangle.Contains(mousePos);
                    hoveringBlue = rects.BlueRectangle.Contains(mousePos);
                    hoveringRed = rects.RedRectangle.Contains(mousePos);

                    hoveringUp = rects.Up.Contains(mousePos);
                    hoveringDown = rects.Down.Contains(mousePos);
                    hoveringVolume = rects.VolumeRectangle.Contains(mousePos);
                    hoveringClose = rects.CloseRectangle.Contains(mousePos);

                    // Clicks act on the press frame only, and mute and solo are never toggled on
                    // the master channel.
                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        Channel channel = game.MasterSong.OrderedChannels[mouseOverChannel];

                        if (hoveringMute)
                            if (!channel.IsMaster)
                                channel.IsMuted = !channel.IsMuted;
                        if (hoveringSolo)
                            if (!channel.IsMaster)
                                channel.IsSolo = !channel.IsSolo;
                        if (hoveringBlue)
                        {
                            OpenSetFilterMenu(game, CursY, false, inputState);
                        }
                        if (hoveringRed)
                        {
                            OpenSetFilterMenu(game, CursY, true, inputState);
                        }

                        if (hoveringUp)
                        {
                            // Moving up needs a row above, so the cursor row must be above 0.
                            if (CursY > 0)
                            {
                                MoveChannelUp(game);
                            }
                        }

                        if (hoveringDown)
                        {
                            if (CursY < game.MasterSong.Channels.Count)
                            {
                                MoveChannelDown(game);
                            }
                        }

                        if (hoveringClose)
                        {
                            RemoveChannel(game);
                        }

                    }

                    if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                    {

                        if (hoveringVolume)
                        {
                            // Volume comes from the vertical click position in the strip: the top
                            // edge gives 1, and the value falls towards 0 at the bottom. For
                            // example, 15 px into a 60 px strip gives 1 - 0.25 = 0.75. Because
                            // hoveringVolume requires the pointer inside the rectangle, the result
                            // stays within (0, 1].
                            int yRel = (int)(mousePos.Y - rects.VolumeRectangle.Y);
                            float yPressure = (float)yRel / (float)rects.VolumeRectangle.Height;
                            game.MasterSong.OrderedChannels[CursY].Mixer = 1f - yPressure;
                        }

                    }

                    showAddChannel = false;

                }
                else
                {
                    showAddChannel = true;
                    mouseOverHeaders = true;

                    // The add button sits just after the last visible channel row, at headerSize
                    // plus (Count - YScrollOffset) row pitches. It is a square one row tall,
                    // centred in the header column.
                    float y = (headerSize + (headerFullHeight * (game.MasterSong.Channels.Count - YScrollOffset)) + (gap * (game.MasterSong.Channels.Count - YScrollOffset)));
                    Rectangle addChannelRectangle = new Rectangle((int)((channelHeaderWidthZoom / 2f) - (headerFullHeight / 2f)), (int)(y), (int)(headerFullHeight), (int)(headerFullHeight));

                    hoveringAddChannel = addChannelRectangle.Contains(mousePos);

                    if (hoveringAddChannel)
                    {
                        if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                        {
                            OpenAddChannelMenu(game, inputState);
                        }
                    }
                }


            }
            else
            {
                mouseOverHeaders = false;
            }

            if (inputState.MouseActive)
            {
                // Hovering within 30 px of the bottom edge opens the speed menu in its
                // mouse-triggered form. This check runs on every frame the pointer is there.
                if (inputState.CurrentState.MouseState.Position.Y > game.bottomEdge - 30)
                {
                    OpenSpeedMenu(game, true);
                }
            }

            // Clamping runs before the mode handlers, so they start from an in-range cursor and
            // offsets.
            HandleScroll(inputState, game);

            HandleMouseWheel(inputState);

            switch (Mode)
            {
                case SequencerMode.PlayBack:
                    return UpdateInputPlayback(gameTime, game, inputState);
                case SequencerMode.LoopEditor:
                    return UpdateInputLoopEditor(gameTime, game, inputState);
                case SequencerMode.TriggerFxEditor:
                    return UpdateInputTriggerFx(gameTime, game, inputState);
                case SequencerMode.AutomationEditor:
                    return UpdateInputAutomation(gameTime, game, inputState);
            }

            return false;
        }

        /// <summary>
        /// Skipped while the left mouse button is held, so a drag is not disturbed. Offsets and
        /// cursors are floored at 0 and CursY is capped at the last channel, so with no channels
        /// CursY ends at -1. The vertical offset then moves at most one row per call to keep the
        /// cursor in view, so a large jump settles over several frames.
        /// </summary>
        private void HandleScroll(StateAwareInputState inputState, Game1 game)
        {

            if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
            {
                if (XScrollOffset < 0) XScrollOffset = 0;
                if (YScrollOffset < 0) YScrollOffset = 0;
                if (CursX < 0) CursX = 0;
                if (CursY < 0) CursY = 0;

                if (CursY > game.MasterSong.Channels.Count - 1)
                {
                    CursY = game.MasterSong.Channels.Count - 1;
                }

                // The cursor is kept off the last visible row. With 8 visible channels and offset
                // 0, CursY 7 pushes the offset to 1.
                if (CursY - YScrollOffset >= numberOfVisibleChannels - 1)
                {
                    YScrollOffset++;
                }
                if (CursY - YScrollOffset < 0)
                {
                    YScrollOffset--;
                }
            }

        }

        void OpenSpeedMenu(Game1 game, bool mouseTriggered = false)
        {
            // The menu screen is pushed onto ScreenManager with this screen passed in. The flag
            // tells it whether the mouse opened it.
            ScreenManager.AddScreen(new SpeedMenuScreen(spriteBatch, assets, this, mouseTriggered));
        }


        /// <summary>
        /// Playback allows only stopping, vertical cursor movement and mixer control, and always
        /// returns false.
        /// </summary>
        private bool UpdateInputPlayback(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Start, Key = Keys.Space }))
            {

                // Stopping clears playMode, stops the song and asks to return to the loop editor.
                game.playMode = false;
                game.StopSong();
                RequestedMode = SequencerMode.LoopEditor;

            }

            UpdateInputYCursorPos(game, inputState);


            UpdateMixerInput(game, inputState);

            return false;


        }

        /// <summary>
        /// Moves CursY one row per pressed direction without clamping; clamping happens in
        /// HandleScroll and, beforehand, in UpdateInputCursorPos. It then shifts YScrollOffset by
        /// at most one row. This keeps the cursor between the top row and the row before the last
        /// visible one.
        /// </summary>
        public void UpdateInputYCursorPos(Game1 game, StateAwareInputState inputState)
        {

            if (inputState.CursorUp)
            {
                CursY--;
            }

            if (inputState.CursorDown)
            {
                CursY++;
            }

            if (CursY - YScrollOffset >= numberOfVisibleChannels - 1)
            {
                YScrollOffset++;
            }
            if (CursY - YScrollOffset < 0)
            {
                YScrollOffset--;
            }
        }

        /// <summary>
        /// Full-column cursor movement for the loop editor. A horizontal move scrolls only once the
        /// cursor passes the last visible column, so unlike the vertical rule it keeps no row of
        /// margin. Scroll inputs move offset and cursor together, so the cursor keeps its screen
        /// position. The method ends with UpdateInputYCursorPos, which applies CursorUp and
        /// CursorDown.
        /// </summary>
        public void UpdateInputCursorPos(Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorRight)
            {
                CursX++;
                if (CursX - XScrollOffset >= numberOfVisibleColumns)
                {
                    XScrollOffset++;
                }
            }

            if (inputState.CursorLeft)
            {
                CursX--;
                if (CursX - XScrollOffset < 0)
                {
                    XScrollOffset--;
                }
            }

            // Clamping runs before the scroll inputs and the final vertical move, and those later
            // steps are not clamped here except for the offset floor.
            if (CursX < 0)
            {
                CursX = 0;
            }
            if (CursY < 0)
            {
                CursY = 0;
            }

            if (CursY > game.MasterSong.Channels.Count - 1)
            {
                CursY = game.MasterSong.Channels.Count - 1;
            }

            if (inputState.ScrollLeft)
            {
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

            if (XScrollOffset < 0) XScrollOffset = 0;
            if (YScrollOffset < 0) YScrollOffset = 0;

            UpdateInputYCursorPos(game, inputState);
        }

        /// <summary>
        /// Moves the cursor in quarter columns: cursXSubPos runs from 0 to 3 and carries into
        /// CursX. For example, CursX 2 at sub-position 3 moving right becomes CursX 3 at 0, and
        /// CursX 3 at 0 moving left becomes CursX 2 at 3. At column 0 a left move stops at
        /// sub-position 0. This variant does not scroll horizontally.
        /// </summary>
        public void UpdateInputQuarterCursorPos(Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorRight)
            {
                cursXSubPos++;

                if (cursXSubPos > 3)
                {
                    CursX++;
                    cursXSubPos = 0;
                }
            }

            if (inputState.CursorLeft)
            {
                cursXSubPos--;
                if (cursXSubPos < 0)
                {
                    if (CursX > 0)
                    {
                        CursX--;
                        cursXSubPos = 3;
                    }
                    else
                    {
                        cursXSubPos = 0;
                    }
                }
            }

            if (CursX < 0)
            {
                CursX = 0;
            }
            if (CursY < 0)
            {
                CursY = 0;
            }

            if (CursY > game.MasterSong.Channels.Count - 1)
            {
                CursY = game.MasterSong.Channels.Count - 1;
            }

            // Same one-row vertical scroll rule as UpdateInputYCursorPos; CursorUp and CursorDown
            // are not read here.
            if (CursY - YScrollOffset >= numberOfVisibleChannels - 1)
            {
                YScrollOffset++;
            }
            if (CursY - YScrollOffset < 0)
            {
                YScrollOffset--;
            }
        }

        /// <summary>
        /// Mixer mode lasts only while RightShoulder or M is held. InMixerMode is set on each call,
        /// and UpdateInputLoopEditor reads it to suppress its editing input.
        /// </summary>
        public void UpdateMixerInput(Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.RightShoulder, Key = Keys.M }))
            {

                InMixerMode = true;

                // The range check keeps the indexing valid, for example when there are no channels
                // and CursY is -1.
                if (CursY > -1 && CursY < game.MasterSong.OrderedChannels.Count)
                {

                    if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
                    {
                        // Cubing the stick value keeps its sign and gives finer control near the
                        // centre. Full deflection adds 0.025 per frame and half deflection adds
                        // 0.003125. A 0.1 dead zone ignores small stick values, and the level is
                        // then clamped to 0..1.
                        game.MasterSong.OrderedChannels[CursY].Mixer += inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 0.025f;

                        if (game.MasterSong.OrderedChannels[CursY].Mixer > 1f) game.MasterSong.OrderedChannels[CursY].Mixer = 1f;
                        if (game.MasterSong.OrderedChannels[CursY].Mixer < 0f) game.MasterSong.OrderedChannels[CursY].Mixer = 0f;
                    }

                    // Mute, solo and filter shortcuts are skipped for the master channel; the
                    // volume controls above and below are not.
                    if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                    {

                        if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.M }))
                        {
                            game.MasterSong.OrderedChannels[CursY].IsMuted = !game.MasterSong.OrderedChannels[CursY].IsMuted;
                        }

                        if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Y, Key = Keys.S }))
                        {
                            game.MasterSong.OrderedChannels[CursY].IsSolo = !game.MasterSong.OrderedChannels[CursY].IsSolo;
                        }


                        if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.X, Key = Keys.B }))
                        {
                            OpenSetFilterMenu(game, CursY, false, inputState);
                        }

                        if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.R }))
                        {
                            OpenSetFilterMenu(game, CursY, true, inputState);

                        }

                    }

                    if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightStick }))
                    {
                        float mixer = game.MasterSong.OrderedChannels[CursY].Mixer;

                        // The right stick click passes the level and a step of 0.125 to NextStep
                        // and stores what it returns.
                        mixer = NextStep(mixer, 0.125f);

                        game.MasterSong.OrderedChannels[CursY].Mixer = mixer;

                    }

                }

            }
            else
            {
                InMixerMode = false;
            }
        }

        /// <summary>
        /// Loop editor input, which always returns false. The Ctrl clipboard shortcuts end the
        /// frame early, so cursor, mouse and menu handling below do not run on that frame.
        /// </summary>
        public bool UpdateInputLoopEditor(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {

            if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
            {
                if (inputState.IsKeyboardKeyJustPressed(Keys.X))
                {
                    Cut(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.C))
                {
                    Copy(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.V))
                {
                    Paste(game);
                    return false;
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Start, Key = Keys.Space }))
            {

                // DoSongEnd runs before SongLength is read, so the emptiness check sees the value
                // it leaves. Playback starts at the cursor column and switches the mode to
                // PlayBack. An empty song or a song with no channels raises an alert instead.
                game.MasterSong.DoSongEnd();

                if (game.MasterSong.SongLength == 0)
                {
                    game.EZSetAlert("Cannot play", "Song is empty", AlertTypes.exclamation);
                }
                else
                {

                    if (game.MasterSong.Channels.Count == 0)
                    {
                        game.EZSetAlert("Cannot play", "There are no channels", AlertTypes.exclamation);
                    }
                    else
                    {
                        game.PlaySong(CursX);
                        RequestedMode = SequencerMode.PlayBack;
                    }
                }


            }

            UpdateInputCursorPos(game, inputState);

            float channelHeaderWidthZoom = channelHeaderWidth * VerticalZoom;

            if (mousePos.X > channelHeaderWidthZoom && mousePos.Y > headerSize)
            {

                // Finds the grid cell under the pointer. The column comes from the slice width
                // times HorizontalZoom, and the row from the same 4 px-gap row pitch as the
                // headers; both are shifted by the scroll offsets. For example, 40 px slices, a
                // pointer 130 px into the grid and XScrollOffset 5 give column 3 + 5 = 8.
                Vector2 gridMousePos = mousePos - new Vector2(channelHeaderWidthZoom, headerSize);

                float headerFullHeight = channelHeight * VerticalZoom;
                int gap = 4;

                float sliceWidthZoom = sliceWidth * HorizontalZoom;

                MouseCursX = (int)Math.Floor(gridMousePos.X / sliceWidthZoom) + XScrollOffset;
                MouseCursY = (int)Math.Floor(gridMousePos.Y / (headerFullHeight + gap)) + YScrollOffset;

                // Rows past the last channel snap to the last one, so clicking under the channels
                // selects the bottom row.
                if (game.MasterSong.Channels.Count - 1 < MouseCursY)
                {
                    MouseCursY = game.MasterSong.Channels.Count - 1;
                }

                if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse))
                {

                    // Holding either mouse button drags the keyboard cursor with the pointer,
                    // which also grows an active selection below.
                    CursY = MouseCursY;
                    CursX = MouseCursX;

                    if (game.MasterSong.Channels.Count - 1 < CursY)
                    {
                        CursY = game.MasterSong.Channels.Count - 1;
                    }

                }

            }
            else
            {
                // -1 marks that the pointer is outside the grid on this frame.
                MouseCursX = -1;
            }

            drawMouseCursor = inputState.MouseActive;

            UpdateMixerInput(game, inputState);

            // All remaining editing input is ignored while the mixer modifier is held, so shared
            // buttons such as A, X, Y and B act on the mixer only.
            if (!InMixerMode)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput { MouseButton = MouseButtons.MiddleMouse }))
                {
                    // A middle press anchors the drag at the current pointer position.
                    mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                    mouseScrollInitialOffset = new Vector2(XScrollOffset, YScrollOffset);
                }

                if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.MiddleMouse }))
                {
                    Vector2 diff = (inputState.CurrentState.MouseState.Position - mouseScrollModeInitialPoint).ToVector2();

                    float sliceWidthZoom = sliceWidth * HorizontalZoom;

                    if (Math.Abs(diff.X) > 0)
                    {
                        // The drag distance is inverted, so dragging left scrolls right. Each time
                        // it passes one slice width, the view and cursor move one column and the
                        // anchor resets to the current position. For example, with 40 px slices,
                        // dragging 50 px left moves one column and leaves 10 px for this frame.
                        scrollOffsetForMiddleButton = (int)(diff.X * -1f);

                        if (scrollOffsetForMiddleButton > sliceWidthZoom)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                            XScrollOffset++;
                            CursX++;
                            scrollOffsetForMiddleButton -= (int)sliceWidthZoom;
                        }
                        if (scrollOffsetForMiddleButton < -sliceWidthZoom)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                            XScrollOffset--;
                            CursX--;
                            scrollOffsetForMiddleButton += (int)sliceWidthZoom;
                        }

                    }

                }
                else
                {
                    // After release, the leftover pixel offset eases back to 0 by 5% per frame.
                    scrollOffsetForMiddleButton = MathHelper.Lerp(scrollOffsetForMiddleButton, 0, 0.05f);
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput { MouseButton = MouseButtons.RightMouse }))
                {
                    OpenLoopEditorMultiMenu(game, inputState);
                }

                // Ctrl+C and Ctrl+V return earlier in the frame, so the C and V keys open the copy
                // and paste menus only without Ctrl.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Y, Key = Keys.I }))
                {
                    OpenLoopEditorMenu(game, inputState);
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.X, Key = Keys.C }))
                {
                    OpenCopyMenu(game, inputState);
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.V }))
                {
                    OpenPasteMenu(game, inputState);
                }


                // Two presses of A, Left Shift or the left mouse button within 200 ms open the
                // insert-loop screen for the block under the cursor. The block's pack, loop and
                // slice are passed as null when no block is there. Resetting the timestamp to
                // DateTime.MinValue stops a third quick press from counting as another double
                // press. A single press records its time, restarts the hold counter and anchors a
                // selection at the cursor.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {


                    if ((DateTime.Now - aButtonLastPressed).TotalMilliseconds < 200)
                    {

                        if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                        {

                            aButtonLastPressed = DateTime.MinValue;

                            var b = game.MasterSong.SafeGetBlock(CursX, CursY);

                            OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, b?.Pack, b?.Loop, b?.Slice, game);
                        }
                    }
                    else
                    {
                        aButtonLastPressed = DateTime.Now;
                        aButtonHeldCount = 0;
                        InitialSelectStart = new Vector2(CursX, CursY);
                        InitialSelectEnd = new Vector2(CursX, CursY);
                    }
                }


                // The hold counter counts frames, not time. On the 30th frame the anchor is copied
                // into the in-progress selection, and from the 31st frame on the selection follows
                // the cursor.
                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    aButtonHeldCount++;

                    if (aButtonHeldCount == 30)
                    {
                        InProgressSelectStart = InitialSelectStart;
                        InProgressSelectEnd = InitialSelectEnd;

                    }

                }

                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }) && aButtonHeldCount > 30)
                {

                    SelectStart = InProgressSelectStart;
                    SelectEnd = InProgressSelectEnd;

                    // The selection is the box spanning the anchor and the current cursor, rebuilt
                    // every frame so it can also shrink. For example, anchored at (2, 1) with the
                    // cursor at (5, 3), it is (2, 1) to (5, 3); moving the cursor to (0, 3) gives
                    // (0, 1) to (2, 3).
                    float minX = Math.Min(InProgressSelectStart.X, InProgressSelectEnd.X);
                    float maxX = Math.Max(InProgressSelectStart.X, InProgressSelectEnd.X);

                    float minY = Math.Min(InProgressSelectStart.Y, InProgressSelectEnd.Y);
                    float maxY = Math.Max(InProgressSelectStart.Y, InProgressSelectEnd.Y);

                    SelectStart = new Vector2(minX, minY);
                    SelectEnd = new Vector2(maxX, maxY);

                    if (CursX < SelectStart.X) SelectStart = new Vector2(CursX, SelectStart.Y);
                    if (CursY < SelectStart.Y) SelectStart = new Vector2(SelectStart.X, CursY);

                    if (CursX > SelectEnd.X) SelectEnd = new Vector2(CursX, SelectEnd.Y);
                    if (CursY > SelectEnd.Y) SelectEnd = new Vector2(SelectEnd.X, CursY);

                }
            }



            return false;

        }

        /// <summary>
        /// Computes screen rectangles for one channel header row, shifted by YScrollOffset, for
        /// hit-testing. Positions and sizes are fixed layout offsets multiplied by VerticalZoom,
        /// then truncated to whole pixels.
        /// </summary>
        public ChannelHeaderRectangles GetChannelHeaderRectangles(int chanNumber)
        {
            float gapH = 2.5f * VerticalZoom;

            float lineHeight = 18;
            float longItemWidth = 18;
            float xtraWideItemWidth = 50f;
            float filterItemWidth = 82f;
            float closeItemWidth = 12;

            ChannelHeaderRectangles r = new ChannelHeaderRectangles();

            float headerFullHeight = channelHeight * VerticalZoom;
            int gap = 4;

            // Rows start below headerSize and are one scaled row plus a 4 px gap apart, so a
            // channel above the scroll position gets a negative Y.
            Vector2 channelPos = new Vector2(0, (chanNumber - YScrollOffset) * (headerFullHeight + gap) + headerSize);

            float channelHeaderWidthZoom = channelHeaderWidth * VerticalZoom;

            // The volume strip is 18 px at a header width of 159 and scales with the header width.
            // For example, a width of 318 gives 36 px.
            float volumeWidth = (18 / ((channelHeaderWidth / channelHeaderWidthZoom))) ;


            // The volume strip fills the full row height at the right edge of the header.
            r.VolumeRectangle = new Rectangle((int)(channelPos.X + (channelHeaderWidthZoom - volumeWidth)), (int)(channelPos.Y),
                            (int)volumeWidth, (int)(headerFullHeight));

            // Controls sit on three lines starting 2.5, 22.5 and 42.5 units down, each pushed down
            // and shortened by gapH. When both zoom values are 1, the Up box starts 5 px below the
            // row top and is 15 px tall after truncation.
            r.Up = new Rectangle((int)(channelPos.X + 102.5f * VerticalZoom), (int)(channelPos.Y + 2.5f * VerticalZoom + gapH),
                             (int)(longItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));
            r.Down = new Rectangle((int)(channelPos.X + 102.5f * VerticalZoom), (int)(channelPos.Y + 22.5f * VerticalZoom + gapH),
                             (int)(longItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));

            // Mute and Solo share the third line side by side.
            r.MuteRectangle = new Rectangle((int)(channelPos.X + 17f * VerticalZoom), (int)(channelPos.Y + 42.5f * VerticalZoom + gapH),
                             (int)(xtraWideItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));
            r.SoloRectangle = new Rectangle((int)(channelPos.X + 70 * VerticalZoom), (int)(channelPos.Y + 42.5f * VerticalZoom + gapH),
                             (int)(xtraWideItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));

            r.CloseRectangle = new Rectangle((int)(channelPos.X + 2f * VerticalZoom), (int)(channelPos.Y + 2.5f * VerticalZoom + gapH),
                             (int)(closeItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));

            // Blue and Red are stacked on the first two lines to the right of the close box, with
            // Up and Down beside them at 102.5 units.
            r.BlueRectangle = new Rectangle((int)(channelPos.X + 17f * VerticalZoom), (int)(channelPos.Y + 2.5f * VerticalZoom + gapH),
                             (int)(filterItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));
            r.RedRectangle = new Rectangle((int)(channelPos.X + 17f * VerticalZoom), (int)(channelPos.Y + 22.5f * VerticalZoom + gapH),
                             (int)(filterItemWidth * VerticalZoom), (int)(lineHeight * verticalZoom - gapH));

            return r;
        }



    }
}
