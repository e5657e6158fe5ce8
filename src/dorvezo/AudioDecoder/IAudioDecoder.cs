/*
 * Declares a decoder contract: the file extensions it supports, and raw bytes decoded into a pair
 * of byte arrays.
 */
using System.Collections.Generic;

namespace dorvezo.AudioDecoder
{
    public interface IAudioDecoder
    {
        List<string> SupportedExtensions();
        (byte[], byte[]) DecodeAudio(byte[] rawData);
    }
}
