// Stand-in for the two WinForms file dialogs SongData uses (WinForms runs here only on Mono, and
// MonoGame is served for .NET 8+ only): ShowDialog asks for the path on the terminal.
using System;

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
        /// Prints the title and filter and reads a path from standard input. An empty answer
        /// cancels, unless a file name was preset, which is then kept.
        /// </summary>
        public DialogResult ShowDialog()
        {
            Console.WriteLine($"{Title} [{Filter}]" + (string.IsNullOrEmpty(FileName) ? "" : $" ({FileName})"));
            Console.Write("> ");
            var answer = Console.ReadLine()?.Trim();
            if (!string.IsNullOrEmpty(answer))
            {
                FileName = answer;
            }
            return string.IsNullOrEmpty(FileName) ? DialogResult.Cancel : DialogResult.OK;
        }
    }

    public class OpenFileDialog : FileDialog
    {
    }

    public class SaveFileDialog : FileDialog
    {
    }
}
