// Stand-in for the native memory test engine. Its one device is MEMORY:0. The basic test runs the subtest MarchC,
// the advanced test all seven; each subtest tests a small buffer with March C- passes over its own background
// pattern, checking the cancel flag between passes.
using System;
using System.Collections.Generic;
using System.Linq;
using DCF.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.DiagnosticResults;

namespace MemoryDiag
{
    public class DiagWrapper
    {
        private const string DeviceId = "MEMORY:0";
        private const int BufferWords = 8 << 20;
        private static readonly (string Name, uint Pattern)[] Subtests =
        {
            ("MarchC", 0x00000000), ("WMchC", 0x55555555), ("WMatsP", 0x33333333), ("Integrity1", 0x0F0F0F0F),
            ("Integrity2", 0x00FF00FF), ("PMOVI", 0x0000FFFF), ("XMats32S", 0xA5A5A5A5),
        };
        private readonly List<(string, string, int, string, string)> _results = new();
        private volatile bool _cancel;

        public string TestResults { get; set; } = string.Empty;

        /// <summary>
        /// The devices, a line each: type,id,description
        /// </summary>
        public string GetConfiguration() => $"Memory,{DeviceId},System memory";

        /// <summary>
        /// The results of the last run: subtest, device, status (a ResultType), error code, description
        /// </summary>
        public List<(string, string, int, string, string)> GetResultList() => _results.ToList();

        public void SetCancelFlag(bool flag) => _cancel = flag;

        /// <summary>
        /// Runs the test case on the device, calling back as it starts and after each subtest; false where it
        /// cannot run, is cancelled or a subtest fails
        /// </summary>
        public bool RunTest(int testCase, string itemId, RunTestCallback callback)
        {
            _results.Clear();
            _cancel = false;
            var subtests = testCase switch
            {
                (int)MemoryDiagnosticType.MemoryBasicDiagnosticTest => Subtests[..1],
                (int)MemoryDiagnosticType.MemoryAdvancedDiagnosticTest => Subtests,
                _ => null,
            };
            if (itemId != DeviceId || subtests == null)
            {
                TestResults = $"Test case {testCase} cannot run on {itemId}";
                return false;
            }

            callback(new CallbackData { TestName = ((MemoryDiagnosticType)testCase).ToString(), StatusCode = (int)ResultType.IndeterminateAfterStart });
            var buffer = new uint[BufferWords];
            for (var i = 0; i < subtests.Length; i++)
            {
                var (status, description) = March(buffer, subtests[i].Pattern);
                _results.Add((subtests[i].Name, itemId, (int)status, status == ResultType.Failed ? "VerifyMismatch" : string.Empty, description));
                var done = status == ResultType.CancelledByUser ? i : i + 1;
                callback(new CallbackData { TestName = subtests[i].Name, PercentageComplete = done * 100 / subtests.Length, StatusCode = (int)status });
                if (status == ResultType.CancelledByUser)
                {
                    break;
                }
            }
            TestResults = string.Join(Environment.NewLine, _results.Select(r => $"{r.Item1} on {r.Item2}: {(ResultType)r.Item3} {r.Item5}"));
            return _results.All(r => r.Item3 == (int)ResultType.Passed);
        }

        // March C-: up(w0); up(r0,w1); up(r1,w0); down(r0,w1); down(r1,w0); up(r0), with 0 the pattern and 1 its complement
        private (ResultType, string) March(uint[] buffer, uint pattern)
        {
            var passes = new (bool Up, uint? Read, uint? Write)[]
            {
                (true, null, pattern), (true, pattern, ~pattern), (true, ~pattern, pattern),
                (false, pattern, ~pattern), (false, ~pattern, pattern), (true, pattern, null),
            };
            foreach (var (up, read, write) in passes)
            {
                if (_cancel)
                {
                    return (ResultType.CancelledByUser, "Cancelled");
                }
                for (var n = 0; n < buffer.Length; n++)
                {
                    var i = up ? n : buffer.Length - 1 - n;
                    if (read is uint expected && buffer[i] != expected)
                    {
                        return (ResultType.Failed, $"Word {i} read 0x{buffer[i]:X8}, expected 0x{expected:X8}");
                    }
                    if (write is uint value)
                    {
                        buffer[i] = value;
                    }
                }
            }
            return (ResultType.Passed, string.Empty);
        }
    }
}
