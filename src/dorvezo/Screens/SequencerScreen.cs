/*
 * Draws one frame of the song grid for the sequencer screen. It first works out zoomed cell sizes
 * and how many columns and channels fit, and stores those counts in fields. During playback it
 * turns the wall-clock time since playback began and the song's BPM into a play-line position or a
 * scroll offset, and it stops the song once that time passes the song length unless looping is on.
 * It then draws layer over layer: the time header, the blocks of each visible channel with their
 * waveform quarters and trigger effects, the selections and cursors of the current mode, and the
 * automation sliders. The channel headers, volume markers and status bar come last, so they cover
 * the grid. Some hit rectangles and scroll values are kept in fields of the screen.
 */
using MNCExtend;
using static selbevex.SongData;
using System;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MoreLinq;
using static selbevex.Game1;

namespace dorvezo.Screens
{
    /// <summary>
    /// The main editing part of the game, where actual songs are made
    /// </summary>
    public partial class SequencerScreen : IInputableScreen
    {
        //reference rectangles for automation sliders
        private Rectangle leftAutomationSliderRect;
        /// <summary>
        /// Rebuilt on each frame while the automation editor is in mouse mode: a 32-pixel strip at
        /// the right end of the selection, pulled back inside rightEdge. The left strip is built
        /// next to it and is kept right of the channel headers.
        /// </summary>
        private Rectangle rightAutomationSliderRect;

        public selbevex.SongUtilities.CopyBufferModel CopyBuffer;

        /// <summary>
        /// True if can place audio at empty places
        /// also the only mode that lets you mouse
        /// </summary>
        public bool MouseMode;

        /// <summary>
        /// where the mouse was when the scrolling wheel actions happened
        /// </summary>
        private Point mouseScrollModeInitialPoint;
        /// <summary>
        /// The offset at the overall sequencer when mouse scrolling started
        /// </summary>
        private Vector2 mouseScrollInitialOffset; //float.

        /// <summary>
        /// the rectangle that houses audio where the cursor isit
        /// </summary>
        private Rectangle cursorRectangle;
        /// <summary>
        /// temp vector2 that houses audio where the mouse is at
        /// </summary>
        private Vector2 mousePos;

        /// <summary>
        /// custom spritebatch
        /// </summary>
        private readonly ExtendedSpriteBatch spriteBatch;

        /// <summary>
        /// singleton container for fonts, images and sounds
        /// </summary>
        private readonly selbevex.Assets assets;

        /// <summary>
        /// the current selection start X,Y (for looping mode) or column (for other modes - not used?)
        /// </summary>
        public Vector2 SelectStart;
        /// <summary>
        /// the current selection end X, Y (for looping mode) or column (for other modes - not used?)
        /// </summary>
        public Vector2 SelectEnd;
        /// <summary>
        /// the top left corner where you started dragging the mouse. Does not stay set after mouse button is let go off.
        /// </summary>
        public Vector2 InProgressSelectStart;
        /// <summary>
        /// the bottom right corner currently being dragged to. Does not stay set after mouse button is let go off.
        /// </summary>
        public Vector2 InProgressSelectEnd;
        /// <summary>
        /// For automation editor only - used to speed up selecting automation randges
        /// </summary>
        public Vector2 InitialSelectStart;
        /// <summary>
        /// For automation editor only - used to speed up selecting automation randges
        /// </summary>
        public Vector2 InitialSelectEnd;

        private bool hoveringAddChannel;
        /// <summary>
        /// Raises the left automation slider's fill, outline and markers from 0.5 to 0.95 opacity
        /// while set.
        /// </summary>
        private bool hoveringLeftAutomation;
        /// <summary>
        /// Does the same for the right automation slider.
        /// </summary>
        private bool hoveringRightAutomation;

        private bool hoveringMute;
        private bool hoveringSolo;
        private bool hoveringRed;
        private bool hoveringBlue;
        private bool hoveringUp;
        private bool hoveringDown;
        private bool hoveringVolume;
        private bool hoveringClose;
        private bool mouseOverHeaders;

        public AutomationPackedPosition initialAutomationSelectStart;
        private bool editAmpWithMouseModeLeft;
        private bool editAmpWithMouseModeRight;
        public AutomationPackedPosition rawAutomationSelectStart;
        public AutomationPackedPosition rawAutomationSelectEnd;
        /// <summary>
        /// While true, the automation sliders are not drawn, though their rectangles are still
        /// updated every frame.
        /// </summary>
        private bool dragAreaMode;

        /// <summary>
        /// Draw the actual seuqencer
        /// </summary>
        private void DrawSequencer(bool drawAuto, selbevex.Game1 game)
        {
            // A working copy, so the fixed visualiser zoom below only affects this frame and never
            // changes HorizontalZoom itself.
            float correctedHorizontalZoom = HorizontalZoom;

            // The fixed zoom applies only when playback and VizMode are both on. Editing modes
            // always use the user's zoom.
            if (Mode == SequencerMode.PlayBack && VizMode)
            {
                correctedHorizontalZoom = 0.505741f;
            }

            // Until channel types exist there is nothing to colour blocks with, so the whole frame
            // is skipped. That includes headers and the status bar, and numberOfVisibleColumns
            // keeps its last value.
            if (game.NGPackStorage.ChannelTypes == null || game.NGPackStorage.ChannelTypes.Count == 0)
            {
                return; //not loaded yet, sorry.
            }

            // Row height in pixels. For example, a channelHeight of 60 at VerticalZoom 1.5 gives
            // 90.
            var channelHeightWithZoom = channelHeight * VerticalZoom;

            // Pixel gap between channel rows, so the vertical pitch of a row is
            // channelHeightWithZoom + 4.
            var lineThickness = 4;

            // Cursor cell relative to the scrolled view. For example, CursX 10 with XScrollOffset
            // 8 puts the highlight in the third visible column (index 2).
            int highLightX = CursX - XScrollOffset;
            int highLightY = CursY - YScrollOffset;

            // Pixel width of one column. The playback maths below treats one column as one bar of
            // four beats.
            var horizontalSliceFullWidth = sliceWidth * correctedHorizontalZoom;

            // The header width follows VerticalZoom, not horizontal zoom, so headers grow with row
            // height.
            var channelHeaderWidthZoom = channelHeaderWidth * VerticalZoom;

            // Columns start right of the channel headers, so every column X position adds this
            // offset.
            var horizontalScrollOffset = channelHeaderWidthZoom;
            // For example, rightEdge 1280, header 200 and column width 120 give floor(1080 / 120)
            // = 9 columns. The loops below draw two extra columns to cover partly visible cells at
            // the edge.
            numberOfVisibleColumns = (int)Math.Floor((game.rightEdge - horizontalScrollOffset) / horizontalSliceFullWidth);
            // For example, bottomEdge 720, headerSize 40 and row height 90 give floor(680 / 90) =
            // 7 channels.
            numberOfVisibleChannels = (int)Math.Floor((game.bottomEdge - headerSize) / channelHeightWithZoom);

            // Draw the top, column header names

            int playLineX = 0;
            // Outside playback the first drawn column is simply the horizontal scroll position.
            int startDrawingFromColumn = XScrollOffset;

            

            // Playback position comes from DateTime.Now against PlaybackStartedTime, not from the
            // audio stream, so it is recomputed from wall-clock time on every frame.
            if (Mode == SequencerMode.PlayBack && game.AudioCore != null)
            {

                // this timer is here because playback is running in loop within the sequencer screen until user sends stop command.
                TimeSpan timeDifferenceFromStart = DateTime.Now - game.AudioCore.PlaybackStartedTime; //calculates the time between when playback is running and the start of playback - i.e. how much the playback has progressed so far in realtime.
                // Only RequestedMode is set here, so the rest of this frame still draws in
                // playback mode. With LoopSong on, elapsed time keeps growing, and column wrapping
                // below handles the repeat.
                if(timeDifferenceFromStart > game.MasterSong.SongLengthTimeSpan && !game.Settings.LoopSong)
                {
                    RequestedMode = SequencerMode.LoopEditor;
                    game.StopSong();
                }

                // get the middle of the sequencer panel, where the play line stops and the song starts scrolling
                int playbackHeaderFirstX = (int)((game.rightEdge - horizontalScrollOffset) / 2);

                //number of columns in that width
                float columnsInsequencerWidth = playbackHeaderFirstX / horizontalSliceFullWidth;

                //how many beats does it take to fill that (four per column)
                float beatsNeededToFillPanelWidth = columnsInsequencerWidth * 4;

                //transform beats into minutes at the song's BPM.
                float minutesToFillPanelWidth = beatsNeededToFillPanelWidth / game.MasterSong.BPM; //this now returns how many minutes it should take to fill between the cursor and the song panel edge, at BPM pace.

                //convert elapsed time into beats
                double beatsPassed = timeDifferenceFromStart.TotalMinutes * game.MasterSong.BPM; //beats passed so far, according to BPM.
                // Worked example with panel 1280, header 200, column 120 and BPM 120: the
                // half-panel point is 540 px, which is 4.5 columns, 18 beats, or 0.15 minutes (9
                // s). At 6 s, 12 beats have passed, which is 3 bars, or 360 px.
                double barsPassed = beatsPassed / 4f; //returns number of bars passed, four beats to a bar.



                // get pixel width of passed through time 
                float pixelsOfScroll = (float)(barsPassed * horizontalSliceFullWidth); //barsPassed * Width In Pixels of A Bar. Returns the number of pixels that scroll named barsPassed represents.

                // if what has passed is shorter than the actual visible width of the seqeuncer
                if (timeDifferenceFromStart < TimeSpan.FromMinutes(minutesToFillPanelWidth))
                {
                    // Before the half-panel time, the song stays still and the red line moves. In
                    // the example, 6 s puts the line at 360 + 200 = 560.
                    playLineX = (int)(pixelsOfScroll + horizontalScrollOffset);
                }
                else
                {
                    // Past the half-panel time, only the time beyond it scrolls the grid. In the
                    // example, at 12 s the remaining 3 s gives 6 beats, which is 1.5 bars.
                    timeDifferenceFromStart -= TimeSpan.FromMinutes(minutesToFillPanelWidth);
                    beatsPassed = timeDifferenceFromStart.TotalMinutes * game.MasterSong.BPM;
                    barsPassed = beatsPassed / 4f;

                    // The line now stays pinned at the middle of the grid, 540 + 200 = 740 in the
                    // example.
                    playLineX = (int)(playbackHeaderFirstX + horizontalScrollOffset);
                    // get whole amount of scorll
                    int whole = (int)Math.Floor(barsPassed); //turns barsPassed into an integer by opfering decimal value obvs.
                    // get precentage of it
                    float frac = (float)(barsPassed - whole); //subtracts the integers from the calculation.

                    // The whole bars pick the first column to draw. In the example, 1.5 bars gives
                    // column 1.
                    startDrawingFromColumn = whole;
                    // The fractional bar becomes a smooth sub-column pixel shift. In the example,
                    // 0.5 × 120 = 60 px, which every column X position then subtracts.
                    scrollOffset = frac * horizontalSliceFullWidth;
                }

            }
            else
            {
                // Editing modes scroll in whole columns only, so the sub-column shift is cleared.
                scrollOffset = 0;
                startDrawingFromColumn = XScrollOffset;
            }

            // A nonzero middle-button offset replaces the computed shift in every mode, including
            // playback.
            if (scrollOffsetForMiddleButton != 0)
            {
                // to get a nice middle button reset scroll
                scrollOffset = scrollOffsetForMiddleButton;
            }
            // draw time header
            for (int x = startDrawingFromColumn; x < startDrawingFromColumn + numberOfVisibleColumns + 2; x++)
            {
                // Screen column index, counted from 0 at the left edge whatever the song column
                // is.
                int outX = x - startDrawingFromColumn;

                // Negative song columns can occur in playback before the song has scrolled. They
                // are skipped, but x still advances, so later columns keep their screen positions.
                if (x < 0) //don't process 'til we need to (i.e. we're not outside the boundaries).
                {
                    continue;
                }

                // During playback, columns past the end wrap to the start. For example, SongLength
                // 16 and x 18 give column 2.
                int wrappedX = x;

                if (Mode == SequencerMode.PlayBack)
                {
                    // A zero length would make the modulo divide by zero, so an empty song keeps
                    // the raw column.
                    if (game.MasterSong.SongLength > 0) //detecting empty song. basically can't loop through something like a division by zero or similar. makes no sense.
                    {
                        wrappedX = x % game.MasterSong.SongLength; //wrap the column around the song length while playing.
                    }
                }
                // The label groups columns in fours: the number before the colon is floor(column /
                // 4) + 1 and the number after it is column % 4 + 1. For example, column 6 is
                // labelled 2:3.
                string showTime = (Math.Floor(wrappedX / 4d) + 1).ToString() + ":" + ((1 + (wrappedX % 4))).ToString();

                // Header labels sit at a fixed Y of 10 and shift left by scrollOffset together
                // with the grid.
                Vector2 pos = new Vector2(horizontalScrollOffset + (outX * horizontalSliceFullWidth) - scrollOffset, 10);
                spriteBatch.DrawString(assets.textule, showTime, pos, Color.White);

            }

            int channelHeightWithZoomInt = (int)channelHeightWithZoom;
            // Half the row height minus one, which places the 2-pixel block marker line at the
            // vertical middle. For example, a row of 90 gives 44.
            int channelHeightWithZoomHalfInt = channelHeightWithZoomInt / 2 - 1;

            // Counts every channel in order, visible or not, so it always equals the channel's
            // index in OrderedChannels.
            int channelY = 0;

            // A negative vertical scroll is clamped back to 0 here, which changes the field
            // itself.
            if (YScrollOffset < 0)
            {
                YScrollOffset = 0;
            }

            // This selection fill is drawn before the blocks, so waveforms appear on top of it.
            if (Mode == SequencerMode.AutomationEditor)
            {
                // Draw area drag thing (as it is above the major rendering, it'll render under)
                if (AutomationSelectStart != null && AutomationSelectEnd != null)
                {
                    // Width in quarter-columns. For example, a start at VirtualizedX 5 and an end
                    // at 9 cover 4 quarters, which is one full column width. The quarter at End
                    // itself is not covered.
                    var AutomationSelectEndDrawWidth = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
                    var cursorSelectedAreaRectangle = new Rectangle((int)(horizontalScrollOffset + (AutomationSelectStart.X - XScrollOffset) * horizontalSliceFullWidth + (int)(AutomationSelectStart.Xsub * (horizontalSliceFullWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (channelHeightWithZoom + lineThickness))), (int)(horizontalSliceFullWidth / 4f * AutomationSelectEndDrawWidth), (int)channelHeightWithZoom);

                    //StartColor
                    if (AutomationSelectStart.Y < game.MasterSong.OrderedChannels.Count)
                    {
                        // Channel type names are matched ignoring case. A null ChannelFormat makes
                        // the ?. chain null, no name equals that, and no fill is drawn.
                        var outType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => (x.Name.ToLower() == game.MasterSong.OrderedChannels[AutomationSelectStart.Y]?.ChannelFormat?.ToLower()));

                        if (outType != null)
                        {
                            spriteBatch.Draw(game.pixel, cursorSelectedAreaRectangle, outType.Color * 0.5f);
                        }
                    }
                }
            }

            foreach (Channel songChannel in game.MasterSong.OrderedChannels)
            {
                // Only rows inside the vertical window are drawn. channelY still advances for
                // hidden rows at the bottom of the loop.
                if (channelY >= YScrollOffset && channelY < YScrollOffset + numberOfVisibleChannels)
                {
                    //Get the type of loop (eg. Bass). If the master channel
                    NGPackStorage.ChannelTypeModel outType = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                    if (songChannel.ChannelFormat != null)
                    {
                        // A format that matches no type sets outType to null, and the whole row is
                        // then skipped rather than drawn as Master.
                        outType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => (x.Name.ToLower() == songChannel.ChannelFormat.ToLower()));
                    }

                    if (outType != null)
                    {

                        // Where the channel is (from the top to down)
                        float channelFrom = headerSize + (channelHeightWithZoom * (channelY - YScrollOffset)) + (lineThickness * (channelY - YScrollOffset));

                        NGPackStorage.NGLoopModel outLoop = null;


                        // Go through the column sections and render them.
                        int ix = 0;
                        // The for statement's increment runs on continue too, so ix stays in step
                        // with x even for skipped negative columns.
                        for (int x = startDrawingFromColumn; x < startDrawingFromColumn + numberOfVisibleColumns + 2; x++, ix++)
                        {
                            if (x < 0)
                            {
                                continue;
                            }

                            int wrappedX = x;

                            if (Mode == SequencerMode.PlayBack)
                            {
                                if (game.MasterSong.SongLength > 0)
                                {
                                    wrappedX = x % game.MasterSong.SongLength;
                                }
                            }

                            // Get color of the block currently processing
                            Color col = outType.Color;

                            // In the loop editor a cell inside the selection is blue, or cyan if
                            // the cursor is on it. The cursor cell outside the selection is white.
                            // Other cells keep the channel type colour.
                            if (Mode == SequencerMode.LoopEditor)
                            {
                                if (wrappedX >= SelectStart.X && wrappedX <= SelectEnd.X)
                                {
                                    if (channelY >= SelectStart.Y && channelY <= SelectEnd.Y)
                                    {
                                        col = Color.Blue;

                                        if (wrappedX == CursX && channelY == CursY)
                                        {
                                            col = Color.Cyan;
                                        }
                                    }
                                    else
                                    {
                                        if (wrappedX == CursX && channelY == CursY)
                                        {
                                            col = Color.White;
                                        }
                                    }
                                }
                                else
                                {
                                    if (wrappedX == CursX && channelY == CursY)
                                    {
                                        col = Color.White;
                                    }
                                }
                            }



                            NGPackStorage.NGLoopModel loopToDisplay = null;

                            // Scales the background fill behind a loop. It drops to 0.2 only for
                            // muted or non-soloed channels.
                            float brightness = 1;

                            // Only X is used from this position. The Y of 10 is the header row's
                            // value and is ignored below.
                            Vector2 pos = new Vector2(horizontalScrollOffset + (ix * horizontalSliceFullWidth) - scrollOffset, 10);

                            // For the selection
                            Rectangle cursorSelectedAreaRectangle = new Rectangle((int)pos.X, (int)(channelFrom), (int)(horizontalSliceFullWidth + 0.999999f), (int)channelHeightWithZoom);

                            // For showing that there is a record underneath the song
                            Rectangle cursorRecordAreaRectAtCentToBottom = new Rectangle((int)pos.X, (int)(channelFrom + channelHeightWithZoomHalfInt), (int)(horizontalSliceFullWidth + 0.999999f), 2);

                            // A null block is treated as an empty cell. The trigger FX pass below
                            // also checks it for null.
                            BlockData block = game.MasterSong.SafeGetBlock(wrappedX, channelY);

                            // A block needs both a pack and a loop id to show a waveform. Blocks
                            // without them can still show trigger effects below.
                            if (block != null && block.Pack.HasValue && block.Loop.HasValue)
                            {
                                // Get the pack which the loop is in the song.
                                NGPackStorage.NGPackModel outPack = outType.Packs.FirstOrDefault(x => x.PackId == block.Pack);

                                // An unknown pack or loop id quietly leaves the cell empty.
                                if (outPack != null)
                                {
                                    // Get the actual loop to render
                                    outLoop = outPack.Loops.FirstOrDefault(x => x.Id == block.Loop);

                                    if (outLoop != null)
                                    {
                                        // Get the slice for the image to render
                                        NGPackStorage.Slice outSlice = outLoop.Slices[block.Slice];

                                        // Without a waveform image, nothing is drawn for the
                                        // block, not even the middle marker line.
                                        if (outLoop.HighResolutionWaveImage != null)
                                        {
                                            // The thin line at the row's middle marks cells that
                                            // hold a loop.
                                            spriteBatch.Draw(game.pixel, cursorRecordAreaRectAtCentToBottom, col * 0.5f);

                                            // Waveform opacity starts at 0.8. A muted channel, or
                                            // any channel while another is soloed, drops to 0.15.
                                            // The cursor cell, the selection and playback each
                                            // restore 1.0, but the background stays dimmed at 0.2.
                                            float brightnessMult = 0.8f;

                                            if (songChannel.IsMuted || (game.MasterSong.Channels.Any(x => x.IsSolo) && !songChannel.IsSolo))
                                            {
                                                brightnessMult = 0.15f;
                                                brightness = 0.2f;
                                            }

                                            if (wrappedX == CursX && channelY == CursY)
                                            {
                                                brightnessMult = 1.0f;
                                            }

                                            if (wrappedX >= SelectStart.X && wrappedX <= SelectEnd.X)
                                            {
                                                if (channelY >= SelectStart.Y && channelY <= SelectEnd.Y)
                                                {
                                                    brightnessMult = 1.0f;
                                                }
                                            }

                                            if (Mode == SequencerMode.PlayBack)
                                            {
                                                brightnessMult = 1.0f;
                                            }


                                            spriteBatch.Draw(game.pixel, cursorSelectedAreaRectangle, col * 0.2f * brightness);
                                            // The waveform image holds four slices side by side,
                                            // and block.Slice picks one quarter. For example, an
                                            // 800-px-wide image with Slice 2 uses source X 400 and
                                            // width 200.
                                            spriteBatch.Draw(outLoop.HighResolutionWaveImage, cursorSelectedAreaRectangle, new Rectangle(outLoop.HighResolutionWaveImage.Width / 4 * (block.Slice), 0, outLoop.HighResolutionWaveImage.Width / 4, outLoop.HighResolutionWaveImage.Height), col * brightnessMult);
                                            // Draw divider
                                            spriteBatch.DrawLine(new Vector2(cursorSelectedAreaRectangle.X, cursorSelectedAreaRectangle.Y), new Vector2(cursorSelectedAreaRectangle.X, cursorSelectedAreaRectangle.Y + cursorSelectedAreaRectangle.Height), Color.White * 0.2f);
                                            // Draw quarter helpers
                                            spriteBatch.Draw(game.pixel, new Rectangle((int)(cursorSelectedAreaRectangle.X + (horizontalSliceFullWidth / 4f) * (1)), cursorSelectedAreaRectangle.Y, (int)(horizontalSliceFullWidth / 4f), cursorSelectedAreaRectangle.Height), Color.White * 0.02f);
                                            // The second and fourth quarters get a faint white
                                            // shade, so the four beats inside a column can be told
                                            // apart.
                                            spriteBatch.Draw(game.pixel, new Rectangle((int)(cursorSelectedAreaRectangle.X + (horizontalSliceFullWidth / 4f) * (3)), cursorSelectedAreaRectangle.Y, (int)(horizontalSliceFullWidth / 4f), cursorSelectedAreaRectangle.Height), Color.White * 0.02f);
                                            // Draw right divider
                                            spriteBatch.DrawLine(new Vector2(cursorSelectedAreaRectangle.X + cursorSelectedAreaRectangle.Width, cursorSelectedAreaRectangle.Y), new Vector2(cursorSelectedAreaRectangle.X + cursorSelectedAreaRectangle.Width, cursorSelectedAreaRectangle.Y + cursorSelectedAreaRectangle.Height), Color.White * 0.2f);

                                            // Slice numbers are shown 1-based, so Slice 0 reads as
                                            // 1.
                                            if (game.Settings.ShowSliceNumbers)
                                            {
                                                spriteBatch.spriteBatch.DrawString(game.Assets.esfont, (block.Slice + 1).ToString(), new Vector2(cursorSelectedAreaRectangle.X + 4, cursorSelectedAreaRectangle.Y + cursorSelectedAreaRectangle.Height - 17), Color.White * 0.7f, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                            }
                                        }
                                    }
                                }
                            }


                            if (Mode == SequencerMode.TriggerFxEditor)
                            {
                                // The area of the actual loop
                                if (block != null)
                                {
                                    // Draw the time vertically (and add FX)
                                    int eachWidth = (int)(cursorSelectedAreaRectangle.Width * 0.25f);
                                    // A block always has four sub-slices here, each a quarter of
                                    // the cell wide, and each can carry its own stack of effects.
                                    for (int i = 0; i < 4; i++)
                                    {
                                        SliceModel slice = block.SliceModel[i];

                                        if (slice.TriggerFx.Count > 0)
                                        {
                                            int effectX = cursorSelectedAreaRectangle.X + (i * eachWidth);
                                            // The effects on a sub-slice share the row height
                                            // equally. For example, a 90-px row with 3 effects
                                            // gives 30 px each, stacked from the top.
                                            int effectHeight = cursorSelectedAreaRectangle.Height / slice.TriggerFx.Count;
                                            int effectY = 0;
                                            int count = 0;
                                            foreach (TriggerFXData fxd in slice.TriggerFx)
                                            {
                                                Rectangle effectSliceRect = new Rectangle(effectX, effectY + cursorSelectedAreaRectangle.Y, eachWidth, effectHeight);
                                                Color outFXColor = new Color(25, 229, 36);

                                                // The colour is green by default, yellow for pitch
                                                // effects and blue for time effects. The effect is
                                                // looked up by fxd.Id in EffectsLib.
                                                switch (game.TriggerFXManager.EffectsLib[fxd.Id].Category)
                                                {
                                                    case TriggerFX.TriggerFXCategory.Pitch:
                                                        outFXColor = new Color(229, 220, 25);
                                                        break;

                                                    case TriggerFX.TriggerFXCategory.Time:
                                                        outFXColor = new Color(86, 168, 255);
                                                        break;
                                                    default:
                                                        break;
                                                }

                                                // A dark underlay first, then a tinted fill and two
                                                // outlines, keep the effect readable over the
                                                // waveform.
                                                spriteBatch.Draw(game.pixel, effectSliceRect, Color.Black * 0.75f);
                                                spriteBatch.Draw(game.pixel, effectSliceRect, outFXColor * 0.5f);
                                                spriteBatch.DrawBox(new Rectangle(effectSliceRect.X + 1, effectSliceRect.Y + 1, effectSliceRect.Width - 2, effectSliceRect.Height - 2), outFXColor);
                                                spriteBatch.DrawBox(effectSliceRect, outFXColor * 0.75f);
                                                spriteBatch.spriteBatch.DrawString(game.Assets.esfont, game.TriggerFXManager.EffectsLib[fxd.Id].TLA, new Vector2(effectSliceRect.X + 4, effectSliceRect.Y + 5), outFXColor, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                                // A second text line only fits when each effect is
                                                // taller than 35 px, so it is hidden when many
                                                // effects share a slice or the zoom is small.
                                                if (effectSliceRect.Height > 35)
                                                {
                                                    string outText = string.Empty;
                                                    // Parameters always show a sign. For example, 3
                                                    // shows as +3 and -2 stays -2. The TNDN effect shows
                                                    // a minus before its parameter instead.
                                                    if (game.TriggerFXManager.EffectsLib[fxd.Id].SupportsParams)
                                                    {
                                                        outText = fxd.Param.ToString();
                                                        if (!outText.StartsWith("-"))
                                                        {
                                                            outText = "+" + outText;
                                                        }

                                                        if (game.TriggerFXManager.EffectsLib[fxd.Id].TLA == "TNDN")
                                                        {
                                                            outText = "-" + fxd.Param.ToString();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Effects without parameters show a fixed second
                                                        // label from the library.
                                                        outText = game.TriggerFXManager.EffectsLib[fxd.Id].TLALine2;
                                                    }

                                                    spriteBatch.spriteBatch.DrawString(game.Assets.esfont, outText, new Vector2(effectSliceRect.X + 4, effectSliceRect.Y + 20), outFXColor, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                                }

                                                // On the cursor's sub-slice, every effect except the
                                                // one at TriggerFxYCursor is darkened, so the
                                                // selected effect stands out.
                                                if (CursX == wrappedX && CursY == channelY)
                                                {
                                                    if (cursXSubPos == i)
                                                    {
                                                        if (TriggerFxYCursor != count)
                                                        {
                                                            spriteBatch.Draw(game.pixel, effectSliceRect, Color.Black * 0.75f);
                                                        }
                                                    }
                                                }

                                                // effectY and count move together, so count is the
                                                // stack index that TriggerFxYCursor is compared
                                                // with.
                                                effectY += effectHeight;

                                                count++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Incremented for every channel, drawn or not, so row numbers stay tied to song
                // channel indexes.
                channelY++;
            }


            // Draw the row labels
            if (game.Settings.ShowLoopNames)
            {
                // Loop name labels are drawn over the blocks only when the setting is on.
                DrawLabels(game, startDrawingFromColumn, channelHeightWithZoom, lineThickness, horizontalSliceFullWidth, horizontalScrollOffset, channelHeightWithZoomHalfInt);
            }



            // Draw the selection area (yellow)
            DrawAutomationSelection(game, channelHeightWithZoom, lineThickness, startDrawingFromColumn, horizontalSliceFullWidth, horizontalScrollOffset);

            // Draw automation values while in playback mode
            if (game.Settings.ShowAutomationInPlayback)
            {
                // In playback all four automation lanes are drawn when the setting is on. The
                // automation editor instead draws only CurrentAutomationEdit further down.
                if (Mode == SequencerMode.PlayBack)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        DrawAutomationLines(game, channelHeightWithZoom, lineThickness, startDrawingFromColumn, horizontalSliceFullWidth, horizontalScrollOffset, i);
                    }
                }
            }


            // Draw Cursors
            if (Mode == SequencerMode.LoopEditor)
            {
                // The cursor cell is inset by 1 px on each side and also shifts by scrollOffset,
                // so it moves with the middle-button offset.
                cursorRectangle = new Rectangle((int)(horizontalScrollOffset + (highLightX * horizontalSliceFullWidth)) + 1 - (int)scrollOffset, (int)(headerSize + (channelHeightWithZoom + lineThickness) * highLightY) + 1, (int)horizontalSliceFullWidth - 2, (int)(channelHeightWithZoom - 2));
                spriteBatch.Draw(game.pixel, cursorRectangle, Color.White * 0.25f);
                spriteBatch.DrawBox(cursorRectangle, Color.DarkGray * 0.5f);
                spriteBatch.DrawBox(new Rectangle(cursorRectangle.X + 1, cursorRectangle.Y + 1, cursorRectangle.Width - 2, cursorRectangle.Height - 2), Color.DarkGray * 0.5f);

                // Mouse Hover
                if (MouseCursX > -1 && drawMouseCursor)
                {
                    // The mouse hover cell uses the same inset geometry as the keyboard cursor, in
                    // purple.
                    Rectangle mouseCursorRectangle = new Rectangle((int)(horizontalScrollOffset + ((MouseCursX - XScrollOffset) * horizontalSliceFullWidth)) + 1 - (int)scrollOffset, (int)(headerSize + (channelHeightWithZoom + lineThickness) * (MouseCursY - YScrollOffset)) + 1, (int)horizontalSliceFullWidth - 2, (int)(channelHeightWithZoom - 2));
                    spriteBatch.Draw(game.pixel, mouseCursorRectangle, Color.Purple * 0.25f);
                }
            }

            // @ HORIZONTAL TRIGGER FX
            if (Mode == SequencerMode.TriggerFxEditor)
            {
                // Cursors
                BlockData block = game.MasterSong.SafeGetBlock(CursX, CursY);
                // By default the trigger cursor covers the whole row height of one quarter-column.
                int cursorHeight = (int)channelHeightWithZoom;
                int cursorOffsetY = 0;
                if (block != null)
                {
                    // The sub-position must be 0 to 3 before it indexes the four SliceModel
                    // entries.
                    if (cursXSubPos > -1 && cursXSubPos < 4)
                    {
                        SliceModel smodel = block.SliceModel[cursXSubPos];
                        if (smodel.TriggerFx != null)
                        {
                            if (smodel.TriggerFx.Count > 0)
                            {
                                // With effects present, the cursor shrinks to one effect's height
                                // and moves down to the selected one. For example, 90 px with 3
                                // effects and cursor 2 gives a 30-px cursor at offset 60.
                                cursorHeight = (int)(channelHeightWithZoom / smodel.TriggerFx.Count);
                                cursorOffsetY = cursorHeight * TriggerFxYCursor;
                            }

                            // A cursor one past the last effect is shown as an 8-px strip ending
                            // at the next row's top. For example, a 90-px row gives an offset of
                            // 86 and a strip from 86 to 94.
                            if (this.TriggerFxYCursor == smodel.TriggerFx.Count && smodel.TriggerFx.Count > 0)
                            {
                                cursorHeight = 8;
                                cursorOffsetY = (int)(channelHeightWithZoom + lineThickness - 8);
                            }
                        }
                    }
                }

                // The cursor is a quarter-column wide and moves right by cursXSubPos quarters. It
                // does not subtract scrollOffset.
                cursorRectangle = new Rectangle((int)(horizontalScrollOffset + (highLightX * horizontalSliceFullWidth) + (int)(cursXSubPos * (horizontalSliceFullWidth / 4f)) + 1), (int)(headerSize + (channelHeightWithZoom + lineThickness) * highLightY + cursorOffsetY), (int)(horizontalSliceFullWidth - 2) / 4, cursorHeight);
                spriteBatch.Draw(game.pixel, cursorRectangle, Color.White * 0.15f);
                spriteBatch.DrawBox(cursorRectangle, Color.Cyan * 0.75f);
                spriteBatch.DrawBox(new Rectangle(cursorRectangle.X + 1, cursorRectangle.Y + 1, cursorRectangle.Width - 2, cursorRectangle.Height - 2), Color.Cyan * 0.5f);

                // Mouse
                block = game.MasterSong.SafeGetBlock(MouseCursX, MouseCursY);
                cursorHeight = (int)channelHeightWithZoom;
                cursorOffsetY = 0;
                if (block != null)
                {
                    if (MouseCursXSub > -1 && MouseCursXSub < 4)
                    {
                        SliceModel smodel = block.SliceModel[MouseCursXSub];
                        if (smodel.TriggerFx != null)
                        {
                            if (smodel.TriggerFx.Count > 0)
                            {
                                cursorHeight = (int)(channelHeightWithZoom / smodel.TriggerFx.Count);
                                cursorOffsetY = cursorHeight * MouseTriggerFxYCursor;
                            }

                            if (MouseTriggerFxYCursor == smodel.TriggerFx.Count && smodel.TriggerFx.Count > 0)
                            {
                                cursorHeight = 8;
                                cursorOffsetY = (int)(channelHeightWithZoom + lineThickness - 8);
                            }
                        }
                    }
                }

                // channelHeaderWidthZoom is the same value as horizontalScrollOffset, so both
                // cursors line up on the same grid.
                cursorRectangle = new Rectangle((int)(channelHeaderWidthZoom + ((MouseCursX - XScrollOffset) * horizontalSliceFullWidth) + (int)(MouseCursXSub * (horizontalSliceFullWidth / 4f)) + 1), (int)(headerSize + (MouseCursY - YScrollOffset) * (channelHeightWithZoom + lineThickness) + cursorOffsetY), (int)(horizontalSliceFullWidth - 2) / 4, cursorHeight);
                spriteBatch.Draw(game.pixel, cursorRectangle, Color.White * 0.15f);
                spriteBatch.DrawBox(cursorRectangle, Color.Purple * 0.75f);
                spriteBatch.DrawBox(new Rectangle(cursorRectangle.X + 1, cursorRectangle.Y + 1, cursorRectangle.Width - 2, cursorRectangle.Height - 2), Color.Purple * 0.5f);
            }


            // Global automation editor.
            // We do not seperate them, as you'd want to in some cases be able to do functions spanning this area.
            if (Mode == SequencerMode.AutomationEditor)
            {
                // The cursor marks that shows the selection area (on two lines at the middle)

                if (!MouseMode)
                {
                    // With the keyboard, both selection ends get markers: blue at the start and
                    // red at the end.
                    if (AutomationSelectStart != null && AutomationSelectEnd != null)
                    {
                        Rectangle outRect = GetAutomationCursorRect(AutomationSelectStart.X - XScrollOffset, AutomationSelectStart.Xsub, AutomationSelectStart.Y - YScrollOffset, horizontalScrollOffset, horizontalSliceFullWidth, channelHeightWithZoom, lineThickness);
                        spriteBatch.Draw(assets.AutomationCursor, outRect, Color.Blue);

                        Rectangle outRect3 = GetAutomationCursorRect(AutomationSelectEnd.X - XScrollOffset, AutomationSelectEnd.Xsub, AutomationSelectEnd.Y - YScrollOffset, horizontalScrollOffset, horizontalSliceFullWidth, channelHeightWithZoom, lineThickness);
                        spriteBatch.Draw(assets.AutomationCursor, outRect3, Color.Red);
                    }
                }


                // The keyboard cursor (purple) and the mouse cursor (pink) are both drawn in every
                // automation editor frame, whatever the mouse mode.
                Rectangle outRect2 = GetAutomationCursorRect(CursX - XScrollOffset, cursXSubPos, CursY - YScrollOffset, horizontalScrollOffset, horizontalSliceFullWidth, channelHeightWithZoom, lineThickness);
                spriteBatch.Draw(assets.AutomationCursor, outRect2, Color.Purple);

                Rectangle outRect4 = GetAutomationCursorRect(MouseCursX - XScrollOffset, MouseCursXSub, MouseCursY - YScrollOffset, horizontalScrollOffset, horizontalSliceFullWidth, channelHeightWithZoom, lineThickness);
                spriteBatch.Draw(assets.AutomationCursor, outRect4, Color.Pink);

                // Only the lane being edited is drawn here, on top of the cursors.
                DrawAutomationLines(game, channelHeightWithZoom, lineThickness, startDrawingFromColumn, horizontalSliceFullWidth, horizontalScrollOffset, CurrentAutomationEdit);



                // Draw area drag thing (as it is above the major rendering, it'll render under)
                if (Mode == SequencerMode.AutomationEditor)
                {
                    // In mouse mode the selection gets a draggable slider at each end, which shows
                    // that end's automation value.
                    if (AutomationSelectStart != null && AutomationSelectEnd != null)
                    {
                        var AutomationSelectEndDrawWidth = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
                        var cursorSelectedAreaRectangle = new Rectangle((int)(horizontalScrollOffset + (AutomationSelectStart.X - XScrollOffset) * horizontalSliceFullWidth + (int)(AutomationSelectStart.Xsub * (horizontalSliceFullWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (channelHeightWithZoom + lineThickness))), (int)(horizontalSliceFullWidth / 4f * AutomationSelectEndDrawWidth), (int)channelHeightWithZoom);

                        //StartColor
                        if (AutomationSelectStart.Y < game.MasterSong.OrderedChannels.Count)
                        {
                            var outType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => (x.Name.ToLower() == game.MasterSong.OrderedChannels[AutomationSelectStart.Y]?.ChannelFormat?.ToLower()));

                            if (outType != null)
                            {
                                if(MouseMode)
                                {
                                    // The left slider sits 32 px before the selection but is never
                                    // pushed under the channel headers.
                                    int minXScrollRect = cursorSelectedAreaRectangle.X - 32;
                                    if(minXScrollRect < channelHeaderWidthZoom)
                                    {
                                        minXScrollRect = (int)channelHeaderWidthZoom;
                                    }

                                    // The right slider starts at the selection's right edge. If
                                    // that edge is past rightEdge, the slider is pulled back to
                                    // lie fully on screen.
                                    int maxXScrollRect = cursorSelectedAreaRectangle.Right;
                                    if (maxXScrollRect > game.rightEdge)
                                    {
                                        maxXScrollRect = game.rightEdge - 32;

                                    }

                                    leftAutomationSliderRect = new Rectangle(minXScrollRect, cursorSelectedAreaRectangle.Y, 32, cursorSelectedAreaRectangle.Height);
                                    rightAutomationSliderRect = new Rectangle(maxXScrollRect, cursorSelectedAreaRectangle.Y, 32, cursorSelectedAreaRectangle.Height);

                                    if (!dragAreaMode)
                                    {
                                        spriteBatch.Draw(game.pixel, leftAutomationSliderRect, assets.AutoLineColor[CurrentAutomationEdit] * (hoveringLeftAutomation ? 0.95f : 0.5f));
                                        spriteBatch.DrawBox(leftAutomationSliderRect, Color.White * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        // The value is flipped so that 1 draws at the top. For
                                        // example, Start 0.25 in a 90-px slider puts the marker at
                                        // 0.75 × 90 = 67 px down.
                                        float tryAutomation = 1.0f - GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;
                                        float tryAmpAutomation = (GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart);

                                        // The amplitude bar grows up from the slider's bottom. For
                                        // example, AmpStart 0.5 in 90 px gives a 45-px bar.
                                        int tryHeight = (int)(leftAutomationSliderRect.Height * tryAmpAutomation);
                                        spriteBatch.Draw(game.pixel, new Rectangle(leftAutomationSliderRect.X + 4, leftAutomationSliderRect.Bottom - tryHeight, 24, (int)(leftAutomationSliderRect.Height * tryAmpAutomation)), Color.Purple * (hoveringLeftAutomation ? 0.95f : 0.5f));
                                        spriteBatch.Draw(game.pixel, new Rectangle(leftAutomationSliderRect.X, leftAutomationSliderRect.Y + (int)(leftAutomationSliderRect.Height * tryAutomation), 32, 2), Color.White * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        spriteBatch.Draw(game.pixel, rightAutomationSliderRect, assets.AutoLineColor[CurrentAutomationEdit] * (hoveringRightAutomation ? 0.95f : 0.5f));
                                        spriteBatch.DrawBox(rightAutomationSliderRect, Color.White * (hoveringRightAutomation ? 0.95f : 0.5f));

                                        // VirtualizedX - 1 is the last quarter inside the
                                        // selection, because End itself lies outside the drawn
                                        // width. That quarter's End and AmpEnd feed the right
                                        // slider.
                                        float tryAutomation2 = 1.0f - GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;
                                        float tryAmpAutomation2 = (GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd);

                                        spriteBatch.Draw(game.pixel, new Rectangle(rightAutomationSliderRect.X + 4, rightAutomationSliderRect.Bottom - (int)(rightAutomationSliderRect.Height * tryAmpAutomation2), 24, (int)(rightAutomationSliderRect.Height * tryAmpAutomation2)), Color.Purple * (hoveringRightAutomation ? 0.95f : 0.5f));
                                        spriteBatch.Draw(game.pixel, new Rectangle(rightAutomationSliderRect.X, rightAutomationSliderRect.Y + (int)(rightAutomationSliderRect.Height * tryAutomation2), 32, 2), Color.White * (hoveringRightAutomation ? 0.95f : 0.5f));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Playback line
            if (Mode == SequencerMode.PlayBack)
            {
                // A 3-px red line centred on playLineX, running the full screen height over the
                // header too.
                spriteBatch.Draw(game.pixel, new Rectangle(playLineX - 1, 0, 3, game.bottomEdge), Color.Red);
            }

            // Headers, volume markers and the status bar are drawn last, so they cover any grid
            // content that runs under them.
            DrawChannelHeaders(game, channelHeightWithZoom, channelHeaderWidthZoom, lineThickness);
            DrawVolumeMarkers(game, startDrawingFromColumn, channelHeightWithZoom, lineThickness, horizontalSliceFullWidth, horizontalScrollOffset, channelHeightWithZoomHalfInt);
            DrawStatusBar(game);
        }
    }
}
