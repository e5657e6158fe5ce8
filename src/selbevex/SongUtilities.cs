/*
 * Edits a song's block grid, with x as column and y as channel row: clearing a rectangle,
 * snapshotting one into a CopyBufferModel, and pasting a buffer back onto channels whose format
 * matches. Clearing and copying both call DoSongEnd on the song before they read SongLength. The
 * same class lists .EZ5 files from a SaveDevice and puts a single placeholder entry in place of a
 * null result. LoadFileDates recognises that placeholder by its filename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EZStorage;
using selbevex;
using Microsoft.Xna.Framework;

namespace selbevex
{
	public class SongUtilities
	{

		/// <summary>
		/// Builds an empty block with no pack or loop, slice -1, and four fresh automation systems
		/// indexed 0 to 3.
		/// </summary>
		public SongData.BlockData ClearBlock()
		{
			SongData.BlockData Block = new SongData.BlockData();
			Block.Pack = null;
			Block.Loop = null;
			Block.Slice = -1;
			for (int i = 0; i < 4; i++)
			{
				Block.AutomationSystem[i] = new SongData.AutomationSystem(i);
			}
			return Block;
		}

        /// <summary>
        /// Returns the value it is given, unchanged.
        /// </summary>
        public SongData.BlockData BlockCopy(SongData.BlockData InputBlock)
        {
            return InputBlock;
        }

        /// <summary>
        /// Corners may be given in either order because Min and Max normalise them, and both ends
        /// are inclusive. For example, CopyStart 5, CopyEnd 2, topY 3 and botY 1 clears columns 2
        /// to 5 on rows 1 to 3.
        /// </summary>
        public void ClearArea(SongData inputsong, int CopyStart, int CopyEnd, int topY, int botY)
        {
            inputsong.DoSongEnd();
            int actualStart = Math.Min(CopyStart, CopyEnd);
			int actualEnd = Math.Max(CopyStart, CopyEnd);
            int actualBottom = Math.Max(topY, botY);
            int actualTop = Math.Min(topY, botY);
            for (int x = actualStart; x <= actualEnd; x++)
            {
                for (int y = actualTop; y <= actualBottom; y++)
                {
                	// Columns at or past SongLength are skipped, but rows are not range-checked
                	// here and go straight to SafeSetBlock.
                	if (x<inputsong.SongLength) inputsong.SafeSetBlock(x, y, ClearBlock());
                }
            }
        }

        public CopyBufferModel MakeCopyBuffer(SongData inputsong, int CopyStart, int CopyEnd, int topY, int botY)
        {
            inputsong.DoSongEnd();
            int actualBottom = Math.Max(topY, botY);
            int actualTop = Math.Min(topY, botY);
            int actualStart = Math.Min(CopyStart, CopyEnd);
            // The read end is capped at SongLength, but copyXLength uses the uncapped end. With
            // CopyStart 2, CopyEnd 9 and SongLength 6, the buffer gets 8 columns, only columns 0
            // to 4 are filled from song columns 2 to 6, and columns 5 to 7 stay null.
            int actualEnd = Math.Min(inputsong.SongLength, Math.Max(CopyStart, CopyEnd));
            int copyXLength = Math.Max(CopyStart, CopyEnd) - actualStart;
            int copyYLength = actualBottom - actualTop;
        
            // Source keeps CopyStart exactly as passed, not the normalised left edge, together
            // with the top row; PasteOverwrite reads Source.Y to match channel formats.
            var copyBuffer = new CopyBufferModel()
            {
                Source = new Vector2(CopyStart, actualTop),
                CopyData = new SongData.BlockData[copyXLength + 1, copyYLength + 1]
            };
            // Both buffer indices start at -1 and are incremented before use, so the buffer is
            // filled from 0 while the song is read from the normalised corner.
            for (int x = actualStart, bufferX = -1; x <= actualEnd; x++)
            {
                bufferX++;
                for (int y = actualTop, bufferY = -1; y <= actualBottom; y++)
                {
                    bufferY++;
                    // Each cell is a new BlockData constructed from the block that SafeGetBlock
                    // returns.
                    copyBuffer.CopyData[bufferX, bufferY] = new SongData.BlockData(inputsong.SafeGetBlock(x, y));
                }
            }
            return copyBuffer;
        }

        /// <summary>
        /// Pastes with the buffer's top-left at (xpos, ypos). Rows stop at the last channel, and
        /// columns are not bounded here. A row is written only if the target channel's format
        /// equals that of the channel it came from, at Source.Y + row. For example, rows copied
        /// from 1 and 2 and pasted at ypos 4 compare channel 4 with channel 1 and channel 5 with
        /// channel 2.
        /// </summary>
        public void PasteOverwrite(ref SongData inputsong, CopyBufferModel copybuffer, int xpos, int ypos)
        {
            for (int row = 0; row < copybuffer.CopyData.GetLength(1) && ypos + row < inputsong.Channels.Count; row++)
            {
                if (inputsong.Channels[ypos + row].ChannelFormat == inputsong.Channels[(int)copybuffer.Source.Y + row].ChannelFormat)
                {
                	for (int column = 0; column < copybuffer.CopyData.GetLength(0); column++)
                	{
                        // SafeSetBlock stores a copy, so pasting one buffer twice gives the song
                        // blocks of its own.
                        inputsong.SafeSetBlock(xpos + column, ypos + row, copybuffer.CopyData[column, row]);
                	}
                }
            }
        }

        /// <summary>
        /// Returns null for an empty list or for the placeholder list. Otherwise it returns an
        /// array one longer than the list, whose first n entries all get the same value parsed from
        /// a literal and whose last entry keeps its default.
        /// </summary>
        public System.DateTime[] LoadFileDates(SaveDevice saveDevice, string[] fileList)
        {
            if (fileList.Length >= 1)
            {
                // The placeholder LoadFiles returns when the folder holds no files.
                if (fileList[0] != "No Files...")
                {
                    System.DateTime[] dates = new DateTime[fileList.Length + 1];
                    int n = fileList.Length;
                    for (int i = 0; i < n; i++)
                    {
                        string path = saveDevice.BuildPath(fileList[i]);
                        dates[i] = System.Convert.ToDateTime("01/01/1971");
                    }
                    return dates;
                }
                else
                {
                    return null;
                }

            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Lists the device's root by passing an empty folder name.
        /// </summary>
        public IEnumerable<DirObject> LoadFiles(SaveDevice saveDevice)
        {
            return LoadFiles(saveDevice, "");
        }
        public IEnumerable<DirObject> LoadFiles(SaveDevice saveDevice, string Folder)
        {
            System.Diagnostics.Debug.WriteLine(" *** LOAD FILES *** " + Folder);

            // A backslash is appended to Folder, so the root call asks for a lone backslash, and
            // only .EZ5 files are requested.
            var files = saveDevice.GetFilesExtended(Folder + "\\", ".EZ5");
            // A null result becomes a one-item list holding the placeholder entry.
            if (files != null) return files;
            else
            {
                DirObject NoFiles = new DirObject();
                NoFiles.Filename = "No Files...";
                NoFiles.DateModified = System.Convert.ToDateTime("01/01/1970");
                NoFiles.DateCreated = System.Convert.ToDateTime("01/01/1970");
                NoFiles.Details = "";
                return new List<DirObject> { NoFiles };
            }
        }

        /// <summary>
        /// CopyData is indexed [column, row]. Source.X is the CopyStart that was passed, and
        /// Source.Y is the top row copied.
        /// </summary>
        public class CopyBufferModel
		{
			public SongData.BlockData[,] CopyData;
			public Vector2 Source;
		}
    }
}
