using System;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MNCExtend
{
    /// <summary>
    /// Loads images as PNG files and sounds as WAV files from the content folder, and everything
    /// else (fonts) as built content. Asset names may use backslashes.
    /// </summary>
    public class ExtendedContentManager : ContentManager
    {
        private readonly GraphicsDevice graphicsDevice;

        public ExtendedContentManager(IServiceProvider serviceProvider, string rootDirectory, GraphicsDevice graphicsDevice) : base(serviceProvider, rootDirectory)
        {
            this.graphicsDevice = graphicsDevice;
        }

        private string FilePath(string assetName, string extension)
        {
            return Path.Combine(RootDirectory, assetName.Replace('\\', '/') + extension);
        }

        public override T Load<T>(string assetName)
        {
            if (typeof(T) == typeof(SoundEffect))
            {
                return (T)(object)SoundEffect.FromFile(FilePath(assetName, ".wav"));
            }
            return base.Load<T>(assetName.Replace('\\', '/'));
        }

        public textureStor.unit ContentLoad(string assetName)
        {
            return new textureStor.unit(Texture2D.FromFile(graphicsDevice, FilePath(assetName, ".png")));
        }
    }
}
