/*
 * Helpers that make ids, split a length-prefixed audio buffer into two files, and encode a Base64
 * variant that swaps '/' and '+' for '$' and '#'.
 */
using System;
using System.IO;

namespace Weldania.Video.Subtitles.Serialize
{
    public class DataHelper
    {
        public static string CreateGuid()
        {
            // Gives 32 lowercase hex characters, because the hyphens of the standard GUID format
            // are removed.
            return Guid.NewGuid().ToString().ToLower().Replace("-", "");
        }

        public static unsafe bool SavePcmData(byte[] data, string pcmPath, string spectrumPath)
        {
            if (data == null || data.Length < 8)
                return false;

            fixed (byte* p = data)
            {
                // The buffer starts with two ints read in the machine's byte order: the spectrum
                // length, then the PCM length. For example, 108 bytes with 40 and 60 pass the
                // check, the spectrum is written from offset 8 and the PCM from offset 48.
                var arr = (int*)p;
                var spectrumLength = arr[0];
                var pcmLength = arr[1];
                if (spectrumLength < 0 || pcmLength < 0 || data.Length != pcmLength + spectrumLength + 8)
                    return false;

                // A zero length writes no file, so an existing file at that path is left as it
                // was.
                if (spectrumLength > 0)
                    SaveData(spectrumPath, data, 8, spectrumLength);

                if (pcmLength > 0)
                    SaveData(pcmPath, data, 8 + spectrumLength, pcmLength);
            }
            return true;
        }

        static void SaveData(string path, byte[] data, int offset, int length)
        {
            using (var fs = new FileStream(path, FileMode.Create))
            {
                fs.Write(data, offset, length);
            }
        }

        public static byte[] ConvertFromBase64String(string dataStr)
        {
            // Undoes ConvertToBase64String's substitutions before standard decoding; '=' padding
            // is not changed in either direction.
            dataStr = dataStr.Replace("$", "/");
            dataStr = dataStr.Replace("#", "+");
            return Convert.FromBase64String(dataStr);
        }

        public static string ConvertToBase64String(byte[] data)
        {
            return Convert.ToBase64String(data).Replace("/", "$").Replace("+", "#");
        }
    }
}
