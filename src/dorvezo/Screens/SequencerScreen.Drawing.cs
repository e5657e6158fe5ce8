/*
 * Draws the sequencer's overlays and side panels: a dimmed selection box in the automation and
 * trigger-FX editors, the bottom status bar, automation curves for each channel row, and the
 * channel header column with names, mixer level, mouse buttons or controller hints, and playback
 * peak meters. Each method maps channel row y to screen y as headerSize + (y - YScrollOffset) *
 * (channel height + gap), and draws only rows YScrollOffset through YScrollOffset +
 * numberOfVisibleChannels - 1. All drawing goes through the shared spriteBatch. During playback,
 * DrawChannelHeaders also writes peak decay values back onto each channel, so every frame it draws
 * also moves the meter falloff forward.
 */
using dorvezo.Helpers;
using MNCExtend;
using MoreLinq;
using MoreLinq.Extensions;
using dorvezo.NGPackStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xbox360Game4;
using selbevex;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Draws the selection only while ShowAutomationSelect is set in the automation or
        /// trigger-FX editor. Its screen X comes from the XScrollOffset field, and the
        /// xScrollOffsetForDraw argument is not read. Example: xOffset 100, Start.X 10,
        /// XScrollOffset 8, slice width 40, Xsub 2 gives X = 100 + 80 + 20 + 1 = 201; a
        /// VirtualizedX span of 6 gives width 10 * 6 = 60.
        /// </summary>
        private void DrawAutomationSelection(Game1 game, float actualChannelHeight, float channelGap, int xScrollOffsetForDraw, float actualSliceWidth, float xOffset)
        {
            if (Mode == SequencerMode.AutomationEditor || Mode == SequencerMode.TriggerFxEditor)
            {
                if (ShowAutomationSelect)
                {
                    //firstly get the packed positions, then convert it into screen space, then draw them.

                    int widthMultiplier = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

                    // In the automation editor the selection is one row tall. In the trigger-FX
                    // editor it covers Start.Y through End.Y inclusive, so Start.Y 2 and End.Y 4
                    // give three rows.
                    int heightMultiplier = 1;
                    if (Mode == SequencerMode.TriggerFxEditor)
                    {
                        heightMultiplier = (AutomationSelectEnd.Y+1 - AutomationSelectStart.Y);
                    }

                    // X starts at the grid's left edge xOffset, moves by whole slices from the scroll
                    // offset, then by quarter slices for the sub-offset. Width is the count of
                    // quarter slices between start and end, so equal start and end draws nothing.
                    Rectangle selectionDrawRectangle = new Rectangle((int)(xOffset + (AutomationSelectStart.X - XScrollOffset) * actualSliceWidth + (int)((AutomationSelectStart.Xsub)* (actualSliceWidth / 4f)) + 1), (int)(headerSize + (AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap)), (int)((actualSliceWidth / 4f) * widthMultiplier),  (int)((actualChannelHeight + channelGap) * heightMultiplier));
                   

                    // These four strips tile everything below the header except the selection: one
                    // left of it, one right of it, and one above and one below it within its own
                    // columns. Painting them half black leaves only the selection undimmed.
                    Rectangle topRectangle = new Rectangle(0,(int)headerSize,selectionDrawRectangle.X,game.bottomEdge);
                    Rectangle rightRectangle = new Rectangle(selectionDrawRectangle.Right, (int)headerSize, game.rightEdge - selectionDrawRectangle.Right, game.bottomEdge);
                    Rectangle middleTopRectangle = new Rectangle(selectionDrawRectangle.X, (int)headerSize, selectionDrawRectangle.Width, selectionDrawRectangle.Y - (int)headerSize);
                    Rectangle middleBottomRectangle = new Rectangle(selectionDrawRectangle.X, selectionDrawRectangle.Bottom, selectionDrawRectangle.Width, game.bottomEdge - selectionDrawRectangle.Bottom);

                    

                    // Only the automation editor dims the rest of the grid and fills the selection
                    // dark blue. The trigger-FX editor draws just a translucent gray box over the
                    // selection.
                    if (Mode != SequencerMode.TriggerFxEditor)
                    { 

                                spriteBatch.Draw(game.pixel, topRectangle, Color.Black * 0.5f);
                        spriteBatch.Draw(game.pixel, rightRectangle, Color.Black * 0.5f);
                        spriteBatch.Draw(game.pixel, middleTopRectangle, Color.Black * 0.5f);
                        spriteBatch.Draw(game.pixel, middleBottomRectangle, Color.Black * 0.5f);

                        spriteBatch.Draw(game.pixel, selectionDrawRectangle, Color.DarkBlue * 0.95f);
                    }
                    else
                    {
                        spriteBatch.Draw(game.pixel, selectionDrawRectangle, Color.Gray * 0.5f);
                    }
                }
            }
        } 



        /// <summary>
        /// Fills a 30-pixel bar at the bottom edge with a purple top line. Song details and, in the
        /// loop editor, cursor and loop details go on the left. The sign-in state goes on the
        /// right.
        /// </summary>
        public void DrawStatusBar(Game1 game)
        {
            // Nothing is drawn unless game, its song and the song length are all present.
            if (game?.MasterSong?.SongLengthTimeSpan == null) return;

            spriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 30), new Color(new Vector3(0.1f, 0.1f, 0.1f)));
            spriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 1), Color.Purple);
            // The length is formatted with "g" and only the text before the first '.' is kept, so
            // a fractional part such as ".5000000" in "0:03:25.5000000" is dropped.
            var status = $"{game.MasterSong.Name} - {game.MasterSong.Author} - BPM:{game.MasterSong.BPM} - {game.MasterSong.SongLengthTimeSpan.ToString("g").Split('.').First()} Mode: {Mode} ";
            // The cursor, the selection and the loop under the cursor are shown in the loop editor
            // only.
            if (Mode == SequencerMode.LoopEditor)
            {
                // The last pair is the inclusive selection size: start (2,0) and end (5,1) show
                // (4,2).
                status += $" C: {CursX}, {CursY} S: {(int)SelectStart.X},{(int)SelectStart.Y} > {(int)SelectEnd.X},{(int)SelectEnd.Y} ({(int)SelectEnd.X - SelectStart.X + 1},{(int)SelectEnd.Y - SelectStart.Y + 1})";

                var block = game.MasterSong.SafeGetBlock(CursX, CursY);
                if (block?.Pack != null && block.Loop != null)
                {
                    // The loop name is found through a chain of lookups: channel type by the
                    // cursor row's format (case-insensitive), then pack by id, then loop by id. If
                    // any step finds nothing the chain yields null and no loop text is added. The
                    // slice is shown 1-based.
                    var channelType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == game.MasterSong.OrderedChannels[CursY].ChannelFormat?.ToLower());
                    var pack = channelType?.Packs.FirstOrDefault(x => x.PackId == block.Pack);
                    var loop = pack?.Loops.FirstOrDefault(x => x.Id == block.Loop);
                    if (loop != null)
                    {
                        status += $" {loop.PackName} / {loop.Name} ({block.Slice + 1})";
                    }
                }
            }
            // Left empty when not signed in, so the right side of the bar shows nothing.
            string authenticationState = "";
            if(game.SelbevexCentral.Authenticated)
            {
                authenticationState = "Authenticated: "+ game.SelbevexCentral.UserName;
                if(game.SelbevexCentral.Online)
                {
                    authenticationState += " | Connected";
                }
                else
                {
                    authenticationState += " | OFFLINE";
                }
            }
            // In mouse mode the text moves 30 pixels right, clearing the 30x30 purple square drawn
            // at the bar's left corner.
            spriteBatch.DrawString(assets.esfont, status, new Vector2(5 + (MouseMode ? 30 : 0), game.bottomEdge - 27), Color.White);
            if (MouseMode)
            {
                Rectangle rec = new Rectangle(0, game.bottomEdge - 30, 30, 30);
                Color col = Color.Purple;
                spriteBatch.Draw(game.pixel, rec , col);
            }
            // The sign-in text is measured so its right end sits 5 pixels from the right edge.
            var size = assets.esfont.MeasureString(authenticationState);
            spriteBatch.DrawString(assets.esfont, authenticationState, new Vector2(game.rightEdge - 5 - size.X, game.bottomEdge - 27), Color.White);
        }

        /// <summary>
        /// Draws one automation curve per visible channel row for the given automationType. Points
        /// from every column are gathered into a single list and drawn once in that type's colour.
        /// automationType indexes both the five-slot cache and AutoLineColor, so it must lie within
        /// both.
        /// </summary>
        public void DrawAutomationLines(Game1 game, float actualChannelHeight, float channelGap, int xScrollOffsetForDraw, float actualSliceWidth, float xOffset, int automationType)
        {
            float lineAlpha = 1;
            if (Mode == SequencerMode.PlayBack) lineAlpha = .5f;

            // A fresh array on each call. Only the automationType slot is used, and it holds a
            // single default block that stands in for every empty cell during this call.
            SongData.BlockData[] cachedBlockDatas = new SongData.BlockData[5];

            int y = 0;
            foreach (var channel in game.MasterSong.OrderedChannels)
            {
                if (y >= YScrollOffset && y < YScrollOffset + numberOfVisibleChannels)
                {


                    float baseY = headerSize + (actualChannelHeight * (y - YScrollOffset)) + (channelGap * (y - YScrollOffset));
                   
                    int x = -1;

                    ColouredLinePointList points = new ColouredLinePointList();
                    // The loop runs from one column before the first visible column to two past
                    // the last one, so the curve continues past both edges. x starts at -1 and
                    // increases on every pass, including passes skipped for negative columns, so
                    // screen position stays tied to the loop count.
                    for (int playbackx = xScrollOffsetForDraw - 1; playbackx < (xScrollOffsetForDraw + numberOfVisibleColumns + 2); playbackx++)
                    {
                        if (playbackx >= 0)
                        {
                            int physicalx = playbackx;

                            if (Mode == SequencerMode.PlayBack)
                            {
                                // During playback the column wraps around the song, so drawing
                                // past the end repeats from the start. With SongLength 64, column
                                // 65 reads block 1.
                                physicalx = playbackx % game.MasterSong.SongLength;
                            }

                            // Adding 0.999999 before truncation rounds the width up, so a slice
                            // width of 40.3 gives 41 pixels.
                            Rectangle drawRect = new Rectangle((int)(xOffset + (x * actualSliceWidth) - scrollOffset), (int)baseY, (int)(actualSliceWidth + 0.999999f), (int)actualChannelHeight);

                            SongData.BlockData blockData = game.MasterSong.SafeGetBlock(physicalx, y);
                            bool createdCache = false;
                            // A cell with no block uses the shared default block. It is built once
                            // and stored in the cache only after its vertex data is computed, so
                            // later empty cells reuse the ready data.
                            if (blockData == null)
                            {
                                if (cachedBlockDatas[automationType] != null)
                                {
                                    blockData = cachedBlockDatas[automationType];
                                }
                                else
                                {
                                    blockData = new SongData.BlockData();
                                    createdCache = true;
                                }
                            }
                            // Vertex data is rebuilt lazily, and only when the block's flag says
                            // it is stale. The flag is then set so later frames skip the
                            // calculation.
                            if (!blockData.AutomationSystem[automationType].VertexValid)
                            {
                                blockData.AutomationSystem[automationType].AutomationPointData = Game1.GameShortCut.MasterSong.CalculateVertex(blockData, automationType);
                                blockData.AutomationSystem[automationType].VertexValid = true;
                            }
                            points.Points.AddRange(blockData.AutomationSystem[automationType].AutomationPoints.TranslatedPoints(drawRect).Points);
                            if (createdCache)
                            {
                                cachedBlockDatas[automationType] = blockData;
                            }

                        }
                        x++;
                    }

                    // Drawing once per row joins neighbouring columns' points into one continuous
                    // line.
                    points.Draw(spriteBatch, assets.AutoLineColor[automationType]);
                }

                y++;
            }
        }

        /// <summary>
        /// Draws the left header column for every visible channel, then the add-channel button and
        /// a separator line. RestartBatch is called both before and after the header drawing.
        /// </summary>
        private void DrawChannelHeaders(Game1 game, float actualChannelHeight, float channelHeaderActualSize, float channelGap)
        {
            RestartBatch();
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, (int)channelHeaderActualSize, game.bottomEdge), Color.Black);

            

            int y = 0;
            foreach (var songChannel in game.MasterSong.OrderedChannels)
            {
                // The cursor row is drawn at 0.9 opacity and every other row at 0.3.
                float transp = 0.3f;
                if (CursY == y)
                {
                    transp = 0.9f;
                }

                if (y >= YScrollOffset && y < YScrollOffset + numberOfVisibleChannels)
                {
                    // A channel with no format uses the type named exactly "Master". First throws
                    // if storage has no such type.
                    var channelType = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                    if (songChannel.ChannelFormat != null)
                    {
                        channelType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                    }
                    // A format that matches no channel type leaves channelType null, and the whole
                    // header for that row is skipped, meters included.
                    if (channelType != null)
                    {
                        float baseY = headerSize + (actualChannelHeight * (y - YScrollOffset)) + (channelGap * (y - YScrollOffset));
                        float rectWidth = channelHeaderActualSize;
                        // The meter strip is 18 units wide, scaled by the ratio of actual to
                        // nominal header width. Example: nominal 120 and actual 60 give 9 pixels.
                        float volRecWidth = 18 / (channelHeaderWidth / channelHeaderActualSize);
                        Rectangle outline = new Rectangle(0, (int)baseY, (int)rectWidth, (int)actualChannelHeight);
                        Color bg = channelType.Color;
                        Rectangle backRectangle = new Rectangle(outline.X, outline.Y, (int)(outline.Width - volRecWidth), outline.Height);
                        
                        spriteBatch.Draw(game.pixel, backRectangle, Color.Black);

                        // The type colour is laid over black. It is halved on the cursor row while
                        // the mouse is over the headers.
                        if (!mouseOverHeaders || CursY != y)
                        {
                            spriteBatch.Draw(game.pixel, backRectangle, bg * 0.75f * transp);
                        }
                        else
                        {
                            spriteBatch.Draw(game.pixel, backRectangle, bg * 0.75f * transp * 0.5f);
                        }

                        string display = channelType.PrettyNameName;
                        // Every row except the cursor row always shows its name. The cursor row
                        // shows its name only when neither mixer mode nor mouse hover is active,
                        // since the filter values and buttons take that space instead.
                        if ((!InMixerMode && !mouseOverHeaders) || CursY != y)
                        {
                            if (display != "Master")
                            {
                                // A name such as "Drums / Kick" is drawn as "Kick" in larger text
                                // near the top, with "Drums" smaller beneath it.
                                var lastBit = display.Split('/').Last().Trim();
                                var firstBit = display.Split('/').First().Trim();
                                spriteBatch.DrawString(assets.esfont, lastBit, new Vector2(outline.X + 5, outline.Y + (outline.Height * 0.05f)), bg, Color.Black * 0.85f, 0, Vector2.Zero, new Vector2(.75f * VerticalZoom, .75f * VerticalZoom), SpriteEffects.None, 1);
                                spriteBatch.DrawString(assets.esfont, firstBit, new Vector2(outline.X + 5, outline.Y + (outline.Height * 0.3f)), bg, Color.Black * 0.85f, 0, Vector2.Zero, new Vector2((.65f* VerticalZoom), (.65f* VerticalZoom)), SpriteEffects.None, 1);
                            }
                            else
                            {
                                spriteBatch.DrawString(assets.esfont, "Master", new Vector2(outline.X + 5, outline.Y + (outline.Height * 0.05f)), bg, Color.Black * 0.85f, 0, Vector2.Zero, new Vector2(.75f* VerticalZoom, .75f* VerticalZoom), SpriteEffects.None, 1);
                            }


                        }
                        var baseRec = new Rectangle(backRectangle.X + backRectangle.Width, backRectangle.Y, (int)volRecWidth, backRectangle.Height);
                        spriteBatch.Draw(game.pixel, baseRec, Color.Black);
                        spriteBatch.Draw(game.pixel, baseRec, channelType.Color * 0.15f);
                        // In mixer mode the strip fills from the bottom in proportion to Mixer.
                        // Example: a height of 60 and Mixer 0.75 give a fill starting 15 pixels
                        // down and 45 pixels tall.
                        if (InMixerMode)
                        {
                            spriteBatch.Draw(game.pixel, new Rectangle(baseRec.X, baseRec.Y + (int)(baseRec.Height - baseRec.Height * songChannel.Mixer), baseRec.Width, (int)(baseRec.Height * songChannel.Mixer)), Color.Green * 0.5f * transp);
                        }

                        // The 1-pixel mixer level mark is drawn in every mode, not only in mixer
                        // mode.
                        spriteBatch.Draw(game.pixel, new Rectangle(baseRec.X, baseRec.Y + (int)(baseRec.Height - baseRec.Height * songChannel.Mixer), baseRec.Width, 1), Color.White * transp);

                        // These two lines run across the whole screen width at the row's top and
                        // bottom, not just across the header.
                        spriteBatch.DrawLine(new Vector2(0, baseY), new Vector2(game.rightEdge, baseY), Color.White * 0.25f);
                        spriteBatch.DrawLine(new Vector2(0, baseY + actualChannelHeight), new Vector2(game.rightEdge, baseY + actualChannelHeight), Color.White * 0.15f);

                        // An active mute or solo draws its label at full strength; an inactive one
                        // draws it at 0.2.
                        var muteT = songChannel.IsMuted ? 1.0f : 0.2f;
                        var soloT = songChannel.IsSolo ? 1.0f : 0.2f;

                        // The rectangles always belong to the cursor row. They are used only while
                        // drawing that row.
                        var cur = GetChannelHeaderRectangles(CursY);
                        if ((InMixerMode || mouseOverHeaders) && CursY == y)
                        {
                            // Each mouse button is drawn black first, then overlaid green when
                            // hovered or translucent white otherwise. The master channel gets no
                            // mute or solo buttons.
                            if (mouseOverHeaders)
                            {

                                if(!songChannel.IsMaster)
                                {
                                    spriteBatch.Draw(game.pixel, cur.MuteRectangle, Color.Black);
                                    spriteBatch.Draw(game.pixel, cur.MuteRectangle, (hoveringMute) ? Color.Green * 0.7f : Color.White * 0.5f);

                                    spriteBatch.Draw(game.pixel, cur.SoloRectangle, Color.Black);
                                    spriteBatch.Draw(game.pixel, cur.SoloRectangle, (hoveringSolo) ? Color.Green * 0.7f : Color.White * 0.5f);
                                }
                                if (hoveringVolume)
                                    spriteBatch.Draw(game.pixel, cur.VolumeRectangle, Color.Green * 0.5f);
                                spriteBatch.Draw(game.pixel, cur.BlueRectangle, Color.Black);
                                spriteBatch.Draw(game.pixel, cur.BlueRectangle, (hoveringBlue) ? Color.Green * 0.7f : Color.White * 0.5f);

                                spriteBatch.Draw(game.pixel, cur.RedRectangle, Color.Black);
                                spriteBatch.Draw(game.pixel, cur.RedRectangle, (hoveringRed) ? Color.Green * 0.7f : Color.White * 0.5f);

          

                            }
                            else
                            {

                                // Without the mouse, mixer mode shows controller button glyphs
                                // instead. A and Y sit beside mute and solo, and X and B sit
                                // beside the two filter values. Offsets and scale follow
                                // VerticalZoom.
                                if (!songChannel.IsMaster)
                                {
                                    spriteBatch.Draw(assets.XboxButtons, new Vector2(outline.X + (2 *VerticalZoom), outline.Y + (42.5f* VerticalZoom)), XboxButtons.GetSource(XboxButtons.ButtonTypes.AButton), Color.White, 0.0f, Vector2.Zero, 0.18f* VerticalZoom, SpriteEffects.None, 1.0f);
                                    spriteBatch.Draw(assets.XboxButtons, new Vector2(outline.X + (70 * VerticalZoom), outline.Y + (42.5f * VerticalZoom)), XboxButtons.GetSource(XboxButtons.ButtonTypes.YButton), Color.White, 0.0f, Vector2.Zero, 0.18f * VerticalZoom, SpriteEffects.None, 1.0f);
                                }
                                spriteBatch.Draw(assets.XboxButtons, new Vector2(outline.X + (2 * VerticalZoom), outline.Y + (2.5f * VerticalZoom)), XboxButtons.GetSource(XboxButtons.ButtonTypes.XButton), Color.White, 0.0f, Vector2.Zero, 0.18f * VerticalZoom, SpriteEffects.None, 1.0f);
                                spriteBatch.Draw(assets.XboxButtons, new Vector2(outline.X + (2 * VerticalZoom), outline.Y + (22.5f * VerticalZoom)), XboxButtons.GetSource(XboxButtons.ButtonTypes.BButton), Color.White, 0.0f, Vector2.Zero, 0.18f * VerticalZoom, SpriteEffects.None, 1.0f);
                            }
                        }
                        // Mute and solo labels appear on the cursor row of any non-master channel,
                        // whatever the mode.
                        if (!songChannel.IsMaster)
                        {
                            if (CursY == y)
                            {
                                spriteBatch.DrawString(assets.esfont, "mute", new Vector2(outline.X + (20 * VerticalZoom), outline.Y + (45 * VerticalZoom)), Color.Red * muteT, Color.Black * 0.25f * muteT, 0, Vector2.Zero, new Vector2(.6f* VerticalZoom, .6f* VerticalZoom), SpriteEffects.None, 1);


                                spriteBatch.DrawString(assets.esfont, "solo", new Vector2(outline.X + (89 * VerticalZoom), outline.Y + (45 * VerticalZoom)), Color.Green * soloT, Color.Black * 0.25f * soloT, 0, Vector2.Zero, new Vector2(.6f* VerticalZoom, .6f* VerticalZoom), SpriteEffects.None, 1);
                            }
                        }


                        if (!game.MasterSong.OrderedChannels[y].IsMaster)
                        {
                            if (mouseOverHeaders && CursY == y)
                            {

                                spriteBatch.Draw(game.pixel, cur.CloseRectangle, Color.Black);
                                spriteBatch.Draw(game.pixel, cur.CloseRectangle, (hoveringClose) ? Color.Red : Color.Red * 0.5f);


                                // The up button appears only from row 2 down, and only when the
                                // row above is not the master.
                                if (CursY > 1)
                                {
                                    if (!game.MasterSong.OrderedChannels[CursY - 1].IsMaster)
                                    {
                                        spriteBatch.Draw(game.pixel, cur.Up, Color.Black);
                                        spriteBatch.Draw(game.pixel, cur.Up, (hoveringUp) ? Color.Green * 0.7f : Color.White * 0.5f);
                                        spriteBatch.Draw(assets.SimpleArrow, cur.Up, null, Color.White, 0.0f, Vector2.Zero, SpriteEffects.None, 1.0f);
                                    }
                                }
                                // The down button is hidden on the last row. It reuses the arrow
                                // sprite flipped vertically.
                                if (CursY < game.MasterSong.Channels.Count-1)
                                {
   
                                    spriteBatch.Draw(game.pixel, cur.Down, Color.Black);
                                    spriteBatch.Draw(game.pixel, cur.Down, (hoveringDown) ? Color.Green * 0.7f : Color.White * 0.5f);
                                    spriteBatch.Draw(assets.SimpleArrow, cur.Down, null, Color.White, 0.0f, Vector2.Zero, SpriteEffects.FlipVertically, 1.0f);
               
                                }
                            }
                        }
                        


                        // The blue and red filter values are drawn where the name would be, which
                        // is why the name is hidden on this row in these modes.
                        if ((InMixerMode || mouseOverHeaders) && CursY == y)
                        {


                            spriteBatch.DrawString(assets.esfont, game.MasterSong.OrderedChannels[y].BlueFilter.ToString(), new Vector2(outline.X + (20 * VerticalZoom), outline.Y + (5 * VerticalZoom)), Color.Blue, Color.Black * 0.25f, 0, Vector2.Zero, new Vector2(.6f* VerticalZoom, .6f* VerticalZoom), SpriteEffects.None, 1);

                            spriteBatch.DrawString(assets.esfont, game.MasterSong.OrderedChannels[y].RedFilter.ToString(), new Vector2(outline.X + (20 * VerticalZoom), outline.Y + (25 * VerticalZoom)), Color.Red, Color.Black * 0.25f, 0, Vector2.Zero, new Vector2(.6f* VerticalZoom, .6f* VerticalZoom), SpriteEffects.None, 1);
                        }



                        if (game.AudioCore != null)
                        {
                            // Each frame the held peak shrinks to 99% of itself, so 0.8 becomes
                            // 0.792. It jumps back up whenever LeftPeak or RightPeak is higher,
                            // and that comparison runs before GetPeaks is called.
                            if (Mode == SequencerMode.PlayBack)
                            {
                                songChannel.LeftPeakDecay = MathHelper.Lerp(0, songChannel.LeftPeakDecay, 0.99f);
                                songChannel.RightPeakDecay = MathHelper.Lerp(0, songChannel.RightPeakDecay, 0.99f);

                                if (songChannel.LeftPeak > songChannel.LeftPeakDecay)
                                {
                                    songChannel.LeftPeakDecay = songChannel.LeftPeak;
                                }
                                if (songChannel.RightPeak > songChannel.RightPeakDecay)
                                {
                                    songChannel.RightPeakDecay = songChannel.RightPeak;
                                }

                                // The bars below use the peaks as they stand after GetPeaks for
                                // this channel.
                                game.AudioCore.GetPeaks(songChannel);
                                int leftPeakUnscaled = (int)(actualChannelHeight * songChannel.LeftPeak);
                                int rightPeakUnscaled = (int)(actualChannelHeight * songChannel.RightPeak);
                                int leftPeakUnscaledDecay = (int)((actualChannelHeight * songChannel.LeftPeakDecay));
                                int rightPeakUnscaledDecay = (int)((actualChannelHeight * songChannel.RightPeakDecay));

                                // Left and right channels each take half the strip and rise from
                                // the row's bottom. Colour runs from green at 0 to red at 1, so a
                                // peak of 0.25 gives (0.25, 0.75, 0).
                                spriteBatch.Draw(game.pixel, new Rectangle(outline.X + outline.Width - (int)volRecWidth, outline.Y + (int)actualChannelHeight - leftPeakUnscaled, (int)(volRecWidth / 2f), leftPeakUnscaled), new Color(songChannel.LeftPeak, 1.0f - songChannel.LeftPeak, 0));
                                spriteBatch.Draw(game.pixel, new Rectangle(outline.X + outline.Width - (int)((volRecWidth / 2f)), outline.Y + (int)actualChannelHeight - rightPeakUnscaled, (int)(volRecWidth / 2f), rightPeakUnscaled), new Color(songChannel.RightPeak, 1.0f - songChannel.RightPeak, 0));

                                // A 2-pixel marker at the decayed peak level, using the same
                                // green-to-red scale.
                                spriteBatch.Draw(game.pixel, new Rectangle(outline.X + outline.Width - (int)volRecWidth, outline.Y + (int)actualChannelHeight - leftPeakUnscaledDecay, (int)(volRecWidth / 2f), 2), new Color(songChannel.LeftPeakDecay, 1.0f - songChannel.LeftPeakDecay, 0));
                                spriteBatch.Draw(game.pixel, new Rectangle(outline.X + outline.Width - (int)((volRecWidth / 2f)), outline.Y + (int)actualChannelHeight - rightPeakUnscaledDecay, (int)(volRecWidth / 2f), 2), new Color(songChannel.RightPeakDecay, 1.0f - songChannel.RightPeakDecay, 0));
                            }
                        }
                    }
                }

                y++;
            }
            // The add button sits in the row slot just past the last channel. It is a square the
            // size of the channel height, centred in the header column, and drawn at full strength
            // only while hovered.
            if (showAddChannel)
            {
                float baseY = headerSize + (actualChannelHeight * (game.MasterSong.Channels.Count - YScrollOffset)) + (channelGap * (game.MasterSong.Channels.Count - YScrollOffset));
                Rectangle drawRectangle = new Rectangle((int)(channelHeaderActualSize / 2 - (actualChannelHeight / 2)), (int)baseY, (int)actualChannelHeight, (int)actualChannelHeight);
                spriteBatch.Draw(game.Assets.AddChannel, drawRectangle, Color.White * (hoveringAddChannel ? 1 : 0.5f));
            }


            // A 2-pixel black line at the header column's right edge.
            spriteBatch.Draw(game.pixel, new Rectangle((int)(channelHeaderActualSize) - 1, (int)headerSize, 2, game.bottomEdge), Color.Black);

            // Restarts the batch again, leaving it in a fresh state for whatever is drawn next.
            RestartBatch();
        }
    }
}
