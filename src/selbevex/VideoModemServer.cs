/*
 * Runs a two-way link that takes command text in through a Rock Band MIDI adapter read as a
 * GamePad and sends replies out by drawing coloured cells on screen. A background thread started
 * by StartServing polls the pad and packs the trigger and left-stick values into a 25-bit string.
 * Whenever the first bit flips, it decodes the other 24 bits into three characters, and a '~'
 * among them ends a command, which submitCMD splits, runs and answers. Replies go through SendCMD
 * into the static CommandList, which Draw renders two bits per cell each frame until the head
 * entry is removed, either after about 30 frames or by any incoming command. File commands share
 * one isolated-storage store, file name and read position, so 's' selects a file before 'c', 'h'
 * and 'l' read from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
// Rock Band's MIDI adapter will appear as a GamePad
// under MonoGame, so we need to access the GamePad
// class in order to use it.
using Microsoft.Xna.Framework.Input;

using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace selbevex
{
    /// <summary>
    /// Instance state such as frame counters, grid size and receive buffers belongs to one link,
    /// while the reply queue, file cursor, chunk size and console history are static and so shared
    /// by every instance and by both threads.
    /// </summary>
    public class VideoModemServer
    {

        // global variables                                                                                                                                                                                                                                                                               
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        string sendText;
        /// <summary>
        /// Bit string of the reply at the head of CommandList, rebuilt by Draw on each frame that
        /// has something to show.
        /// </summary>
        public static string sendBinary;        
        Texture2D px;
        GamePadState ps;
        SpriteFont font;

        /// <summary>
        /// Starting character offset for the cell walk in Draw; Draw sets it to 0 before every
        /// render.
        /// </summary>
        public static int position = 0;
        /// <summary>
        /// Pad slot polled by GetMidiNotes.
        /// </summary>
        public static PlayerIndex RockBandMidiAdapter = PlayerIndex.One;
        /// <summary>
        /// File cursor shared by the s, c, h and l commands: 's' sets the name and rewinds to 0,
        /// 'c' advances the position by each chunk it sends, and 'h' and 'l' read it without moving
        /// it.
        /// </summary>
        public static string StoredFileName = "";
        public static int StoredPosition = 0;

        /// <summary>
        /// Bit string Draw showed on the previous frame; comparing against it detects a new head
        /// reply, and it is cleared whenever nothing is drawn so the same reply queued again later
        /// still counts as new.
        /// </summary>
        public static string LastCommand = "";
        /// <summary>
        /// Replies waiting to be drawn, head first. SendCMD adds and submitCMD removes on the
        /// polling thread, Draw removes on the drawing side; these changes are made under a lock on
        /// the list itself.
        /// </summary>
        public static List<string> CommandList = new List<string>();
        /// <summary>
        /// Created once when the type is first used; every file command (x, s, c, h, l, direntry,
        /// dircount) goes through this store.
        /// </summary>
        static IsolatedStorageFile IS = GetUserStoreAsAppropriateForCurrentPlatform();

        /// <summary>
        /// Bytes per 'c' chunk and per 'h'/'l' preview; 'setchunksize N' replaces it for all
        /// instances.
        /// </summary>
        public static int chunksize = 904;

        public static IsolatedStorageFile GetUserStoreAsAppropriateForCurrentPlatform()
        {
            //The method 'System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication()' is not supported and throws 'System.NotSupportedException'.
            return IsolatedStorageFile.GetUserStoreForDomain();
        }
        /// <summary>
        /// Frames the current head reply has been drawn; once it exceeds mxframe (30) Draw drops
        /// the head.
        /// </summary>
        int framect = 0;
        int mxframe = 30;
        int countdown = 0;
        int ctr = 0;
        /// <summary>
        /// Flips each time a new reply reaches the head; Draw turns it into a leading '00' or '10',
        /// so the first cell is blue for one reply and green for the next.
        /// </summary>
        bool tictoc = false;
        /// <summary>
        /// Cells per row; with ynn it sets the cell size in the constructor.
        /// </summary>
        int xn = 64;
        int yn = 48;
        int ynn = 51;
        /// <summary>
        /// Pixels taken off each cell's width and height; padding / 2 is integer 0, so cells start
        /// exactly on the grid.
        /// </summary>
        int padding = 1;
        /// <summary>
        /// Polls since the toggle bit last changed; more than 1000 such polls discard a
        /// half-received command in prc.
        /// </summary>
        int dn = 0;
        int xw = 0;
        int yw = 0;
        /// <summary>
        /// Both samples start with 'X', which never equals '0' or '1', so the first poll always
        /// counts as a toggle change and is decoded.
        /// </summary>
        string bin1 = "X00000000";
        string bigbin = "";
        string bin2 = "X00000000";
        /// <summary>
        /// Characters received so far for the command being assembled.
        /// </summary>
        string prc = "";
        float sba = 0;

        /// <summary>
        /// Set once StartServing has launched the polling thread.
        /// </summary>
        public bool Active = false;
        /// <summary>
        /// Value carried by the last 'd' command.
        /// </summary>
        public string shortCode = "";


        // constructor
        public VideoModemServer(Texture2D PIXEL, SpriteBatch sb)
        {
            // Draw issues spriteBatch.Draw calls without Begin or End, so the caller has to wrap
            // Draw in its own Begin/End pair.
            spriteBatch = sb;
            px = PIXEL;
            // Integer division gives 580 / 64 = 9 px per column and 440 / 51 = 8 px per row.
            xw = 580 / xn;
            yw = 440 / ynn;



        }

        /// <summary>
        /// Each call starts another polling thread, and all of them would share the same sample and
        /// buffer fields.
        /// </summary>
        public void StartServing()
        {

            //Start dumping binary to video communication
            Thread th = new Thread(new ThreadStart(updateTXT));
            // A background thread does not keep the process alive, so the polling loop ends with
            // the application.
            th.IsBackground = true;
            th.Start();
            Active = true;
        }

        /// <summary>
        /// Concatenates CharToBinary of each character, so 'Hi' (72, 105) becomes
        /// '0100100001101001'. Non-empty input already yields at least 8 digits, so the 7-digit pad
        /// only changes an empty input.
        /// </summary>
        public static string StringToBinary(string input)
        {
            string rv = "";
            int lastPercent = 0;
            for (int i = 0; i < input.Length; i++)
            {
                int thisPercent = (int)(((float)i / (float)input.Length) * 100);
                if (thisPercent != lastPercent)
                {
                    lastPercent = thisPercent;
                }

                rv += (CharToBinary(input.Substring(i, 1)));
            }

            while (rv.Length < 7)
            {
                rv = "0" + rv;
            }

            return rv;
        }

        /// <summary>
        /// Writes the character's UTF-16 code in base 2, padded to at least 8 digits: 'A' (65)
        /// gives '1000001', padded to '01000001'. Codes above 255 give more than 8 digits, and
        /// codes above 32767 turn negative in the short cast, which Convert prints as 16
        /// two's-complement digits.
        /// </summary>
        public static string CharToBinary(string input)
        {
            string rv = "";
            char value = Convert.ToChar(input);
            short number = (short)value;
            rv = Convert.ToString(number, 2);
            while (rv.Length < 8)
            {
                rv = "0" + rv;
            }
            return rv;
        }

        /// <summary>
        /// Splits a 16-bit value into bytes in memory order: on little-endian hosts byte1 is the
        /// low byte and byte2 the high byte, on big-endian hosts the reverse.
        /// </summary>
        static void FromShort(short number, out byte byte1, out byte byte2)
        {
            if (BitConverter.IsLittleEndian)
            {
                byte2 = (byte)(number >> 8);
                byte1 = (byte)(number & 255);
            }
            else
            {
                byte1 = (byte)(number >> 8);
                byte2 = (byte)(number & 255);
            }
        }

        /// <summary>
        /// Packs the pad state into 25 '0'/'1' characters, most significant bit first: 8 bits of
        /// the left trigger scaled to 0-255, 8 bits of the right trigger, then 9 bits derived from
        /// the left stick's X value. The first character, the top bit of the left trigger, is the
        /// toggle updateTXT watches.
        /// </summary>
        public static string GetMidiNotes()
        {
            // No dead zone, so small stick and trigger values reach the bit packing unchanged.
            GamePadState gamePadState = GamePad.GetState(RockBandMidiAdapter, GamePadDeadZone.None);

            float xxx = (float)gamePadState.ThumbSticks.Left.X;
            // Scales the stick's -1..1 range to a signed 16-bit value; -1.0 gives -32768.
            short num = (short)(xxx * 32768);

            byte b, c;
            // c is passed first, so on a little-endian host c gets the low byte and b the high
            // byte.
            FromShort(num, out c, out b);

            // The high byte's top bit becomes the lowest bit of the doubled low byte, giving a
            // 9-bit value 0-511 in oc. Example: -1.0 gives 0x8000, so b = 128 and c = 0, ccc = 0 *
            // 2 + 1 = 1, and the stick adds '000000001'.
            int rv = (int)b;
            int ccc = (int)c * 2;
            if (rv >= 128)
            {
                rv = rv - 128;
                ccc = ccc + 1;
            }

            int oc = ccc;

            string mbin = "";
            int nn = 128;

            // Each 8-bit block is written greedily from 128 down to 1: a trigger at 0.5 gives
            // (int)127.5 = 127 and '01111111'.
            int nny = (int)(gamePadState.Triggers.Left * 255);
            while (nn >= 1)
            {
                if (nny >= nn)
                {
                    nny = nny - nn;
                    mbin += "1";
                }
                else
                {
                    mbin += "0";
                }
                nn = (int)(nn / 2);
            }
            nn = 128;

            nny = (int)(gamePadState.Triggers.Right * 255);
            while (nn >= 1)
            {
                if (nny >= nn)
                {
                    nny = nny - nn;
                    mbin += "1";
                }
                else
                {
                    mbin += "0";
                }
                nn = (int)(nn / 2);
            }

            // Starts at 256 so all nine bits of oc, up to 511, fit.
            nn = 256;
            nny = oc;
            while (nn >= 1)
            {
                if (nny >= nn)
                {
                    nny = nny - nn;
                    mbin += "1";
                }
                else
                {
                    mbin += "0";
                }

                nn = (int)(nn / 2);
            }

            return mbin;
        }

        private bool quitGame = false;
        static string consoleHistory = "";

        /// <summary>
        /// Each pass keeps the previous sample and takes a fresh one; a change in the first
        /// character marks a new frame of 24 data bits.
        /// </summary>
        private void updateTXT()
        {
            while (!(quitGame))
            {


                bin2 = bin1;
                bin1 = GetMidiNotes();


                if (bin1.Substring(0, 1) != bin2.Substring(0, 1))
                {
                    // Drops the toggle bit and keeps 24 data bits, read as three bytes from
                    // indexes 0-7, 8-15 and 16-23.
                    string segment = bin1.Substring(1, 24);
                    bigbin += segment;
                    byte nn = 0;
                    byte rnot = 0;
                    byte bnot = 0;
                    // Within each block index 0 is worth 128 and index 7 is worth 1, so '01111110'
                    // gives 126.
                    if (segment.Substring(7, 1) == "1") { nn += (byte)1; }
                    if (segment.Substring(6, 1) == "1") { nn += 2; }
                    if (segment.Substring(5, 1) == "1") { nn += (byte)4; }
                    if (segment.Substring(4, 1) == "1") { nn += (byte)8; }
                    if (segment.Substring(3, 1) == "1") { nn += (byte)16; }
                    if (segment.Substring(2, 1) == "1") { nn += (byte)32; }
                    if (segment.Substring(1, 1) == "1") { nn += (byte)64; }
                    if (segment.Substring(0, 1) == "1") { nn += (byte)128; }

                    if (segment.Substring(15, 1) == "1") { rnot += (byte)1; }
                    if (segment.Substring(14, 1) == "1") { rnot += 2; }
                    if (segment.Substring(13, 1) == "1") { rnot += (byte)4; }
                    if (segment.Substring(12, 1) == "1") { rnot += (byte)8; }
                    if (segment.Substring(11, 1) == "1") { rnot += (byte)16; }
                    if (segment.Substring(10, 1) == "1") { rnot += (byte)32; }
                    if (segment.Substring(9, 1) == "1") { rnot += (byte)64; }
                    if (segment.Substring(8, 1) == "1") { rnot += (byte)128; }

                    if (segment.Substring(23, 1) == "1") { bnot += (byte)1; }
                    if (segment.Substring(22, 1) == "1") { bnot += 2; }
                    if (segment.Substring(21, 1) == "1") { bnot += (byte)4; }
                    if (segment.Substring(20, 1) == "1") { bnot += (byte)8; }
                    if (segment.Substring(19, 1) == "1") { bnot += (byte)16; }
                    if (segment.Substring(18, 1) == "1") { bnot += (byte)32; }
                    if (segment.Substring(17, 1) == "1") { bnot += (byte)64; }
                    if (segment.Substring(16, 1) == "1") { bnot += (byte)128; }

                        
                    // Each byte becomes one character, so every frame adds exactly three
                    // characters to prc.
                    prc += ( (char)nn).ToString();
                    prc += ( (char)(rnot)).ToString();
                    prc += ((char)bnot).ToString();

                    //if any byte has a tilde, we are done;
                    if (nn == Convert.ToChar("~") || bnot == Convert.ToChar("~") || rnot == Convert.ToChar("~"))
                    {
                        System.Diagnostics.Debug.WriteLine("T: " + prc);
                        // Leading and trailing whitespace is removed, and prc is emptied before
                        // submitCMD runs so the next command starts fresh.
                        prc = prc.Trim();
                        string st = prc;
                        prc = "";
                        submitCMD(st);
                        dn = 0;
                    }

                    dn = 0;

                }
                else
                {
                    // No new frame this poll; the count is in polls rather than time, since the
                    // loop does not wait between samples.
                    dn++;
                    if (dn > 1000)
                    {
                        prc = "";
                        dn = 0;
                    }
                }

                
                // Sleep(0) gives the rest of the time slice to other ready threads without adding
                // a fixed delay.
                Thread.Sleep(0);


            }

        }

        /// <summary>
        /// Runs each '~'-separated command and queues any reply with SendCMD. The command is
        /// direntry, dircount or setchunksize if the text starts with that word, otherwise its
        /// first character; txt is the rest after that first character, so for 'sfile.mid' the
        /// command is 's' and txt is 'file.mid'.
        /// </summary>
        public void submitCMD(string cmdl)
        {
            System.Diagnostics.Debug.WriteLine(cmdl);
            //split by in case someone entered more than 1
            string[] cmds = cmdl.Split("~".ToCharArray());
            foreach (string cmd in cmds)
            {

                if (cmd.Trim() != "")
                {
                    consoleHistory = consoleHistory + ">" + cmd + "\n";

                    // Splits on spaces, so 'direntry 3' gives arr[1] = '3'; commands that read
                    // arr[1] need a space before their argument.
                    string[] arr = cmd.Split(" ".ToCharArray());

                    string txt = cmd.Substring(1);
                    string txtWithoutParam1 = "";
                    if (arr.Length > 1)
                    {
                        // Removes every occurrence of ' ' + arr[1] from txt; the result only
                        // appears in debug output below.
                        txtWithoutParam1 = txt.Replace(" " + arr[1], "");
                    }

                    for (int i = 0; i < arr.Length; i++)
                    {
                        consoleHistory = consoleHistory + Convert.ToString(i) + ":" + arr[i] + "\n";
                    }

                    txt = txt.Trim();
                    txtWithoutParam1 = txtWithoutParam1.Trim();




                    // The full words are tried first, so 'dircount' and 'direntry' are not taken
                    // as the single-letter 'd' command.
                    string command = new[] { "direntry", "dircount", "setchunksize" }.FirstOrDefault(cmd.StartsWith) ?? cmd.Substring(0, 1);


                    System.Diagnostics.Debug.WriteLine("Processing Command: '" + command + "'");

                    //we have the command, so we can remove the first element from command list
                    lock (CommandList)
                        if (CommandList.Count > 0)
                            CommandList.Remove(CommandList[0]);


                    // Every non-empty command has already retired one queued reply above, so a
                    // reply from this command joins the queue behind whatever is left.
                    switch (command)
                    {

                        // Deletes the named file at the store root.
                        case ("x"):
                            IS.DeleteFile("\\" + txt);
                            break;
                        case ("d"):
                            {
                                shortCode = txt;
                                System.Diagnostics.Debug.WriteLine("vms shortcode:" + shortCode);
                            }
                            break;
                        // Drops a further reply on top of the one removed above, so 'g' retires
                        // two.
                        case ("g"):
                            {

                                lock (CommandList)
                                    if (CommandList.Count > 0)
                                        CommandList.Remove(CommandList[0]);

                            }
                            break;
                        case ("direntry"):
                            {

                                // Replies with the Nth name (0-based) in ReceivedSongs as
                                // 'direntry:---N|name'; a missing or out-of-range N throws, and
                                // this case has no catch.
                                List<string> dir = new List<string>(IS.GetFileNames(@"ReceivedSongs\*.*"));
                                SendCMD("direntry:---" + arr[1] + "|" + dir[Convert.ToInt32(arr[1])]);
                            }
                            break;

                        case ("dircount"):
                            {

                                // The valid direntry indexes run from 0 to this count minus 1.
                                List<string> dir = new List<string>(IS.GetFileNames(@"ReceivedSongs\*.*"));

                                SendCMD("dircount:---" + dir.Count().ToString());
                            }
                            break;


                        case ("s"):
                            try
                            {

                                // The file is selected and the cursor rewound even if the open
                                // below fails; the reply carries the size in bytes, and on any
                                // error nothing is queued.
                                string fn = txt.Trim();
                                System.Diagnostics.Debug.WriteLine("getting file size '" + fn + "'");
                                StoredFileName = fn;
                                StoredPosition = 0;
                                using (var fileStream = IS.OpenFile(fn, FileMode.Open))
                                {
                                    SendCMD("fs:---" + Convert.ToString(fileStream.Length));
                                }

                            }
                            catch
                            {

                            }
                            break;
                        case ("c"):
                            try
                            {


                                // Sends the next chunk from StoredPosition and advances it. With
                                // 2000 bytes and chunksize 904 the chunks are 904, 904 and 192,
                                // after which chunknow is 0 and an empty 'chunk:---' is sent
                                // without moving the cursor.
                                string st = StoredFileName;

                                // With no file selected by 's', no reply is queued.
                                if (st != "")
                                {
                                    using (var fileStream = IS.OpenFile(st, FileMode.Open))
                                    {
                                        int pos = StoredPosition;

                                        // Read the source file into a byte array.
                                        byte[] bytes = new byte[fileStream.Length];

                                        int chunknow = chunksize;

                                        if ((pos + chunknow) > fileStream.Length)
                                        {
                                            chunknow = (int)(fileStream.Length - pos);
                                        }

                                        int numBytesToRead = (int)fileStream.Length;
                                        fileStream.Read(bytes, 0, numBytesToRead);

                                        string chunk = "";
                                        for (int i = 0; i < chunknow; i++)
                                        {
                                            // Each byte is cast straight to a char, so the chunk
                                            // has one character per byte with codes 0-255.
                                            chunk += ((char)bytes[i+pos]).ToString();
                                        }

                                        System.Diagnostics.Debug.WriteLine("**" + chunk + "**");
                                        SendCMD("chunk:---" + chunk);

                                        StoredPosition = StoredPosition + chunknow;
                                    }
                                }
                            }
                            catch
                            {

                            }
                            break;

                        case ("h"):
                            {
                                try
                                {
                                    // Hashes the chunk the next 'c' would send at the current
                                    // cursor, without advancing it; the reply is that string's
                                    // GetHashCode value.
                                    string iso = StoredFileName;
                                    System.Diagnostics.Debug.WriteLine("Filename:" + txtWithoutParam1);

                                    using (var fileStream = IS.OpenFile(iso, FileMode.Open))
                                    {
                                        int pos = Convert.ToInt32(StoredPosition);

                                        // Read the source file into a byte array.
                                        byte[] bytes = new byte[fileStream.Length];

                                        int chunknow = chunksize;

                                        if ((pos + chunknow) > fileStream.Length)
                                        {
                                            chunknow = (int)(fileStream.Length - pos);
                                        }

                                        int numBytesToRead = (int)fileStream.Length;
                                        fileStream.Read(bytes, 0, numBytesToRead);

                                        string chunk = "";
                                        for (int i = 0; i < chunknow; i++)
                                        {
                                            chunk += ((char)bytes[i+pos]).ToString();
                                        }
                                        SendCMD("csum:---" + chunk.GetHashCode());
                                    }
                                }
                                catch
                                {

                                }
                                break;
                            }

                        case ("l"):
                            {
                                try
                                {
                                    // Same chunk as 'h' at the current cursor; the reply is its
                                    // length, which equals chunknow because each byte becomes one
                                    // char.
                                    string iso = StoredFileName;
                                    System.Diagnostics.Debug.WriteLine("Filename:" + txtWithoutParam1);

                                    using (var fileStream = IS.OpenFile(iso, FileMode.Open))
                                    {
                                        int pos = StoredPosition;

                                        // Read the source file into a byte array.
                                        byte[] bytes = new byte[fileStream.Length];

                                        int chunknow = chunksize;
                                        if ((pos + chunknow) > fileStream.Length)
                                        {
                                            chunknow = (int)(fileStream.Length - pos);
                                        }

                                        int numBytesToRead = (int)fileStream.Length;
                                        fileStream.Read(bytes, 0, numBytesToRead);

                                        string chunk = "";
                                        for (int i = 0; i < chunknow; i++)
                                        {
                                            chunk += ((char)bytes[i+pos]).ToString();
                                        }

                                        SendCMD("dlen:---" + chunk.Length.ToString());
                                    }
                                }
                                catch
                                {

                                }
                                break;
                            }

                        case ("setchunksize"):
                            {
                                // Applies to all later c, h and l commands; the current cursor is
                                // kept.
                                chunksize = Convert.ToInt32(arr[1]);
                            }
                            break;

                        case ("p"):
                            {
                                // Replies with an empty payload after the ':---' separator that
                                // every reply uses.
                                SendCMD("pong:---");
                            }
                            break;

                        default:
                            {
                                // Unknown commands only add a console line; no reply is queued.
                                addConsoleText("Unknown Command");
                            }
                            break;
                    }
                }
            }
        }

        static bool sentOk = false;

        private static void dataSent(IAsyncResult result)
        {
            sentOk = true;
        }

        public static void playPing()
        {

        }

        /// <summary>
        /// The reply is not drawn now but once it reaches the head of CommandList in Draw.
        /// </summary>
        public void SendCMD(string txtToSend)
        {
            System.Diagnostics.Debug.WriteLine("sending cmd: '" + txtToSend + "'");
            lock (CommandList)
                CommandList.Add(txtToSend);

        }

        public static string GetBinary(string txt)
        {
            string rv = "";
            rv = "}%%%S}";
            rv += txt;
            rv += "}%%%E}";


            string cw = StringToBinary(txt);

            return cw;

        }

        /// <summary>
        /// Appends to the static console history, ignoring blank text.
        /// </summary>
        public void addConsoleText(string txt)
        {
            if (txt.Trim() == "")
                return;

            consoleHistory = consoleHistory + txt + "\n";
        }

        /// <summary>
        /// Renders the head reply, two bits per cell, and retires it after enough frames. framect
        /// is incremented before the change test, so it is reset to 0 on the frame a new reply
        /// first appears.
        /// </summary>
        public void Draw()
        {
            if (CommandList.Count == 0)
            {
                LastCommand = "";
                return;
            }

            //keep Sending until server grabs command and pops it off the list, 
            framect++;
            // A reply still at the head after 30 more frames is dropped even if no command came
            // in.
            if (framect > mxframe)
            {
                framect = 0;
                lock (CommandList)
                    if (CommandList.Count > 0)
                        CommandList.Remove(CommandList[0]);
            }



            //nothing on the stack..so break
            if (CommandList.Count == 0)
            {
                LastCommand = "";
                return;
            }


            // Read under the lock because the polling thread may remove the head between the count
            // checks above and this read.
            lock (CommandList)
                sendBinary = CommandList.Count > 0 ? StringToBinary(CommandList[0]) : "";
            string s = sendBinary.Trim();

            if (string.IsNullOrEmpty(s))
            {
                LastCommand = "";
                return;
            }

            // The prefix uses tictoc as it was before the change test below, so a new reply shows
            // its new prefix from its second frame.
            if (tictoc)
            {
                s = "00" + s;
            }
            else
            {
                s = "10" + s;
            }

            //if command is different, we moved to a different command, so the command did change
            if (sendBinary != LastCommand)
            {
                // Restarting framect gives each new reply its full 30-frame window.
                framect = 0;
                countdown = 0;
                tictoc = !tictoc;
                LastCommand = sendBinary;
                System.Diagnostics.Debug.WriteLine("cmd change");
            }

            position = 0;
            // A row of 64 cells at 2 bits each covers 128 bits, more than s.Length / 64 + 1 rows
            // need; a 'pong:---' reply is 66 bits, giving 33 cells on the first of 2 rows, and
            // positions past the end are skipped by the cc check.
            int rows = (s.Length / 64)+1;
            // cc starts two before position so the first += 2 lands on position itself.
            int cc=position-2;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < xn; j++)
                {
                    cc += 2;
                    if (cc < s.Length)
                    {
                        // cc + 1 stays inside s while every character code is below 256, since s
                        // is then two prefix bits plus 8 bits per character, an even length.
                        string t1 = s.Substring(cc, 1);
                        string t2 = s.Substring(cc + 1, 1);

                        // First bit 1 gives green and second bit 1 sets red to 192, so 00 is blue,
                        // 10 green, 01 blue with red, and 11 green with red.
                        Color col = Color.Blue;
                        if (t1 == "1") col = new Color(0f, 1f, 0f);
                        if (t2 == "1") col.R = 192;
                        // Cell j of row i sits at x = 36 + 9j, y = 8i, 8 px wide and 7 px high;
                        // cell 3 of row 1 is at (63, 8).
                        spriteBatch.Draw(px, new Rectangle(36 + (j * xw + padding / 2), i * yw + +padding / 2, xw - padding, yw - padding), col);
                    }
                }
            }
        }
    }




    public enum SessionProp
    {
        gametype,
    }
}
