// Stand-in for the two WinForms file dialogs SongData uses (WinForms runs here only on Mono, and
// MonoGame is served for .NET 8+ only): ShowDialog asks for the path on the terminal.
using System;
using System.IO;

namespace System.Windows.Forms
{
    public enum DialogResult
    {
        None,
        OK,
        Cancel
    }

    public abstract class FileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public bool RestoreDirectory { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Prints the title and filter and reads a path from standard input, asking again while
        /// the path names what does not exist. An empty answer cancels.
        /// </summary>
        public DialogResult ShowDialog()
        {
            Console.WriteLine($"{Title} [{Filter}]");
            while (true)
            {
                Console.Write("> ");
                var answer = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(answer)) return DialogResult.Cancel;
                var missing = Missing(Path.GetFullPath(answer));
                if (missing == null)
                {
                    FileName = answer;
                    return DialogResult.OK;
                }
                Console.WriteLine(missing);
            }
        }

        /// <summary>
        /// What the path names that does not exist, or null when the dialog can return it.
        /// </summary>
        protected abstract string Missing(string path);
    }

    public class OpenFileDialog : FileDialog
    {
        protected override string Missing(string path) => File.Exists(path) ? null : $"The file {path} does not exist.";
    }

    public class SaveFileDialog : FileDialog
    {
        protected override string Missing(string path) =>
            Directory.Exists(Path.GetDirectoryName(path)) ? null : $"The folder {Path.GetDirectoryName(path)} does not exist.";
    }
}
