using System;
using System.Collections.Generic;
using Velletra.Base.Net;

namespace Velletra.Base.Serialization
{
    /// <summary>
    /// List and nullable-value forms over IBinaryWriter and IBinaryReader. A null list or value
    /// survives the round trip as null.
    /// </summary>
    public static class BinaryStreamHelpers
    {
        public static void WriteList<T>(List<T> list, IBinaryWriter writer) where T : IBinaryStreamSerializable
        {
            writer.Write(list);
        }

        public static void WriteList<T>(List<T> list, IBinaryWriter writer, Action<T, IBinaryWriter> writeItem)
        {
            writer.Write(list, (w, item) => writeItem(item, w));
        }

        public static void ReadList<T>(out List<T> list, IBinaryReader reader) where T : IBinaryStreamSerializable
        {
            list = reader.ReadList<T>();
        }

        public static void ReadList<T>(out List<T> list, IBinaryReader reader, Func<IBinaryReader, T> readItem)
        {
            list = reader.ReadList(readItem);
        }

        /// <summary>
        /// A flag saying whether a value follows, then the value.
        /// </summary>
        public static void WriteAllowNull<T>(this IBinaryWriter writer, T value) where T : class, IBinaryStreamSerializable
        {
            writer.Write(value != null);
            if (value != null)
                value.Write(writer);
        }

        public static T ReadAllowNull<T>(this IBinaryReader reader) where T : class, IBinaryStreamSerializable, new()
        {
            if (!reader.ReadBoolean())
                return null;
            var value = new T();
            value.Read(reader);
            return value;
        }
    }
}
