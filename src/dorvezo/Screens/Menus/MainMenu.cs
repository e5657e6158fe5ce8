/*
 * Builds the song menu as a ContextMenu pushed on ScreenManager, with each of its items closing
 * the menu when chosen. New goes to the sequencer, and Open and Save As go straight to SongData.
 * Save and Export run the helpers below against game.MasterSong.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using dorvezo.AudioEngine;
using Microsoft.Xna.Framework;
using MNCExtend;
using selbevex;

namespace dorvezo.Screens.Menus
{
    /// <summary>
    /// The song menu: new, open, save, save as and export.
    /// </summary>
    public static class MainMenu
    {
        public static void Open(Game1 game, StateAwareInputState inputState, ExtendedSpriteBatch spriteBatch, SequencerScreen sequencer)
        {
            // The menu is placed 140 pixels left of the view's center and a third of the way down.
            ScreenManager.AddScreen(new ContextMenu(spriteBatch, game.Assets, new ContextMenu.ContextMenuModel
            {
                Position = new Vector2(game.rightEdge / 2 - 140, game.bottomEdge / 3),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "New Song", Action = () => sequencer.NewSong(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "Open Song", Action = () => SongData.OpenSong(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "Save Song", Action = () => SaveSong(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "Save Song As", Action = () => SongData.SaveSongAs(game.MasterSong), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "Export Song", Action = () => ExportSong(game), CloseOnAction = true }
                }
            }));
        }

        private static void SaveSong(Game1 game)
        {
            // A song that was never saved has no file name, so Save asks for one as Save As does.
            if (string.IsNullOrEmpty(game.MasterSong.FileName))
            {
                SongData.SaveSongAs(game.MasterSong);
            }
            else
            {
                SongData.SaveSong(game.MasterSong.FileName, game.MasterSong);
            }
        }

        /// <summary>
        /// Renders the song to raw PCM in a temporary file and encodes that to the chosen Ogg file.
        /// </summary>
        private static void ExportSong(Game1 game)
        {
            var fileDialog = new SaveFileDialog { Title = "Pick a name for the exported song", Filter = "OGG files (*.ogg)|*.ogg" };
            // Cancelling the dialog exports nothing.
            if (fileDialog.ShowDialog() != DialogResult.OK) return;
            // GetTempFileName creates an empty, uniquely named file; the renderer writes the raw
            // PCM into it, and it is deleted once the Ogg file is written.
            var pcm = Path.GetTempFileName();
            // A separate AudioCore built with doNotPlay set does the rendering, and it is not kept
            // after this method.
            var audioCore = new AudioCore(game, 0, doNotPlay: true);
            audioCore.RenderSongToPCM(pcm);
            audioCore.ConvertPCMToOgg(pcm, fileDialog.FileName);
            File.Delete(pcm);
            // The message names the written file.
            Messaging.NewMessage("Exported", fileDialog.FileName, AlertTypes.saxamaboom);
        }
    }
}
