/*
 * Defines writer and reader interfaces for typed binary values, with stream implementations built
 * on BinaryWriter and BinaryReader. Byte arrays and strings carry an Int32 length, with -1 for
 * null, and strings are encoded as UTF-8 bytes. Lists carry an Int32 count, also -1 for null,
 * followed by their items. Nothing in the stream marks a value's type, so a reader must ask for
 * the same kinds in the same order the writer emitted them. Generic list items go out through
 * WriteValue on the writer side and come back through Read<T> on the reader side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Velletra.Base.Math;

namespace Velletra.Base.Net
{
    public interface IBinaryWriter
    {
        void Write(Int32 value);
        void Write(UInt32 value);
        void Write(Int64 value);
        void Write(bool value);
        void Write(float value);
        /// <summary>
        /// A null string is written apart from an empty one and reads back as null.
        /// </summary>
        void Write(string value);
        /// <summary>
        /// The bytes alone, with no length; the reader must know how many to take.
        /// </summary>
        void Write(byte[] bytes);
        void Write(Guid value);
        void Write(Int2 value);
        void Write(Enum value);
        void Write(IBinaryStreamSerializable value);
        /// <summary>
        /// A count, then each item as the single-value Write would write it; a null list has a
        /// count of -1.
        /// </summary>
        void Write<T>(List<T> list);
        void Write<T>(List<T> list, Action<IBinaryWriter, T> writeItem);
        /// <summary>
        /// The length, then the bytes; null has a length of -1.
        /// </summary>
        void WriteByteArray(byte[] bytes);
    }

    public interface IBinaryReader
    {
        Int32 ReadInt32();
        UInt32 ReadUInt32();
        Int64 ReadInt64();
        bool ReadBoolean();
        float ReadSingle();
        string ReadString();
        byte[] ReadBytes(int count);
        byte[] ReadByteArray();
        /// <summary>
        /// Reads a single value of the kinds a list may hold: Int2, Guid, enums, strings and
        /// IBinaryStreamSerializable types with a parameterless constructor.
        /// </summary>
        T Read<T>();
        List<T> ReadList<T>();
        List<T> ReadList<T>(Func<IBinaryReader, T> readItem);
    }

    /// <summary>
    /// IBinaryWriter over a stream, little-endian.
    /// </summary>
    public class BinaryStreamWriter : IBinaryWriter
    {
        private readonly BinaryWriter w;

        public BinaryStreamWriter(Stream stream)
        {
            // The true argument leaves the stream open when the writer is disposed. Strings do not
            // use BinaryWriter's own string format; they go through WriteByteArray.
            w = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        public void Write(Int32 value)
        {
            w.Write(value);
        }

        public void Write(UInt32 value)
        {
            w.Write(value);
        }

        public void Write(Int64 value)
        {
            w.Write(value);
        }

        public void Write(bool value)
        {
            w.Write(value);
        }

        public void Write(float value)
        {
            w.Write(value);
        }

        public void Write(byte[] bytes)
        {
            w.Write(bytes);
        }

        public void Write(Guid value)
        {
            // A Guid is always 16 bytes with no length, so the reader takes exactly 16.
            w.Write(value.ToByteArray());
        }

        public void Write(Enum value)
        {
            // Enums are written as Int32, so Read<T> can rebuild them. An underlying value outside
            // the Int32 range makes Convert.ToInt32 throw OverflowException.
            w.Write(Convert.ToInt32(value));
        }

        public void Write(IBinaryStreamSerializable value)
        {
            value.Write(this);
        }

        public void Write(string value)
        {
            // For example, "hi" becomes length 2 followed by its two bytes, "" becomes length 0,
            // and null becomes length -1 with no bytes.
            WriteByteArray(value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        public void Write(Int2 value)
        {
            // The order is x then y. The reader's Int2 case reads them back in that order because
            // C# evaluates constructor arguments left to right.
            w.Write(value.x);
            w.Write(value.y);
        }

        public void Write<T>(List<T> list)
        {
            // Each item is boxed and dispatched by its runtime type. A null item, or an item of
            // any other type, reaches the default case and throws NotSupportedException.
            Write(list, (writer, item) => WriteValue(item));
        }

        public void Write<T>(List<T> list, Action<IBinaryWriter, T> writeItem)
        {
            // For example, a list of three items writes 3 and then the items, while a null list
            // writes only -1.
            w.Write(list?.Count ?? -1);
            if (list == null)
                return;
            foreach (var item in list)
                writeItem(this, item);
        }

        public void WriteByteArray(byte[] bytes)
        {
            w.Write(bytes?.Length ?? -1);
            if (bytes != null)
                w.Write(bytes);
        }

        private void WriteValue(object value)
        {
            switch (value)
            {
                case string s: Write(s); break;
                case Enum e: Write(e); break;
                case IBinaryStreamSerializable s: Write(s); break;
                default: throw new NotSupportedException($"Cannot write {value?.GetType()}");
            }
        }
    }

    /// <summary>
    /// IBinaryReader over a stream, reading what BinaryStreamWriter writes.
    /// </summary>
    public class BinaryStreamReader : IBinaryReader
    {
        private readonly BinaryReader r;

        public BinaryStreamReader(Stream stream)
        {
            r = new BinaryReader(stream, Encoding.UTF8, true);
        }

        public Int32 ReadInt32() { return r.ReadInt32(); }
        public UInt32 ReadUInt32() { return r.ReadUInt32(); }
        public Int64 ReadInt64() { return r.ReadInt64(); }
        public bool ReadBoolean() { return r.ReadBoolean(); }
        public float ReadSingle() { return r.ReadSingle(); }

        public byte[] ReadBytes(int count)
        {
            // At the end of the stream BinaryReader.ReadBytes returns fewer bytes instead of
            // throwing, so a short read is turned into EndOfStreamException here.
            var bytes = r.ReadBytes(count);
            if (bytes.Length < count)
                throw new EndOfStreamException();
            return bytes;
        }

        public string ReadString()
        {
            var bytes = ReadByteArray();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        public byte[] ReadByteArray()
        {
            var length = r.ReadInt32();
            // A length of 0 gives an empty array, not null; only a negative length gives null.
            return length < 0 ? null : ReadBytes(length);
        }

        public T Read<T>()
        {
            var type = typeof(T);
            if (type.IsEnum)
                return (T)Enum.ToObject(type, r.ReadInt32());
            if (typeof(IBinaryStreamSerializable).IsAssignableFrom(type))
            {
                // The type needs a parameterless constructor, then fills itself from the stream
                // through its own Read.
                var value = Activator.CreateInstance<T>();
                ((IBinaryStreamSerializable)value).Read(this);
                return value;
            }
            object read = type == typeof(Int2) ? new Int2(r.ReadInt32(), r.ReadInt32())
                : type == typeof(Guid) ? new Guid(ReadBytes(16))
                : type == typeof(string) ? ReadString()
                : throw new NotSupportedException($"Cannot read {type}");
            return (T)read;
        }

        public List<T> ReadList<T>()
        {
            return ReadList(reader => reader.Read<T>());
        }

        public List<T> ReadList<T>(Func<IBinaryReader, T> readItem)
        {
            // The count is read before any item, and -1 gives back null, mirroring how the writer
            // marks a null list.
            var count = r.ReadInt32();
            if (count < 0)
                return null;
            var list = new List<T>(count);
            for (int i = 0; i < count; i++)
                list.Add(readItem(this));
            return list;
        }
    }
}
