/*
 * Holds one song's arrangement: its channels, the blocks placed on each channel's grid, and each
 * block's automation and trigger effects. It moves the song between disk and the running game as
 * JSON, which may be zipped through Funzip. Open and save go through file dialogs into LoadSong
 * and SaveSong, which read and write shared Game1 state. LoadSong makes the result game.MasterSong
 * only after every channel's format is found in pack storage, and SaveSong fills in blank metadata
 * and updates settings. Grid helpers address channels by their sorted Position order, and
 * CalculateVertex turns a block's four automation segments into 128 sampled points plus a drawable
 * line.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CSCore.DSP;
using dorvezo;
using dorvezo.Helpers;
using dorvezo.Screens;
using AudioEngine = dorvezo.AudioEngine;

namespace selbevex
{
    public class SongData
    {
        /// <summary>
        /// The JSON reader uses this constructor, so a loaded song takes its values only from the
        /// file plus initializers such as Normalize = true, and Channels stays null if the file has
        /// none.
        /// </summary>
        public SongData()
        {
        }
        public SongData(bool fresh)
        {
            // The master channel gets Position -1 so that OrderedChannels, which sorts by
            // Position, puts it ahead of channels left at the default 0 or above. Its
            // ChannelFormat "master" is what LoadSong skips when checking packs.
            Channels = new List<Channel> { new Channel { IsMaster = true, Position = -1, Blocks = new Dictionary<int, BlockData>(), ChannelFormat = "master" } };
            BPM = 98;
            Name = "Untitled";
            // The author falls back to a placeholder when no session is signed in. SaveSong later
            // replaces that same placeholder, compared without case, once a user is authenticated.
            if (Game1.GameShortCut?.SelbevexCentral != null && Game1.GameShortCut.SelbevexCentral.Authenticated)
            {
                Author = Game1.GameShortCut.SelbevexCentral.UserName;
            }
            else
            {
                Author = "Unknown Artist";
            }
            UID = Guid.NewGuid();
            LastModified = DateTime.Now;
            FFT = false;
            TimeStretch = false;
        }

        public Guid UID { get; set; }

        public string Folder { get; set; }

        /// <summary>
        /// Cancelling the dialog does nothing. Only a confirmed choice reaches LoadSong, which
        /// handles its own errors.
        /// </summary>
        public static void OpenSong(Game1 game)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = "Locate an selbevex song to open";
            fileDialog.Filter = "EEE files (*.eee)|*.eee";
            fileDialog.FilterIndex = 0;
            fileDialog.RestoreDirectory = true;
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = fileDialog.FileName;
                LoadSong(fileName, game);
            }
        }

        /// <summary>
        /// Any exception from reading, unzipping, parsing or the pack check is caught below and
        /// shown as an alert, so callers never see it. On failure or a missing pack,
        /// game.MasterSong keeps the song it had.
        /// </summary>
        public static void LoadSong(string fileName, Game1 game)
        {
            try
            {
                var songDataText = File.ReadAllText(fileName);

                // Files ending in .eez hold zipped text and are unpacked before parsing.
                if (fileName.EndsWith(".eez"))
                {
                    songDataText = Funzip.UnZip(songDataText);
                }

                SongData song = null;
                // When the text fails to parse, it is treated as zipped content whatever its
                // extension and unpacked once more. If that also fails, the outer catch reports
                // it.
                try
                {
                    song = JsonConvert.DeserializeObject<SongData>(songDataText);
                }
                catch
                {
                    songDataText = Funzip.UnZip(songDataText);
                    song = JsonConvert.DeserializeObject<SongData>(songDataText);
                }

                // check if this song contains any unowned packs
                foreach (Channel channel in song.Channels)
                {
                    Debug.WriteLine(channel.ChannelFormat);

                    // Channels with no format, and the master channel, need no pack and are
                    // skipped.
                    if (channel.ChannelFormat != null && channel.ChannelFormat.ToLower() != "master")
                    {
                        // A format counts as owned when pack storage has a channel type with
                        // exactly that name. This comparison is case-sensitive, unlike the master
                        // test.
                        if (game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name == channel.ChannelFormat) ==
                            null)
                        {
                            var selbevexProducts = game.SelbevexCentral.GetProducts();
                            // The product code is the part before the first underscore, matched
                            // without case, so for a format such as "ABCD_bass" the lookup key is
                            // "ABCD". If no product matches, null is passed on to the
                            // missing-product UI.
                            var fourLetterCode = channel.ChannelFormat.Split('_').First();
                            var missingProduct = selbevexProducts.FirstOrDefault(x => x.FourLetterCode.ToLower() == fourLetterCode.ToLower());
                            Debug.WriteLine(missingProduct);
                            game.ShowMissingProductUi(missingProduct);

                            // The first missing pack ends the load without touching
                            // game.MasterSong, so a partly owned song is never installed.
                            return;
                        }
                    }
                }

                // The song becomes the game's current song before the loop-loading call, which is
                // passed the game and not the song.
                game.MasterSong = song;
                // All of the intended channels exist and are loaded (owned)
                game.NGPackStorage.LoadUnloadedLoops(game);
            }
            catch (Exception ex)
            {
                game.EZSetAlert("Failed to load song", ex.Message, AlertTypes.exclamation);
            }
        }

        /// <summary>
        /// Reads, optionally unzips and parses a song without installing it anywhere. There is no
        /// second unzip attempt and no pack check, and read, unzip or parse failures reach the
        /// caller.
        /// </summary>
        public static SongData GetSong(string filename)
        {
            var songDataText = File.ReadAllText(filename);

            if (filename.EndsWith(".eez"))
            {
                songDataText = Funzip.UnZip(songDataText);
            }

            var song = JsonConvert.DeserializeObject<SongData>(songDataText);
            return song;
        }

        /// <summary>
        /// Only a confirmed dialog saves. Cancelling leaves the song unsaved.
        /// </summary>
        public static void SaveSongAs(SongData song)
        {
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Title = "Pick Name for song to be saved as";
            fileDialog.Filter = "EEE files (*.eee)|*.eee";
            fileDialog.FilterIndex = 0;
            fileDialog.RestoreDirectory = true;
            fileDialog.FileName = "untitled.eee";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = fileDialog.FileName;
                SaveSong(fileName, song);
            }
        }

        public static void SaveSong(string fileName, SongData song)
        {
            // A blank or "untitled" name, in any case, is replaced by the file name without its
            // folder and last four characters. Both kinds of slash are split on, so
            // "songs\beat.eee" becomes "beat.eee" and then "beat".
            if (string.IsNullOrWhiteSpace(song.Name) || song.Name.ToLower() == "untitled")
                {
                    song.Name = fileName.Replace('\\', '/').Split('/').Last();
                    song.Name = song.Name.Substring(0, song.Name.Length - 4);
                }

            // The author is filled in only when it is blank or the fresh constructor's placeholder
            // and a user is signed in. Otherwise it is kept as it is.
            if (string.IsNullOrWhiteSpace(song.Author) || song.Author.ToLower() == "unknown artist")
            {
                if (Game1.GameShortCut.SelbevexCentral.Authenticated)
                {
                    song.Author = Game1.GameShortCut.SelbevexCentral.UserName;
                }
            }

            // FileName is set before serializing, so its setter retitles the window and the saved
            // JSON records the path it was written to, along with the new LastModified.
            song.FileName = fileName;
            song.LastModified = DateTime.Now;
            var songdata = JsonConvert.SerializeObject(song);

            // The file is written as plain JSON whatever the extension, and nothing here zips it.
            File.WriteAllText(fileName, songdata);

            // With RememberSong on, the path goes into settings and the settings are saved at
            // once.
            if (Game1.GameShortCut.Settings.RememberSong)
            {
                Game1.GameShortCut.Settings.RememberFileName = fileName;
                Game1.GameShortCut.DoSaveSettings();
            }

            ScreenManager.RemoveAllMenus();
        }

        public DateTime LastModified { get; set; }

        public string Name { get; set; }
        public string Blurb { get; set; }
        public string Author { get; set; }

        public float Freq { get; set; }
        public List<Channel> Channels { get; set; }

        /// <summary>
        /// Backing store for FileName. Being private, it reaches JSON only through the public
        /// FileName property.
        /// </summary>
        private string fileName;


        /// <summary>
        /// Each read sorts Channels by Position into a new list. Row indices used by the block
        /// helpers therefore mean sorted order, not the order of Channels, and every call pays for
        /// a sort.
        /// </summary>
        [JsonIgnore]
        public List<Channel> OrderedChannels => Channels.OrderBy(x => x.Position).ToList();

        public int TopY { get; set; }
        public int BotY { get; set; }
        public int BPM { get; set; }
        public bool FFT { get; set; }
        /// <summary>
        /// DoSongEnd sets this to GetSongEnd's block count, and SongLengthTimeSpan turns it into
        /// time.
        /// </summary>
        public int SongLength { get; set; }

        public bool Normalize { get; set; } = true;
        public bool TimeStretch { get; set; }

        /// <summary>
        /// One row of the arrangement. Fields without JsonIgnore are saved. The filters, peak
        /// cache, render buffer, sound instances and echo caches are runtime state that starts from
        /// its initializers after a load.
        /// </summary>
        public class Channel
        {
            public bool IsMaster;
            public string ChannelFormat;
            public int Position = 0;

            /// <summary>
            /// Keys are block columns on this channel's grid, and a column with no entry is empty.
            /// An entry may also hold null, which SafeGetBlockVirtualizedX replaces.
            /// </summary>
            public Dictionary<int, BlockData> Blocks = new Dictionary<int, BlockData>();

            public FilterDo RedFilter;
            public FilterDo BlueFilter;

            [JsonIgnore]
            public DateTime MixerLastChanged;
            /// <summary>
            /// The level defaults to 0.75. It is saved and restored through the public Mixer
            /// property, so loading also stamps MixerLastChanged.
            /// </summary>
            private float mixer = 0.75f;

            /// <summary>
            /// The filters are fixed at a 44100 sample rate with the given cutoffs. They are
            /// rebuilt from these initializers whenever a Channel is created, including by the JSON
            /// reader.
            /// </summary>
            [JsonIgnore]
            public LowpassFilter LowpassFilter = new LowpassFilter(44100, 1000);
            [JsonIgnore]
            public HighpassFilter HighpassFilter = new HighpassFilter(44100, 4000);

            [JsonIgnore]
            public Dictionary<string, short[]> Peaks = new Dictionary<string, short[]>();
            [JsonIgnore]
            public AudioEngine.AudioCore.StereoBuffer PreRenderBuffer = new AudioEngine.AudioCore.StereoBuffer();

            public bool IsMuted;
            public bool IsSolo;

            public float LeftPeak = 0;
            public float RightPeak = 0;

            public float LeftPeakDecay = 0;
            public float RightPeakDecay = 0;

            /// <summary>
            /// Every set, even one with an unchanged value, updates MixerLastChanged with local
            /// time.
            /// </summary>
            public float Mixer
            {
                get => mixer;
                set
                {
                    mixer = value;
                    MixerLastChanged = DateTime.Now;
                }
            }

            [JsonIgnore]
            public SoundEffectInstance CurrentlyPlaying;
            [JsonIgnore]
            public SoundEffectInstance PreviouslyPlaying;

            [JsonIgnore]
            public short[] EchoCacheLeft;
            [JsonIgnore]
            public short[] EchoCacheRight;

            /// <summary>
            /// Read offset into PreRenderBuffer, counted in samples. It goes back to 0 when the
            /// buffer is used up.
            /// </summary>
            private int internalPosition = 0;

            /// <summary>
            /// Hands out the next samplesToFetch samples of the pre-rendered audio, with Mixer as
            /// Volume; the final chunk may be shorter. Once the pre-render runs out, or if none was
            /// set, it returns silent buffers of the requested length.
            /// </summary>
            public AudioEngine.AudioCore.StereoBuffer GetBuffer(int renderPosition, int samplesToFetch)
            {

                if (PreRenderBuffer?.Left?.Length > 0)
                {
                    var end = false;
                    var allowedSampleSize = samplesToFetch;
                    // Uses >=, so reaching the exact end also counts as the end. With 1000
                    // samples, position 900 and 256 requested, only 100 are copied and the buffer
                    // is released. With position 744, all 256 are copied and it is released too.
                    if ((allowedSampleSize + internalPosition) >= PreRenderBuffer.Left.Length)
                    {
                        end = true;
                        allowedSampleSize = PreRenderBuffer.Left.Length - internalPosition;
                    }

                    var buffer = new AudioEngine.AudioCore.StereoBuffer
                    {
                        Left = new short[allowedSampleSize],
                        Right = new short[allowedSampleSize],
                        Volume = Mixer
                    };

                    // BlockCopy counts bytes, so sample offsets and counts are doubled for 16-bit
                    // shorts.
                    Buffer.BlockCopy(PreRenderBuffer.Left, internalPosition * 2, buffer.Left, 0, allowedSampleSize * 2);
                    Buffer.BlockCopy(PreRenderBuffer.Right, internalPosition * 2, buffer.Right, 0, allowedSampleSize * 2);

                    internalPosition += allowedSampleSize;
                    if (end)
                    {
                        // Dropping the buffer is what switches later calls to the silent branch. A
                        // new PreRenderBuffer must be assigned to play again, and it starts from
                        // offset 0.
                        PreRenderBuffer = null;
                        internalPosition = 0;
                    }
                    return buffer;
                }
                else
                {
                    return new AudioEngine.AudioCore.StereoBuffer
                    {
                        Left = new short[samplesToFetch],
                        Right = new short[samplesToFetch],
                        Volume = Mixer
                    };
                }
            }
           
            public Channel()
            {

            }
        }

        /// <summary>
        /// One automation segment: a value ramping from Start to End, with AmpStart scaling the
        /// trick curve that CalculateVertex adds on top.
        /// </summary>
        public class AutomationDataClass
        {
            public float Start { get; set; }
            public float End { get; set; }
            public float AmpStart { get; set; }
            public float AmpEnd { get; set; }
            public TrickSystem TrickSystem { get; set; } = new TrickSystem();

            public AutomationDataClass()
            {
                Start = 0.75f;
                End = 0.75f;
                AmpStart = 1f;
                AmpEnd = 1f;
            }
            /// <summary>
            /// AmpStart and AmpEnd keep float's default of 0 here, while the parameterless
            /// constructor sets them to 1.
            /// </summary>
            public AutomationDataClass(float start, float end)
            {
                Start = start;
                End = end;
            }
        }
        /// <summary>
        /// Holds four automation segments for one automation type of a block, plus the drawable
        /// points CalculateVertex produces. Only Automation is saved.
        /// </summary>
        public class AutomationSystem
        {
            [JsonIgnore]
            public ColouredLinePointList AutomationPoints { get; set; }
            [JsonIgnore]
            public Vector2[] AutomationPointData { get; set; } = new Vector2[130];
            [JsonIgnore]
            public bool VertexValid = false;

            public AutomationDataClass[] Automation = new AutomationDataClass[4];

            /// <summary>
            /// Shares o's Automation and AutomationPointData arrays rather than copying them, so
            /// changes through either object show in both. AutomationPoints is not carried over.
            /// </summary>
            public AutomationSystem(AutomationSystem o)
            {
                Automation = o.Automation;
                AutomationPointData = o.AutomationPointData;
                VertexValid = o.VertexValid;
            }

            public AutomationSystem()
            {
            }

            /// <summary>
            /// The argument is compared with AutomationTypes values: Filter segments rest at 0.75,
            /// Volume and PortaTime at 1, and Pan at 0. Any other value leaves all four slots null.
            /// </summary>
            public AutomationSystem(int AutomationType)
            {
                VertexValid = false;
                for (var i = 0; i < 4; i++)
                {
                    if (AutomationType == (int)AutomationTypes.Filter) Automation[i] = new AutomationDataClass(0.75f, 0.75f);
                    if (AutomationType == (int)AutomationTypes.Volume) Automation[i] = new AutomationDataClass(1f, 1f);
                    if (AutomationType == (int)AutomationTypes.PortaTime) Automation[i] = new AutomationDataClass(1f, 1f);
                    if (AutomationType == (int)AutomationTypes.Pan) Automation[i] = new AutomationDataClass(0f, 0f);

                }
            }
        }
        /// <summary>
        /// Shapes the modulation CalculateVertex adds. Type picks an ATSManager trick by Index, Pos
        /// is the starting phase step and Speed the phase advance per point, both on a 128-step
        /// cycle.
        /// </summary>
        public class TrickSystem
        {
            public short Type;
            public short Pos;
            public short Speed;

            public TrickSystem(TrickSystem o)
            {
                Type = o.Type;
                Pos = o.Pos;
                Speed = o.Speed;
            }
            public TrickSystem()
            {
                Pos = 0;
                Speed = 4;
                Type = 0;
            }
        }

        public struct TriggerFXData
        {
            public int Id { get; set; }
            public int Param { get; set; }
        }

        public class SliceModel
        {
            public List<TriggerFXData> TriggerFx { get; set; } = new List<TriggerFXData>();

            public SliceModel()
            {

            }
        }

        /// <summary>
        /// One cell of a channel's grid. Pack and Loop are null and Slice is -1 when empty, and
        /// GetSongEnd treats a block as filled only when Loop is set.
        /// </summary>
        public class BlockData
        {
            /// <summary>
            /// Builds an independent copy: segments, trick settings and trigger lists are new
            /// objects, so editing the copy leaves the source alone. A null source yields an empty
            /// block, and null source segments become default ones.
            /// </summary>
            public BlockData(BlockData o)
            {
                if (o == null)
                    o = new BlockData();

                Loop = o.Loop;
                Pack = o.Pack;
                Slice = o.Slice;

                // Slot a also picks the automation type, since new AutomationSystem(a) compares a
                // with AutomationTypes. The defaults it sets are overwritten just below.
                for (var a = 0; a < 4; a++)
                {
                    AutomationSystem[a] = new AutomationSystem(a);

                    SliceModel[a] = new SliceModel();
                    SliceModel[a].TriggerFx = new List<TriggerFXData>();

                    foreach (var fx in o.SliceModel[a].TriggerFx)
                    {
                        SliceModel[a].TriggerFx.Add(new TriggerFXData { Id = fx.Id, Param = fx.Param });
                    }

                    for (var automation_count = 0; automation_count < 4; automation_count++)
                    {
                        // Each segment starts as the parameterless default, 0.75 with amps of 1,
                        // and takes the source values only when the source segment exists.
                        AutomationSystem[a].Automation[automation_count] = new AutomationDataClass();

                        if (o.AutomationSystem[a].Automation[automation_count] != null)
                        {
                            AutomationSystem[a].Automation[automation_count].TrickSystem =
                                new TrickSystem(o.AutomationSystem[a].Automation[automation_count].TrickSystem);
                            AutomationSystem[a].Automation[automation_count].Start =
                                o.AutomationSystem[a].Automation[automation_count].Start;
                            AutomationSystem[a].Automation[automation_count].End =
                                o.AutomationSystem[a].Automation[automation_count].End;
                            AutomationSystem[a].Automation[automation_count].AmpStart =
                                o.AutomationSystem[a].Automation[automation_count].AmpStart;
                            AutomationSystem[a].Automation[automation_count].AmpEnd =
                                o.AutomationSystem[a].Automation[automation_count].AmpEnd;
                            AutomationSystem[a].Automation[automation_count].TrickSystem = new TrickSystem
                            {
                                Speed = o.AutomationSystem[a].Automation[automation_count].TrickSystem.Speed,
                                Pos = o.AutomationSystem[a].Automation[automation_count].TrickSystem.Pos,
                                Type = o.AutomationSystem[a].Automation[automation_count].TrickSystem.Type
                            };
                        }
                    }
                }
            }

            /// <summary>
            /// Sets up four slots, each with its automation type's defaults and an empty trigger
            /// list, which is the same state Clear restores.
            /// </summary>
            public BlockData()
            {
                Pack = null;
                Loop = null;
                Slice = -1;
                AutomationSystem = new AutomationSystem[5];
                for (var i = 0; i < 4; i++)
                {
                    AutomationSystem[i] = new AutomationSystem(i);
                    SliceModel[i] = new SliceModel();
                    SliceModel[i].TriggerFx = new List<TriggerFXData>();
                }
            }
            public Guid? Pack { get; set; }
            public Guid? Loop { get; set; }
            public int Slice { get; set; } = -1;
            public SliceModel[] SliceModel { get; set; } = new SliceModel[4];
            public AutomationSystem[] AutomationSystem = new AutomationSystem[5];

            /// <summary>
            /// Resets the block in place so references held elsewhere stay valid. The SliceModel
            /// objects are kept, but their trigger lists are replaced.
            /// </summary>
            public void Clear()
            {
                Pack = null;
                Loop = null;
                Slice = -1;
                for (var i = 0; i < 4; i++)
                {
                    AutomationSystem[i] = new AutomationSystem(i);
                    SliceModel[i].TriggerFx = new List<TriggerFXData>();
                }
            }
        }
        
        [JsonIgnore]
        public string FileSystemPath { get; set; }

        /// <summary>
        /// The formula treats each block as four beats: minutes = SongLength × 4 / BPM. For 49
        /// blocks at 98 BPM that is 196 / 98 = 2 minutes.
        /// </summary>
        public TimeSpan SongLengthTimeSpan => TimeSpan.FromMinutes(SongLength * 4f / BPM);

        /// <summary>
        /// Setting the path also retitles the game window with the installed version and the new
        /// path, so Game1.GameShortCut and its window must exist, including when the JSON reader
        /// sets this on load.
        /// </summary>
        public string FileName
        {
            get => fileName;
            set
            {
                this.fileName = value;
                Game1.GameShortCut.Window.Title = "selbevex enhanced edition - " + Game1.GameShortCut.UpdateChecker.ActuallyVersionInstalled + " - " + value;
            }
        }

        /// <summary>
        /// Returns null for a row outside the sorted channels or a column with no entry. An entry
        /// stored as null also comes back as null.
        /// </summary>
        public BlockData SafeGetBlock(int x, int y)
        {
            if (OrderedChannels.Count - 1 < y || y < 0)
            {
                return null;
            }

            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                return null;
            }

            return OrderedChannels[y].Blocks[x];
        }

        /// <summary>
        /// The destination is cleared first, so whatever was there is discarded even when the
        /// source slot is empty. The source block moves as a copy; a move onto itself leaves it.
        /// </summary>
        public void MoveBlock(int x, int y, int dx, int dy)
        {
            if (x == dx && y == dy) return;

            // Rows index OrderedChannels, so y and dy mean sorted positions, and a row out of
            // range throws from the list indexer.
            if (OrderedChannels[dy].Blocks.ContainsKey(dx))
            {
                OrderedChannels[dy].Blocks.Remove(dx);
            }

            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                return;
            }

            var block = OrderedChannels[y].Blocks[x];

            var copy = new BlockData(block);

            // Add cannot hit a duplicate key because the destination entry was removed first. The
            // early return for identical coordinates keeps the removal below from deleting the
            // copy.
            OrderedChannels[dy].Blocks.Add(dx, copy);
            OrderedChannels[y].Blocks.Remove(x);

            Debug.WriteLine($"moved {x},{y} to {dx},{dy}");
        }

        /// <summary>
        /// Use this when the x position is each 16th note
        /// </summary>
        /// <param name="virtualizedX"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public BlockData SafeGetBlockVirtualizedX(int virtualizedX, int y)
        {
            // Columns are four 16th notes wide, and flooring maps 13 to 3 and -1 to -1.
            var x = (int) Math.Floor(virtualizedX / 4f);

            // Unlike SafeGetBlock, this throws for a row past the end and creates missing or null
            // blocks. It always returns a live block the caller can edit in place.
            if (OrderedChannels.Count - 1 < y) throw new Exception("You dont have that many channels");

            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                OrderedChannels[y].Blocks.Add(x, new BlockData());
            }

            if (OrderedChannels[y].Blocks[x] == null)
            {
                OrderedChannels[y].Blocks[x] = new BlockData();
            }

            return OrderedChannels[y].Blocks[x];
        }
        /// <summary>
        /// Does the same lookup against a given Channel object rather than a sorted row index.
        /// </summary>
        public BlockData SafeGetBlock(int x, Channel y)
        {
            if (!y.Blocks.ContainsKey(x))
            {
                return null;
            }

            return y.Blocks[x];
        }
        /// <summary>
        /// Stores a copy of data, never data itself, so later changes to the caller's object do not
        /// reach the song, and null data stores an empty block. The row is checked against
        /// Channels, which has the same length as OrderedChannels.
        /// </summary>
        public void SafeSetBlock(int x, int y, BlockData data)
        {
            if (Channels.Count - 1 < y) throw new Exception("You dont have that many channels");

            if (!OrderedChannels[y].Blocks.ContainsKey(x))
            {
                OrderedChannels[y].Blocks.Add(x, new BlockData(data));
            }
            else
            {
                OrderedChannels[y].Blocks[x] = new BlockData(data);
            }
        }

        public void DoSongEnd()
        {
            // Caches the result in SongLength, which SongLengthTimeSpan reads.
            SongLength = GetSongEnd();
        }

        /// <summary>
        /// Returns one past the highest column that holds a block with a Loop, across all channels,
        /// or 0 when there is none. Filled columns 0, 3 and 7 give 8. Blocks with only a Pack or
        /// Slice do not extend it.
        /// </summary>
        public int GetSongEnd()
        {
            TrimSong();
            var songEnd = 0;
            foreach (var channel in Channels.ToList())
            {
                if (channel.Blocks.Any())
                {
                    var blocks = channel.Blocks.Where(p => p.Value != null && p.Value.Loop != null).ToDictionary(x => x.Key, x => x.Value);

                    if (blocks.Any())
                    {
                        if (songEnd < blocks.Keys.Max() + 1) songEnd = blocks.Keys.Max() + 1;
                    }
                }
            }

            return songEnd;
        }

        public void TrimSong()
        {
        }

        // calculate semitone for ez
        public double calculateSemiTone(float t2)
        {
            // Measures t2 against 98, the BPM a fresh song starts with, in semitones rounded to
            // two decimals. For t2 = 196 the ratio is 2, ln 2 ≈ 0.6931, and dividing by 0.05776
            // gives 12.00, so the result is 12; t2 = 98 gives 0. A t2 of 0 gives negative
            // infinity, and negative values give NaN.
            float t1 = 98;

            // Get the semitone number
            double relative = t2 / t1;
            double logged = Math.Log(relative);
            double semitones = logged / 0.0577622689306736; // about ln 2 / 12, the log of one semitone's frequency ratio
            double multiplied = semitones * 100;
            double rounded = Math.Round(multiplied);
            double semitone_number = rounded / 100;

            return semitone_number;
        }

        // Get frequency for ez
        private float getFreq(float thisBPM)
        {
            // Returns the semitone offset for the given BPM as a float, not a frequency.
            return Convert.ToSingle(calculateSemiTone(thisBPM));
        }

        /// <summary>
        /// Samples one automation type of a block into 128 points, 32 per segment, each clamped to
        /// 0..1, and stores a drawable line for them in that type's AutomationPoints. It also
        /// writes to the block: a trick Speed of 0 is saved back as 1.
        /// </summary>
        public Vector2[] CalculateVertex(BlockData block, int dataSet)
        {
            var vertex = new Vector2[128];
            for (var i = 0; i < 128; i++)
            {
                vertex[i] = new Vector2(i, 24);
            }
            var vi = 0;
            // Each segment ramps its base value from Start toward End in 32 steps, so Start 0.25
            // and End 0.75 give a step of 0.015625. AmpStart moves by the same step.
            for (var i = 0; i < 4; i++)
            {
                if (block.AutomationSystem[dataSet].Automation[i].TrickSystem.Speed == 0) block.AutomationSystem[dataSet].Automation[i].TrickSystem.Speed = 1;
                var speed = block.AutomationSystem[dataSet].Automation[i].TrickSystem.Speed;
                int ppos = block.AutomationSystem[dataSet].Automation[i].TrickSystem.Pos;
                var typ = block.AutomationSystem[dataSet].Automation[i].TrickSystem.Type;
                var start = block.AutomationSystem[dataSet].Automation[i].Start;
                var end = block.AutomationSystem[dataSet].Automation[i].End;
                var diff = end - start;
                var step = diff / 32f;
                var ampstart = block.AutomationSystem[dataSet].Automation[i].AmpStart;

                // First throws if no trick has this Type as its Index.
                var trick = ATSManager.Tricks.First(x => x.Index == typ);

                for (var j = 0; j < 32; j++)
                {
                    // The trick phase wraps at 128, so phase stays within [0, 1). Pos carries a
                    // starting phase, and Speed sets how far the phase moves per point.
                    ppos += speed;
                    ppos = ppos % 128;
                    var pos = vi;
                    if (pos > 127) pos = 127;
                    var phase = ppos / 128f;
                    // The trick's output at the current phase, scaled by the current amplitude,
                    // rides on the ramp. With Pos 0 and Speed 4 the first phase is 4/128 =
                    // 0.03125.
                    var val = start + trick.Process.Invoke(phase) * ampstart;
                    if (val > 1) val = 1;
                    if (val < 0) val = 0;
                    start += step;
                    ampstart += step;
                    vertex[vi] = new Vector2(pos, val);
                    vi++;
                }
            }

            // Drawing points sit 2 units apart in x, from 0 to 254. Y is flipped and scaled to
            // 256, so a value of 1 lands at the top and 0 at 256.
            var points = new ColouredLinePointList();
            for (var i = 0; i < 128; i++)
            {
                var tx = i * 2;
                var ty = vertex[i].Y;
                points.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2(tx, (1 - ty) * 256), Color.White));
            }

            points.Simplify();
            points.MoveToFractional(256, 256);
            // Only the drawing line is stored on the block, and the raw vertex array goes back to
            // the caller.
            block.AutomationSystem[dataSet].AutomationPoints = points;
            return vertex;
        }
    }
}
