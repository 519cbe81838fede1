// Stand-in for Windows' PDH performance counters, read from Linux's /proc: Memory\Available Bytes is MemAvailable
// of /proc/meminfo; Memory\Pages/sec (pswpin + pswpout of /proc/vmstat) and Memory\Page Faults/sec (pgfault) are
// rates over the last two collections. As in PDH, any other counter is not found.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public sealed class PdhQuery : IPdhQuery
    {
        private readonly List<PdhCounter> _counters = new();

        public static IPdhQuery OpenQuery() => new PdhQuery();

        public IPdhCounter CreateCounter(string objectName, string counterName)
        {
            PdhCounter counter = $@"{objectName}\{counterName}" switch
            {
                @"Memory\Available Bytes" => new(() => Read("/proc/meminfo", "MemAvailable:") * 1024, false),
                @"Memory\Pages/sec" => new(() => Read("/proc/vmstat", "pswpin") + Read("/proc/vmstat", "pswpout"), true),
                @"Memory\Page Faults/sec" => new(() => Read("/proc/vmstat", "pgfault"), true),
                _ => throw new InvalidOperationException($@"The counter \{objectName}\{counterName} is not found"),
            };
            _counters.Add(counter);
            return counter;
        }

        public void CollectData() => _counters.ForEach(counter => counter.Sample());

        private static double Read(string path, string name) =>
            double.Parse(File.ReadLines(path).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .First(fields => fields[0] == name)[1], CultureInfo.InvariantCulture);

        private sealed class PdhCounter : IPdhCounter
        {
            private readonly Func<double> _read;
            private readonly bool _isRate;
            private (double Value, long Time)? _previous;
            private (double Value, long Time)? _last;

            public PdhCounter(Func<double> read, bool isRate)
            {
                _read = read;
                _isRate = isRate;
            }

            public void Sample()
            {
                _previous = _last;
                _last = (_read(), Stopwatch.GetTimestamp());
            }

            public T ReadValue<T>()
            {
                var value = _last is not { } last ? throw new InvalidOperationException("No data has been collected")
                    : !_isRate ? last.Value
                    : _previous is { } previous ? (last.Value - previous.Value) / Stopwatch.GetElapsedTime(previous.Time, last.Time).TotalSeconds
                    : throw new InvalidOperationException("A rate needs two collections");
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
