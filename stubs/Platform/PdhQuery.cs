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
            // The object and counter names match here only with the exact case shown, whereas PDH
            // matches counter paths regardless of case.
            PdhCounter counter = $@"{objectName}\{counterName}" switch
            {
                @"Memory\Available Bytes" => new(sample => sample["MemAvailable:"] * 1024, false),
                @"Memory\Pages/sec" => new(sample => sample["pswpin"] + sample["pswpout"], true),
                @"Memory\Page Faults/sec" => new(sample => sample["pgfault"], true),
                _ => throw new InvalidOperationException($@"The counter \{objectName}\{counterName} is not found"),
            };
            _counters.Add(counter);
            return counter;
        }

        // one sample of all counters: both files read once, at one time
        public void CollectData()
        {
            var sample = new[] { "/proc/meminfo", "/proc/vmstat" }.SelectMany(File.ReadLines)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(fields => fields[0], fields => double.Parse(fields[1], CultureInfo.InvariantCulture));
            var time = Stopwatch.GetTimestamp();
            _counters.ForEach(counter => counter.Sample(sample, time));
        }

        private sealed class PdhCounter : IPdhCounter
        {
            private readonly Func<Dictionary<string, double>, double> _read;
            private readonly bool _isRate;
            private (double Value, long Time)? _previous;
            private (double Value, long Time)? _last;

            public PdhCounter(Func<Dictionary<string, double>, double> read, bool isRate)
            {
                _read = read;
                _isRate = isRate;
            }

            public void Sample(Dictionary<string, double> sample, long time)
            {
                _previous = _last;
                _last = (_read(sample), time);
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
