using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DCF.Interfaces;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public static class BaseDiagnostic
    {
        /// <summary>
        /// Runs the action; an exception is logged with the message and goes no further
        /// </summary>
        public static void SafeInvoke(IDtpLog log, Action action, string message)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                log.Error(e, message);
            }
        }
    }

    /// <summary>
    /// Base of the classes that log through the log they are handed
    /// </summary>
    public abstract class DebugExProperty
    {
        protected DebugExProperty(IDtpLog log) => Log = log;

        protected IDtpLog Log { get; }
    }

    /// <summary>
    /// Base of the diagnostic plugins: the agent collects their data and runs their tests through it
    /// </summary>
    public abstract class BaseDiagnosticPlugin
    {
        protected readonly IDtpLog _log;
        protected IAgent _agent = null!;
        private readonly Guid _diagnosticGuid;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticGuid)
        {
            _log = new DtpLog(logId);
            _diagnosticGuid = diagnosticGuid;
        }

        /// <summary>
        /// The items the diagnostic can test
        /// </summary>
        public abstract List<string> GetItemIds(Guid diagnosticId);

        /// <summary>
        /// Collects the telemetry of the plugin's devices
        /// </summary>
        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// Runs the plugin's diagnostic method that takes arguments of this type and hands back its result
        /// </summary>
        public async Task<object?> RunDiagnosticAsync(List<string> itemIds, object arguments,
            IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            var method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<DiagnosticMethodAttribute>() != null
                    && m.GetParameters()[1].ParameterType.IsInstanceOfType(arguments))
                ?? throw new DtpException($"No diagnostic method takes {arguments.GetType().Name}");
            var task = (Task)method.Invoke(this, new object?[] { itemIds, arguments, progress, cancellationToken })!;
            await task;
            return task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
        }

        /// <summary>
        /// Each requested item, valid where the diagnostic lists it
        /// </summary>
        protected List<(string itemId, bool isValid)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds,
            IProgress<ProgressUpdate>? progress, string testName, string testKey)
        {
            var validIds = GetItemIds(_diagnosticGuid);
            return itemIds.Select(itemId => (itemId, validIds.Contains(itemId))).ToList();
        }

        /// <summary>
        /// Reports that the item has no device to test
        /// </summary>
        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey,
            string itemId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Result = ResultType.NoDevice,
                ResultKey = GetMappedResultKey(ResultType.NoDevice),
                IsDiagnosticCompleted = true
            });
        }

        /// <summary>
        /// The result key of a result type
        /// </summary>
        public static string GetMappedResultKey(ResultType result) => $"diag.result.{result.ToString().ToLowerInvariant()}";

        /// <summary>
        /// Copies the test name and percentage the engine reports into the update
        /// </summary>
        protected void HandleDiagnosticProgressUpdate(CallbackData callbackData, ProgressUpdate progressData)
        {
            progressData.TestName = callbackData.TestName;
            progressData.Progress = callbackData.PercentageComplete;
        }

        /// <summary>
        /// Puts the result of the engine's finished run into the update
        /// </summary>
        protected void ProcessDiagnosticResult(int testCase, IDiagWrapperHelper wrapperHelper, ProgressUpdate progressData,
            CancellationToken cancellationToken)
        {
            _log.Debug($"Results of test case {testCase}: {wrapperHelper.GetResultsString()}");
            var results = wrapperHelper.GetResultList();
            var failed = results.Where(r => r.StatusCode == (int)ResultType.Failed).ToList();
            progressData.Result = cancellationToken.IsCancellationRequested ? ResultType.CancelledByUser
                : failed.Count != 0 ? ResultType.Failed
                : results.Count != 0 ? ResultType.Passed
                : ResultType.ErrorAbortDiagAuto;
            progressData.ResultKey = GetMappedResultKey(progressData.Result);
            progressData.ErrorCodeDescription = string.Join("; ", failed.Select(r => r.Description));
        }

        /// <summary>
        /// The overall result of the results: failed over cancelled or aborted over passed, else indeterminate
        /// </summary>
        public static (string ResultString, bool Result) EvaluateOverallResult(List<string> resultKeys)
        {
            var resultKey = new[] { ResultType.Failed, ResultType.CancelledByUser, ResultType.ErrorAbortDiagAuto, ResultType.Passed }
                .Select(GetMappedResultKey).FirstOrDefault(resultKeys.Contains)
                ?? GetMappedResultKey(ResultType.IndeterminateAfterStart);
            return (resultKey, resultKey == GetMappedResultKey(ResultType.Passed));
        }
    }
}
