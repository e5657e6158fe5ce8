using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace selbevex
{
    public static class Funzip
    {
        /// <summary>
        /// Text written as Base64 of GZip-compressed UTF-8, back to the text.
        /// </summary>
        public static string UnZip(string value)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(value.Trim())))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
