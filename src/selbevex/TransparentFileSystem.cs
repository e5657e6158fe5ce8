/*
 * Builds an in-memory folder tree over a flat list of backslash-separated content paths. The
 * constructor strips a leading "C\" from each path and records every parent folder and every
 * ".TOC" entry in a shared static list. It then builds the root folder, which recursively creates
 * child folders from that list and files from the path list. Folders named with ".TOC" are filled
 * from a TOC listing instead.
 */
using MNC.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace selbevex
{
    public class TransparentFileSystem
    {
        /// <summary>
        /// Shared by all instances and read by the folder constructors during recursion; each new
        /// TransparentFileSystem replaces it.
        /// </summary>
        static List<string> ContentFiles;
        /// <summary>
        /// Initialized once and never cleared, so folder entries from earlier constructions remain
        /// visible to later trees.
        /// </summary>
        static List<string> AllFolders = new List<string>();
        static IsolatedStorageFile ISST;

        public TransparentFileSystem(List<string> contentFiles, IsolatedStorageFile istorage)
        {
            ContentFiles = contentFiles;
            TransparentFileSystem.ISST = istorage;
            foreach (var conf in contentFiles)
            {
                var incfFile = conf;
                if (incfFile.StartsWith("C\\"))
                {
                    incfFile = incfFile.Substring(2);

                }
                var sp = incfFile.Split("\\".ToCharArray());
                // Keeps everything up to and including the last backslash: "a\b\c.xnb" gives
                // "a\b\", while a top-level "c.xnb" gives an empty string, which the folder
                // builder ignores.
                var folderOFile = incfFile.Substring(0, incfFile.Length - sp[sp.Length - 1].Length);
                if (!AllFolders.Contains(folderOFile))
                    AllFolders.Add(folderOFile);
                if (!AllFolders.Contains(incfFile) && incfFile.EndsWith(".TOC"))
                    AllFolders.Add(incfFile);
                


            }
            // Must run after AllFolders is filled, because the root's constructor reads it to find
            // child folders.
            RootFolder = new TFSFolder("");

        }
        public class TFSFolder
        {
            public string Path = "";
            public Dictionary<string, TFSFolder> Folders = new Dictionary<string, TFSFolder>();
            public Dictionary<string, TFSFile> Files = new Dictionary<string, TFSFile>();
            /// <summary>
            /// Returns file names ending in the pattern, so ".xnb" matches "x.xnb"; an empty
            /// pattern returns every name.
            /// </summary>
            public List<string> Directory(string pat)
            {
                var rt = new List<string>();
                if (pat == "")
                {
                    foreach (var ke in Files.Keys)
                    {
                        rt.Add(ke);
                    }
                }
                else
                {
                    foreach (var ke in Files.Keys)
                    {
                        if (ke.EndsWith(pat))
                            rt.Add(ke);
                    }
                }
                return rt;
            }
            /// <summary>
            /// Uses the same suffix match but yields file objects; since every name ends with the
            /// empty string, an empty pattern also returns all.
            /// </summary>
            public List<TFSFile> DirectoryFiles(string pat)
            {
                var rt = new List<TFSFile>();
                foreach (var ke in Files.Keys)
                {
                    if (ke.EndsWith(pat))
                        rt.Add(Files[ke]);
                }

                return rt;
            }
            /// <summary>
            /// Fills the folder from the TOC at "C\" plus the path, skipping names containing
            /// "preinstall". Each file is named path, backslash, entry, and records this folder's
            /// path as its source; a repeated name makes Add throw.
            /// </summary>
            public TFSFolder(string path,bool fromZip)
            {
                Path = path;
                TOCSystem.ContentTOC toc = new TOCSystem.ContentTOC("C\\" + path);
                foreach (var s in toc.GetFiles())
                {
                    if (!s.Contains("preinstall"))
                    {
                        
                            Files.Add(s, new TFSFile(path + "\\" + s,Path));
                        
                    }
                }


            }
            public TFSFolder(string path)
            {
                Path = path;
                foreach (var f in TransparentFileSystem.ContentFiles)
                {
                    var incfFile = f;
                    if (incfFile.StartsWith("C\\"))
                        incfFile = incfFile.Substring(2);
                    // Matching is by the folder's path and its separator; only names with no
                    // further backslash are kept.
                    if (Path == "" || incfFile.StartsWith(Path + "\\"))
                    {
                        if (Path != "")
                        {
                            incfFile = incfFile.Substring(Path.Length + 1);
                        }
                        
                        if (!incfFile.Contains("\\"))
                        {
                            if (!incfFile.EndsWith(".TOC"))
                            {

                                
                                    // Keyed and named relative to this folder, so entries reducing
                                    // to the same name, such as "C\a\x" and "a\x", make Add throw.
                                    Files.Add(incfFile, new TFSFile(incfFile));
                         
                            }
                            }
                    }
                }
                // For Path "a", entry "a\b\" trims to "a\b" and becomes child "b" with path "a\b";
                // "a\b\c\" reduces to "b\c" and is left for the "a\b" folder.
                foreach (var f in AllFolders)
                {
                    var incfFile = f;
                    if (incfFile.EndsWith("\\"))
                        incfFile = incfFile.Substring(0, incfFile.Length - 1);


                    // The root accepts every folder; deeper paths are cut to the part after this
                    // folder and its separator, and this folder itself is left out.
                    if (incfFile.StartsWith(Path + "\\") || Path == "")
                    {

                        var incfFile1 = incfFile;
                        if (incfFile.Length > Path.Length + 1)
                            incfFile1 = incfFile.Substring(Path.Length + 1);

                        // At the root the whole entry is the candidate, so only single-segment
                        // folders such as "a" become children.
                        if (Path == "") { incfFile1 = incfFile; }
                        if (incfFile1.EndsWith("\\"))
                            incfFile1 = incfFile1.Substring(0, incfFile1.Length - 1);
                        if (incfFile1 != "")
                        {
                            if (!incfFile1.Contains("\\"))
                            {
                                
                                    if (!Folders.ContainsKey(incfFile1))
                                    {
                                        var ch = incfFile1;
                                        if (path != "") ch = path + "\\" + incfFile1;
                                        // Names ending ".TOC" are filled from their listing and
                                        // get no subfolders; other children recurse, rescanning
                                        // both shared lists.
                                        if (ch.EndsWith(".TOC"))
                                        {
                                            Folders.Add(incfFile1, new TFSFolder(ch,true));
                                        }
                                        else Folders.Add(incfFile1, new TFSFolder(ch));
                                    }
                                }
                        }
                    }
                }

            }
           

        }

        public class TFSFile
        {
            public string FileName = "";
            /// <summary>
            /// Holds the owning folder's path for files listed by a TOC; stays null for files taken
            /// from the content list.
            /// </summary>
            public string sourceZip = null;

            public TFSFile(string filename)
            {
                FileName = filename;
                
            }
            public TFSFile(string filename,string sourcezip)
            {
                FileName = filename;
                sourceZip = sourcezip;

            }
            public MemoryStream GetStream()
            {
                var fstream = new MemoryStream();

                return fstream;
            }
        }

        public TFSFolder RootFolder;
    }


}
