using System;
using System.IO;
using System.Linq;
using dorvezo.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selbevex.Tests
{
    /// <summary>
    /// One Game1 for the whole run, started as Program starts it, with its settings in a
    /// temporary folder.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "selbevex-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Game1 Game;

        public GameFixture()
        {
            Directory.CreateDirectory(Folder);
            Settings.Folder = Folder;
            Game = new Game1();
            Game.RunOneFrame();
        }

        public SequencerScreen Sequencer => Game.Sequencer;

        /// <summary>
        /// A new song and the sequencer alone on screen, in the loop editor at the first cell.
        /// </summary>
        public void Reset()
        {
            Game.StopSong();
            Game.MasterSong = new SongData(true);
            Game.Settings = new Settings();
            ScreenManager.RemoveAllMenus();
            Game.InputState = new StateAwareInputState();
            var fresh = new SequencerScreen(Game.SpriteBatch, Game.Assets);
            ScreenManager.Screens[0] = fresh;
            Game.Sequencer = fresh;
            Game.RunOneFrame();
        }

        /// <summary>
        /// One frame with these keys down (then a frame with them up), the mouse left as it is.
        /// </summary>
        public void Press(params Keys[] keys)
        {
            var mouse = Game.InputState.CurrentState.MouseState;
            Frame(new KeyboardState(keys), mouse);
            Frame(new KeyboardState(), mouse);
        }

        public void Frame(KeyboardState keyboard, MouseState mouse = default, GamePadState pad = default)
        {
            Game.InputState.Update(keyboard, mouse, pad);
            Game.Step(new GameTime());
        }

        /// <summary>
        /// Picks the item with this text in the menu on top, and presses Enter.
        /// </summary>
        public void Choose(string text)
        {
            var menu = Assert.IsType<ContextMenu>(ScreenManager.Top);
            menu.Selected = menu.Model.ContextMenuItems.FindIndex(x => x.Text == text);
            Assert.True(menu.Selected > -1, text + " is not in the menu");
            Press(Keys.Enter);
        }

        /// <summary>
        /// A channel of the given type below the others, the cursor on it.
        /// </summary>
        public SongData.Channel AddChannel(string format)
        {
            var channel = new SongData.Channel { ChannelFormat = format, Position = Game.MasterSong.Channels.Max(x => x.Position) + 1 };
            Game.MasterSong.Channels.Add(channel);
            Sequencer.CursY = Game.MasterSong.OrderedChannels.IndexOf(channel);
            return channel;
        }

        public void Dispose()
        {
            Game.StopSong();
            Game.Dispose();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
