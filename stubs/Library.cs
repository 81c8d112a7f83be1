// Stand-in for the remaining parts of the outside helper library that the code calls:
// ExitGames.Threading, ExitGames.IO and ExitGames.Diagnostics.Counter.
namespace ExitGames.Threading
{
    using System.Collections.Concurrent;

    /// <summary>
    /// A thread-safe dictionary; TryAdd keeps the first value when two threads race.
    /// </summary>
    public class SynchronizedDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> dictionary = new ConcurrentDictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.dictionary.TryGetValue(key, out value);
        }

        public bool TryAdd(TKey key, TValue value)
        {
            return this.dictionary.TryAdd(key, value);
        }
    }
}

namespace ExitGames.IO
{
    using System;
    using System.Buffers.Binary;
    using System.IO;

    public class BigEndianBinaryWriter
    {
        public static void WriteByte(Stream stream, byte value)
        {
            stream.WriteByte(value);
        }

        public static void WriteInt16(Stream stream, short value)
        {
            Span<byte> bytes = stackalloc byte[2];
            BinaryPrimitives.WriteInt16BigEndian(bytes, value);
            stream.Write(bytes);
        }

        public static void WriteInt32(Stream stream, int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            stream.Write(bytes);
        }

        public static void WriteInt64(Stream stream, long value)
        {
            Span<byte> bytes = stackalloc byte[8];
            BinaryPrimitives.WriteInt64BigEndian(bytes, value);
            stream.Write(bytes);
        }

        public static void WriteSingle(Stream stream, float value)
        {
            WriteInt32(stream, BitConverter.SingleToInt32Bits(value));
        }

        public static void WriteDouble(Stream stream, double value)
        {
            WriteInt64(stream, BitConverter.DoubleToInt64Bits(value));
        }
    }

    /// <summary>
    /// Reads big-endian values; a read past the end throws EndOfStreamException.
    /// </summary>
    public interface IBinaryReader
    {
        int Position { get; }

        int Remaining { get; }

        byte ReadByte();

        short ReadInt16();

        int ReadInt32();

        long ReadInt64();

        float ReadSingle();

        double ReadDouble();

        byte[] ReadBytes(int count);
    }

    public class BigEndianBinaryReader : IBinaryReader
    {
        private readonly byte[] data;

        private readonly int end;

        public BigEndianBinaryReader(byte[] data, int offset, int count)
        {
            this.data = data;
            this.Position = offset;
            this.end = offset + count;
        }

        public int Position { get; private set; }

        public int Remaining => this.end - this.Position;

        public byte ReadByte() => this.Take(1)[0];

        public short ReadInt16() => BinaryPrimitives.ReadInt16BigEndian(this.Take(2));

        public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(this.Take(4));

        public long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(this.Take(8));

        public float ReadSingle() => BitConverter.Int32BitsToSingle(this.ReadInt32());

        public double ReadDouble() => BitConverter.Int64BitsToDouble(this.ReadInt64());

        public byte[] ReadBytes(int count) => this.Take(count).ToArray();

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > this.Remaining)
            {
                throw new EndOfStreamException();
            }

            var span = new ReadOnlySpan<byte>(this.data, this.Position, count);
            this.Position += count;
            return span;
        }
    }
}

namespace ExitGames.Diagnostics.Counter
{
    public enum CounterType
    {
        Long,
    }

    public interface ICounter
    {
        CounterType CounterType { get; }

        string Name { get; }

        long Decrement();

        float GetNextValue();

        long Increment();

        long IncrementBy(long value);
    }
}
