/*
 * The MonoGame game object of the sequencer. Once the graphics device exists, it builds the shared
 * assets, settings, pack storage and sequencer screen. Each frame it reads the devices into one
 * input state and passes that state to the static ScreenManager, then runs the queued main-thread
 * work. Screens and on-screen messages share one sprite batch, with messages drawn last. Playback
 * lives in a single AudioCore that PlaySong replaces and StopSong drops, and other code reaches
 * this instance through the static GameShortCut.
 */
using System;
using System.IO;
using dorvezo.AudioEngine;
using dorvezo.ezmuzeCentral;
using dorvezo.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MNCExtend;
using TriggerFX;

namespace selbevex
{
    public class Game1 : Game
    {
        /// <summary>
        /// Set by the constructor, so it points at the most recently created game.
        /// </summary>
        public static Game1 GameShortCut;

        private readonly GraphicsDeviceManager graphics;
        public ExtendedSpriteBatch SpriteBatch;
        public SongData MasterSong;
        public dorvezo.NGPackStorage.NGPackStorage NGPackStorage;
        public Assets Assets = new Assets();
        public AudioCore AudioCore;
        public Texture2D pixel;
        /// <summary>
        /// The back-buffer size asked for in the constructor; Messaging also centres its boxes on
        /// rightEdge.
        /// </summary>
        public int rightEdge = 1280, bottomEdge = 720;
        public bool playMode;
        public bool ErrorPopUp = true;
        public float StaticVolumeBoost = 1f;
        public Settings Settings;
        public SelbevexCentral SelbevexCentral = new SelbevexCentral();
        public TriggerFXManager TriggerFXManager;
        public UpdateChecker UpdateChecker = new UpdateChecker();
        public SequencerScreen Sequencer;
        public StateAwareInputState InputState = new StateAwareInputState();

        public Game1()
        {
            GameShortCut = this;
            graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = rightEdge, PreferredBackBufferHeight = bottomEdge };
            IsMouseVisible = true;
        }

        protected override void LoadContent()
        {
            Window.Title = "selbevex enhanced edition - " + UpdateChecker.ActuallyVersionInstalled + " - ";
            // Settings are loaded first because the remembered-song check at the end of this
            // method reads them.
            Settings = Settings.Load();
            var content = Path.Combine(AppContext.BaseDirectory, "Content");
            var contentManager = new ExtendedContentManager(Services, content, GraphicsDevice);
            Assets.Load(contentManager);
            var font = contentManager.Load<SpriteFont>("Fonts\\Font");
            // One font is loaded and put in all six font slots, so every text style draws with the
            // same font.
            Assets.textule = Assets.TextEntryFont = Assets.sbfont = Assets.esfont = Assets.largeText = Assets.uberlargeText = font;
            // One colour per automation lane: volume, red filter, blue filter, echo.
            Assets.AutoLineColor = new[] { Color.White, Color.Red, Color.DeepSkyBlue, Color.Yellow };
            // A 1x1 white texture that callers stretch and tint to fill rectangles, as Messaging
            // does for its box backgrounds.
            pixel = new Texture2D(GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
            SpriteBatch = new ExtendedSpriteBatch(GraphicsDevice);
            NGPackStorage = new dorvezo.NGPackStorage.NGPackStorage(GraphicsDevice, Path.Combine(content, "Packs"));
            TriggerFXManager = new TriggerFXManager();
            MasterSong = new SongData(true);
            Sequencer = new SequencerScreen(SpriteBatch, Assets);
            // ScreenManager is static, so its list is emptied first to leave the sequencer as the
            // only screen, whatever an earlier game instance added.
            ScreenManager.Screens.Clear();
            ScreenManager.AddScreen(Sequencer);
            // The remembered file is loaded only when it still exists; otherwise the empty song
            // made above stays.
            if (Settings.RememberSong && File.Exists(Settings.RememberFileName))
            {
                SongData.LoadSong(Settings.RememberFileName, this);
            }
        }

        protected override void Update(GameTime gameTime)
        {
            InputState.Update(Keyboard.GetState(), Mouse.GetState(), GamePad.GetState(PlayerIndex.One));
            Step(gameTime);
            base.Update(gameTime);
        }

        /// <summary>
        /// One frame's work on the given input: the top screen takes it, every screen updates, and
        /// the work queued for the main thread runs.
        /// </summary>
        public void Step(GameTime gameTime)
        {
            ScreenManager.Update(gameTime, this, InputState);
            // Drained until empty, so an action that enqueues another has it run in this same
            // frame.
            while (NGPackStorage.NonDrawActions.TryDequeue(out var action))
            {
                action();
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(new Color(20, 20, 24));
            SpriteBatch.Begin();
            ScreenManager.Draw(gameTime, this);
            // Messages are drawn after the screens in the same batch, so they lie over them.
            Messaging.Draw(SpriteBatch, this);
            SpriteBatch.End();
            base.Draw(gameTime);
        }

        public void PlaySong(int column)
        {
            // Stopping first halts the previous player before its reference is overwritten.
            StopSong();
            AudioCore = new AudioCore(this, column);
            playMode = true;
        }

        public void StopSong()
        {
            AudioCore?.Stop();
            AudioCore = null;
        }

        public void DoSaveSettings()
        {
            Settings.Save();
        }

        public void EZSetAlert(string title, string body, AlertTypes type)
        {
            Messaging.NewMessage(title, body, type);
            // The alert sound plays only when that asset was loaded; the message is queued either
            // way.
            Assets.Alert?.Play();
        }

        /// <summary>
        /// A dialog naming the missing pack's product and its sales pitch (product is null when
        /// the store has no product with the pack's code).
        /// </summary>
        public void ShowMissingProductUi(NGProduct product)
        {
            ScreenManager.AddScreen(new DialogScreen(SpriteBatch, this, new DialogScreen.DialogParams
            {
                Title = "This song needs a pack that is not installed",
                Body = product == null ? "No product in the store has that pack's code." : $"{product.Name} ({product.FourLetterCode})\n{product.SalesPitch}"
            }));
        }
    }
}
