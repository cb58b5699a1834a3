/*
 * Copies count bytes, destination first like C memcpy; the destination is assumed to hold count
 * bytes.
 */
using System;

namespace Weldania.Utils
{
    public static class Std
    {
        public static unsafe void Memcpy(void* destination, void* source, int count)
        {
            Buffer.MemoryCopy(source, destination, count, count);
        }
    }
}
