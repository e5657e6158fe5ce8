using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dorvezo.AudioDecoder;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using selbevex;

namespace dorvezo.NGPackStorage
{
    /// <summary>
    /// The installed loop packs, by channel type. Each pack is a folder holding pack.json and its
    /// loops; a loop's audio is loaded when it is first needed.
    /// </summary>
    public class NGPackStorage
    {
        public List<ChannelTypeModel> ChannelTypes = new List<ChannelTypeModel>();

        /// <summary>
        /// Work that must run on the main thread (textures), queued from any thread.
        /// </summary>
        public ConcurrentQueue<Action> NonDrawActions = new ConcurrentQueue<Action>();

        public readonly List<IAudioDecoder> Decoders = new List<IAudioDecoder> { new OggVorbisDecoder() };

        private readonly GraphicsDevice graphicsDevice;

        private class PackManifest
        {
            public string Name;
            public Guid PackId;
            public List<ChannelTypeManifest> ChannelTypes;
        }

        private class ChannelTypeManifest : ChannelTypeModel
        {
            public List<NGLoopModel> Loops;
        }

        public NGPackStorage(GraphicsDevice graphicsDevice, string packsFolder)
        {
            this.graphicsDevice = graphicsDevice;
            ChannelTypes.Add(new ChannelTypeModel { Name = "Master", PrettyNameName = "Master", Color = Color.Gray });
            foreach (var manifestFile in Directory.GetFiles(packsFolder, "pack.json", SearchOption.AllDirectories).OrderBy(x => x))
            {
                var manifest = JsonConvert.DeserializeObject<PackManifest>(File.ReadAllText(manifestFile));
                foreach (var channelType in manifest.ChannelTypes)
                {
                    foreach (var loop in channelType.Loops)
                    {
                        loop.PackName = manifest.Name;
                        loop.FilePath = Path.Combine(Path.GetDirectoryName(manifestFile), loop.File);
                        loop.Storage = this;
                    }
                    var existing = ChannelTypes.FirstOrDefault(x => x.Name == channelType.Name);
                    if (existing == null)
                    {
                        existing = new ChannelTypeModel { Name = channelType.Name, PrettyNameName = channelType.PrettyNameName, ChannelType = channelType.ChannelType, Color = channelType.Color };
                        ChannelTypes.Add(existing);
                    }
                    existing.Packs.Add(new NGPackModel { PackId = manifest.PackId, Loops = channelType.Loops });
                }
            }
        }

        /// <summary>
        /// The loop of the channel's type, pack and loop id with its audio loaded, or null.
        /// </summary>
        public NGLoopModel GetLoop(SongData song, SongData.Channel channel, Guid? pack, Guid? loop)
        {
            var outLoop = ChannelTypes.FirstOrDefault(x => string.Equals(x.Name, channel.ChannelFormat, StringComparison.OrdinalIgnoreCase))
                ?.Packs.FirstOrDefault(x => x.PackId == pack)
                ?.Loops.FirstOrDefault(x => x.Id == loop);
            if (outLoop != null) LoadLoop(outLoop);
            return outLoop;
        }

        /// <summary>
        /// Loads the audio of every loop the song uses.
        /// </summary>
        public void LoadUnloadedLoops(Game1 game)
        {
            foreach (var channel in game.MasterSong.Channels)
            {
                foreach (var block in channel.Blocks.Values.Where(x => x?.Loop != null))
                {
                    GetLoop(game.MasterSong, channel, block.Pack, block.Loop);
                }
            }
        }

        /// <summary>
        /// Decodes the loop once, and queues its wave image for the main thread.
        /// </summary>
        public void LoadLoop(NGLoopModel loop)
        {
            lock (loop)
            {
                if (loop.Left != null) return;
                var decoder = Decoders.First(x => x.SupportedExtensions().Contains(Path.GetExtension(loop.FilePath).ToLower()));
                var (left, right) = decoder.DecodeAudio(File.ReadAllBytes(loop.FilePath));
                var r = new short[right.Length / 2];
                Buffer.BlockCopy(right, 0, r, 0, right.Length);
                var l = new short[left.Length / 2];
                Buffer.BlockCopy(left, 0, l, 0, left.Length);
                loop.Right = r;
                loop.Left = l;
                var image = loop.WaveImageData(out var width, out var height);
                NonDrawActions.Enqueue(() =>
                {
                    var texture = new Texture2D(graphicsDevice, width, height);
                    texture.SetData(image);
                    loop.HighResolutionWaveImage = texture;
                });
            }
        }
    }

    public class ChannelTypeModel
    {
        public string Name;
        public string PrettyNameName;
        /// <summary>
        /// The add-channel menu's group; null for Master, which cannot be added.
        /// </summary>
        public string ChannelType;
        public Color Color;
        [JsonIgnore]
        public List<NGPackModel> Packs = new List<NGPackModel>();
    }

    public class NGPackModel
    {
        public Guid PackId;
        public List<NGLoopModel> Loops = new List<NGLoopModel>();
    }

    /// <summary>
    /// A quarter of a loop, in samples.
    /// </summary>
    public class Slice
    {
        public int Start;
        public int Length;
    }
}
