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
    using System.IO;

    public class BigEndianBinaryWriter
    {
        public static void WriteByte(Stream stream, byte value)
        {
            stream.WriteByte(value);
        }
    }

    public interface IBinaryReader
    {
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
