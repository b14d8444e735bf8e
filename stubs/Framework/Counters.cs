// Stand-in for the performance-counter data sets (Seagull.Performance.CounterDataSets): in-memory
// counters that keep their last records.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Seagull.Performance.CounterDataSets
{
    public class CounterDataSet
    {
        private readonly Queue<long> _records = new Queue<long>();
        private long _value;

        public string Name { get; set; }

        public int MaxNumberOfRecordsToKeep { get; set; } = 100;

        public long Value { get { return Interlocked.Read(ref _value); } }

        public void AddRecord(long rawValue)
        {
            lock (_records)
            {
                _records.Enqueue(rawValue);
                while (_records.Count > MaxNumberOfRecordsToKeep)
                    _records.Dequeue();
            }
            Interlocked.Exchange(ref _value, rawValue);
        }

        public void Increment() { AddRecord(Interlocked.Increment(ref _value)); }

        public void Decrement() { AddRecord(Interlocked.Decrement(ref _value)); }

        public void Clear()
        {
            lock (_records)
                _records.Clear();
            Interlocked.Exchange(ref _value, 0);
        }
    }

    public static class CounterDataSetManager
    {
        private static readonly ConcurrentDictionary<string, CounterDataSet> _dataSets = new ConcurrentDictionary<string, CounterDataSet>();

        public static CounterDataSet CreateNewCounterDataSet(string name)
        {
            return _dataSets.GetOrAdd(name, n => new CounterDataSet { Name = n });
        }

        public static void RemoveCounterDataSet(string name)
        {
            CounterDataSet removed;
            _dataSets.TryRemove(name, out removed);
        }
    }
}

namespace Seagull.Performance
{
}
