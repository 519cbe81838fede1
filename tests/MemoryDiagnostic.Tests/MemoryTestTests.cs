/*
 * Exercises the memory diagnostic plugin end to end. Each test builds a fresh plugin over the
 * example host's agent and runs it against an item id. It then checks both the returned result
 * list and the progress updates captured by a recorder. The recorder can fire a callback on its
 * first update, which the cancellation test uses to cancel mid-run. The last test checks the
 * precedence the base class applies when folding per-test result keys into one overall result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DCF.Interfaces;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Examples.Host;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Exceptions;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class MemoryTestTests
    {
        /// <summary>
        /// Mapped result keys are fetched once here and compared against the ResultString of
        /// overall results.
        /// </summary>
        private static readonly string Passed = BaseDiagnosticPlugin.GetMappedResultKey(ResultType.Passed);
        private static readonly string Cancelled = BaseDiagnosticPlugin.GetMappedResultKey(ResultType.CancelledByUser);

        /// <summary>
        /// Collects every progress update in arrival order. The optional callback runs inside the
        /// first Report call only.
        /// </summary>
        private class Recorder : IProgress<ProgressUpdate>
        {
            public List<ProgressUpdate> Updates { get; } = new();
            public Action? OnFirstUpdate { get; set; }

            public void Report(ProgressUpdate value)
            {
                Updates.Add(value);
                // Count equals 1 just once, so the callback can't fire again on later updates.
                if (Updates.Count == 1)
                {
                    OnFirstUpdate?.Invoke();
                }
            }
        }

        /// <summary>
        /// A new plugin per call means no two tests share one instance.
        /// </summary>
        private static MemoryDiagnostic Plugin() => new(new Agent(new CommonPlatformServices()));

        /// <summary>
        /// The cast pins the result to a list of memory result items, so another runtime type
        /// throws InvalidCastException here rather than in the assertions.
        /// </summary>
        private static async Task<List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>> RunAsync(MemoryDiagnosticType type,
            Recorder recorder, CancellationToken cancellationToken, params string[] itemIds) =>
            (List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>)(await Plugin().RunDiagnosticAsync(itemIds.ToList(),
                new MemoryDiagnosticArguments { DiagnosticType = type }, recorder, cancellationToken))!;

        [Fact]
        public void Load_ListsTheMemoryItem()
        {
            Assert.Equal(new[] { "Memory_0" }, Plugin().GetItemIds(MemoryDiagnosticInfo.Guid));
        }

        [Fact]
        public async Task Basic_RunsMarchCAndPasses()
        {
            var recorder = new Recorder();
            var result = Assert.Single(await RunAsync(MemoryDiagnosticType.MemoryBasicDiagnosticTest, recorder, default, "Memory_0"));

            Assert.Equal((Passed, true), (result.Value.OverallResult.ResultString, result.Value.OverallResult.Result));
            // Basic mode is a single MarchC pass, so exactly two updates arrive: 0 at its start
            // and 100 at completion.
            Assert.Equal(new[] { 0, 100 }, recorder.Updates.Select(u => u.Progress));
            var last = recorder.Updates.Last();
            Assert.Equal(("MarchC", "D0201", "Memory_MarchC_D0201", ResultType.Passed, true),
                (last.TestName, last.StatusCode, last.REKey, last.Result, last.IsDiagnosticCompleted));
        }

        [Fact]
        public async Task Advanced_ReportsTheSevenSubtestsInOrderAndPasses()
        {
            var recorder = new Recorder();
            var result = Assert.Single(await RunAsync(MemoryDiagnosticType.MemoryAdvancedDiagnosticTest, recorder, default, "Memory_0"));

            Assert.True(result.Value.OverallResult.Result);
            // Names and codes are paired by position, and the codes jump from D0204 to D0206, so
            // both arrays must stay aligned.
            var names = new[] { "MarchC", "WMchC", "WMatsP", "Integrity1", "Integrity2", "PMOVI", "XMats32S" };
            var codes = new[] { "D0201", "D0202", "D0203", "D0204", "D0206", "D0207", "D0208" };
            // Each subtest must report 0 and then 100 before the next one starts, giving 14
            // updates in exactly this order.
            Assert.Equal(names.SelectMany(name => new[] { $"{name} 0", $"{name} 100" }),
                recorder.Updates.Select(u => $"{u.TestName} {u.Progress}"));
            Assert.Equal(names.Zip(codes, (name, code) => $"{code} Memory_{name}_{code} Passed"),
                recorder.Updates.Where(u => u.Progress == 100).Select(u => $"{u.StatusCode} {u.REKey} {u.Result}"));
        }

        [Fact]
        public async Task Cancel_StopsTheRunWithTheCancelledResult()
        {
            using var cancellation = new CancellationTokenSource();
            // Cancelling from the first update (MarchC at 0) means the run must stop before the
            // third subtest, WMatsP, ever reports.
            var recorder = new Recorder { OnFirstUpdate = cancellation.Cancel };
            var result = Assert.Single(await RunAsync(MemoryDiagnosticType.MemoryAdvancedDiagnosticTest, recorder, cancellation.Token, "Memory_0"));

            Assert.Equal((Cancelled, false), (result.Value.OverallResult.ResultString, result.Value.OverallResult.Result));
            Assert.Equal(ResultType.CancelledByUser, recorder.Updates.Last().Result);
            Assert.DoesNotContain(recorder.Updates, u => u.TestName == "WMatsP");
        }

        [Fact]
        public async Task NoDevice_ReportsTheItemAndRunsNoTest()
        {
            var recorder = new Recorder();

            // Memory_1 has no device, so no result item is returned, yet one NoDevice update still
            // names it.
            Assert.Empty(await RunAsync(MemoryDiagnosticType.MemoryBasicDiagnosticTest, recorder, default, "Memory_1"));
            var update = Assert.Single(recorder.Updates);
            Assert.Equal(("Memory_1", ResultType.NoDevice), (update.DeviceId, update.Result));
        }

        [Fact]
        public async Task RunDiagnostic_ArgumentsNoMethodTakes_Throws()
        {
            // Passing a string where MemoryDiagnosticArguments is expected must raise DtpException
            // instead of running anything.
            await Assert.ThrowsAsync<DtpException>(() => Plugin().RunDiagnosticAsync(new List<string> { "Memory_0" }, "basic", null, default));
        }

        [Fact]
        public void EvaluateOverallResult_FailedOverCancelledOverPassed()
        {
            // Maps each ResultType to its key, evaluates the list and keeps only the overall
            // ResultString.
            string Evaluate(params ResultType[] results) =>
                BaseDiagnosticPlugin.EvaluateOverallResult(results.Select(BaseDiagnosticPlugin.GetMappedResultKey).ToList()).ResultString;

            Assert.Equal(BaseDiagnosticPlugin.GetMappedResultKey(ResultType.Failed), Evaluate(ResultType.Passed, ResultType.CancelledByUser, ResultType.Failed));
            Assert.Equal(Cancelled, Evaluate(ResultType.Passed, ResultType.CancelledByUser));
            // An indeterminate key alongside Passed still yields a passing overall result.
            Assert.Equal((Passed, true), BaseDiagnosticPlugin.EvaluateOverallResult(new List<string> { BaseDiagnosticPlugin.GetMappedResultKey(ResultType.IndeterminateAfterStart), Passed }));
            // A lone NoDevice key evaluates to the indeterminate result rather than to passed or
            // failed.
            Assert.Equal(BaseDiagnosticPlugin.GetMappedResultKey(ResultType.IndeterminateAfterStart), Evaluate(ResultType.NoDevice));
        }
    }
}
