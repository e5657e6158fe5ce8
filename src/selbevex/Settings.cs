/*
 * Holds the user's options, serialised with Json.NET to settings.json inside Folder.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace selbevex
{
    /// <summary>
    /// The user's settings, kept as JSON in the user's local application data folder.
    /// </summary>
    public class Settings
    {
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selbevex");

        /// <summary>
        /// Computed on each use, so a changed Folder redirects both Load and Save.
        /// </summary>
        private static string FilePath => Path.Combine(Folder, "settings.json");

        public bool LoopSong { get; set; }
        public bool ShowSliceNumbers { get; set; } = true;
        public bool ShowLoopNames { get; set; } = true;
        public bool ShowAutomationInPlayback { get; set; }
        public bool RememberSong { get; set; }
        public string RememberFileName { get; set; }
        public string ECAccessToken { get; set; }

        public static Settings Load()
        {
            // Without a file the defaults apply; with one, properties absent from the JSON keep
            // their initialiser values, since Json.NET builds the object through its constructor
            // first.
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath)) : new Settings();
        }

        public void Save()
        {
            // The folder is created first because WriteAllText does not create missing folders.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
