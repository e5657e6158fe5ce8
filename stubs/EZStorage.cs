// Stand-in for the EZStorage save-device library: a SaveDevice over one folder on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EZStorage
{
    public class DirObject
    {
        public string Filename { get; set; }
        public DateTime DateModified { get; set; }
        public DateTime DateCreated { get; set; }
        public string Details { get; set; }
    }

    public class SaveDevice
    {
        private readonly string root;

        public SaveDevice(string root)
        {
            this.root = root;
        }

        public string BuildPath(string name)
        {
            return Path.Combine(root, name.Replace('\\', '/').TrimStart('/'));
        }

        /// <summary>
        /// The files in a subfolder whose names end in the extension, or null where none does or
        /// the subfolder does not exist.
        /// </summary>
        public IEnumerable<DirObject> GetFilesExtended(string folder, string extension)
        {
            var path = BuildPath(folder);
            if (!Directory.Exists(path)) return null;
            var files = new DirectoryInfo(path).GetFiles()
                .Where(f => f.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                .Select(f => new DirObject { Filename = f.Name, DateModified = f.LastWriteTime, DateCreated = f.CreationTime, Details = f.Length + " bytes" })
                .ToList();
            return files.Count > 0 ? files : null;
        }
    }
}
