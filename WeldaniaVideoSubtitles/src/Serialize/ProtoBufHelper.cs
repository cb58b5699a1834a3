/*
 * Wraps protobuf-net to turn a contract object into a byte array and back, using a new in-memory
 * stream for each call.
 */
using System;
using System.Linq;
using ProtoBuf;
using System.IO;

namespace Weldania.Video.Subtitles.Serialize
{
    public class ProtoBufHelper
    {
        public static Byte[] Serialize<T>(T t)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize<T>(temp, t);
                return temp.ToArray();
            }
        }

        public static T DeSerialize<T>(byte[] data)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                temp.Write(data, 0, data.Length);
                // Write leaves the position at the end, so the stream must be rewound or the
                // deserializer would see no data.
                temp.Position = 0;
                return Serializer.Deserialize<T>(temp);
            }
        }
    }
}
