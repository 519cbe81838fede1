/*
 * Runs memory diagnostics through a lazily created MemoryDiagWrapperHelper and collects memory
 * telemetry through a lazily initialised retriever. RunMemoryTestAsync gets the device status list
 * and then handles devices one after another. Invalid devices get only a progress update, and
 * valid ones go through RunTestAsync. RunTestAsync runs the wrapper on a worker thread and turns
 * its callbacks into ProgressUpdate reports per subtest, mapping subtest names to status codes
 * through the basic or advanced table. Cancellation reaches the wrapper by setting its cancel
 * flag, and each device's last report carries the overall progress across all devices.
 */
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using DCF.Interfaces;
using System.Linq;
using System.Threading.Tasks;
using Torritix.TechHub.Metadata;
using System.Threading;
using System;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.Common.DiagWrapper.Helper;

//!!!!!!! Don't be tempted to run the test with multiple wrapper instances! Although it could be an appealing approach
// to improve performance, it would create issues with cancelling tests since the existing wrapper doesn't have support for
// cancelling tests on other device IDs.

namespace Torritix.TechHub.Plugins
{
    [Plugin(Id, Name, Version = Version, Description = Description)]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}")]
    public class MemoryDiagnostic : BaseDiagnosticPlugin
    {
        /// <summary>
        /// Id, Name, Version and Description feed the Plugin attribute, and LogId goes to the base
        /// constructor.
        /// </summary>
        private const string Id = "{3dccb625-1c3d-412d-a3b0-26a13b308e23}";
        private const string Name = "Memory Diagnostics Plugin";
        private const string LogId = "MemoryDi";
        private const string Version = "1.0.0.0";
        private const string Description = "Run memory diagnostic tests";
        /// <summary>
        /// Resolved on first use as the first plugin of type ICommonPlatformServices, or null when
        /// none is found.
        /// </summary>
        private readonly Lazy<ICommonPlatformServices> _cps;
        private IDiagWrapperHelper _memoryWrapper;
        /// <summary>
        /// LazyInitializer creates the helper on first access, so every run and every cancel
        /// request share one instance. RunTestAsync later reads _memoryWrapper directly, which is
        /// set by then because MemoryWrapper.Run has already been called.
        /// </summary>
        private IDiagWrapperHelper MemoryWrapper =>
            LazyInitializer.EnsureInitialized(ref _memoryWrapper, () => new MemoryDiagWrapperHelper());
        private Lazy<Dictionary<string, string>> _itemIdMap;
        private Lazy<IMemoryInfoRetriever> _retriever;
        internal const string MemoryId = "Memory_0";
        internal const string CollectErrorMessage = "Failure executing the Memory Telemetry Data Collection.";
        internal const string ErrorMessage = "Failure during the Memory Diagnostic.";

        /// <summary>
        /// Reset to 0 at the start of each RunMemoryTestAsync call and set again after each
        /// device's test finishes.
        /// </summary>
        private int? _lastOverallProgressReported = 0;

        /// <summary>
        /// RunTestAsync turns these keys into a list and steps through it by index to go from one
        /// advanced subtest to the next. The enumeration order of the keys therefore sets the order
        /// of the reports, and the values give each subtest's status code.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> MemoryAdvancedTestnameStatuscodeMap = new Dictionary<string, string>
        {
            { "MarchC", "D0201" },
            { "WMchC", "D0202" },
            { "WMatsP", "D0203" },
            { "Integrity1", "D0204" },
            { "Integrity2", "D0206" },
            { "PMOVI", "D0207" },
            { "XMats32S", "D0208" },
        };

        /// <summary>
        /// The basic run has one subtest, MarchC, with the same status code it has in the advanced
        /// table.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> MemoryBasicTestnameStatuscodeMap = new Dictionary<string, string>
        {
            { "MarchC", "D0201" }
        };

        public MemoryDiagnostic(IAgent agent) : base(LogId, MemoryDiagnosticInfo.Guid)
        {
            _agent = agent;
            _cps = new Lazy<ICommonPlatformServices>(() => _agent.PluginManager.FindPluginsByType<ICommonPlatformServices>().FirstOrDefault());

            if (_cps == null)
            {
                _log.Error(message: ErrorMessage).Debug("The Common Platform Services plugin could not be resolved.");
            }

            // The retriever is built and its Initialize called on the first CollectData call,
            // which is also when the services plugin is looked up.
            _retriever = new Lazy<IMemoryInfoRetriever>(() =>
            {
                var retriever = new MemoryInfoRetriever(_log, _cps.Value);
                retriever.Initialize();
                return retriever;
            });

            _log.Verbose("Constructed MemoryDiagnostic");
        }

        /// <summary>
        /// Always returns the single item Memory_0, whatever diagnostic id is passed.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId) => new List<string> { MemoryId };

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.Value.CollectData(cancellationToken);
        }

        /// <summary>
        /// Any id containing "Memory_" maps to the wrapper's one device name "MEMORY:0". Any other
        /// id throws, and the catch in RunTestAsync turns that into an ErrorAbortDiagAuto result.
        /// </summary>
        private string GetItemIdMappedValue(string dtpItemId)
        {
            if (!dtpItemId.Contains("Memory_"))
            {
                throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
            }

            return "MEMORY:0";
        }

        /// <summary>
        /// Each test is awaited before the next device starts, so the shared wrapper runs one test
        /// at a time. A skipped device reports its position as a percentage, so the second of four
        /// devices reports 50.
        /// </summary>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>> RunMemoryTestAsync(
          List<string> itemIDs, MemoryDiagnosticArguments arguments,
          IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var datatypeGuid = new MemoryDiagnosticResult().Metadata.GetDatatypeGuid();
            var diagnosticType = arguments.GetDiagnosticType();

            _lastOverallProgressReported = 0;

            // Yields pairs of itemId and isValid for the requested ids, and these drive the loop
            // below.
            var validDevices = GetDeviceStatus(datatypeGuid, itemIDs, progress, GetTestName(diagnosticType), GetTestKey(diagnosticType));

            if (!validDevices.Any())
            {
                return new List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>();
            }

            var results = new List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>();
            var deviceIndex = 1;
            var totalDeviceCount = validDevices.Count();

            foreach (var device in validDevices)
            {
                // An invalid device adds no entry to the results, only a progress update.
                if (!device.isValid)
                {
                    SendNoDeviceProgressUpdate(progress, 
                        GetTestName(diagnosticType), GetTestKey(diagnosticType),
                        device.itemId, (int)(deviceIndex * 100.0 / totalDeviceCount));                    
                }
                else
                {
                    // The timestamp is read after the awaited test finishes, because arguments are
                    // evaluated left to right.
                    results.Add(new DiagnosticsDatatypeItem<MemoryDiagnosticResult>(
                        await RunTestAsync(arguments.GetDiagnosticType(), device.itemId, progress, 
                        deviceIndex, totalDeviceCount, cancellationToken), device.itemId, DateTimeOffset.UtcNow));
                }

                deviceIndex++;
            }

            return results;
        }

        /// <summary>
        /// The basic type gets the functional name, and every other type, advanced included, gets
        /// the stress-test name.
        /// </summary>
        private string GetTestName(MemoryDiagnosticType diagnosticType)
        {
            return diagnosticType switch
            {
                MemoryDiagnosticType.MemoryBasicDiagnosticTest => "Memory - Functional Tests",
                _ => "Memory - Stress Tests",
            };
        }

        /// <summary>
        /// Same split as GetTestName: basic gets the basic key, and every other type gets the
        /// advanced key.
        /// </summary>
        private string GetTestKey(MemoryDiagnosticType diagnosticType)
        {
            return diagnosticType switch
            {
                MemoryDiagnosticType.MemoryBasicDiagnosticTest => "idiag.memory.basic.test",
                _ => "idiag.memory.advanced.test",
            };
        }

        private async Task<MemoryDiagnosticResult> RunTestAsync(MemoryDiagnosticType diagnosticType, string itemId,
            IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // The result starts as false with an empty string and keeps those values unless a
            // callback arrives or an exception is caught.
            var result = new MemoryDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };

            // One mutable ProgressUpdate is edited in place by the callback and the finally block.
            // Each report sends a Clone, so later edits are not applied to the object the listener
            // already received.
            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                TestName = GetTestName(diagnosticType),
                TestKey = GetTestKey(diagnosticType),
                Progress = 0,
                ErrorCodeDescription = string.Empty,
                StartTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                Duration = null,
                Result = ResultType.IndeterminateAfterStart,
                ResultKey = GetMappedResultKey(ResultType.IndeterminateAfterStart),
                DeviceId = itemId,
                StatusCode = string.Empty,
                REKey = string.Empty
            };

            _log.Debug($"Start running test {diagnosticType}");

            // If the token is already cancelled when Task.Run is called, the task is cancelled and
            // this body does not run.
            return await Task.Run(() =>
            {
                using CancellationTokenRegistration cancellationTokenRegistration = cancellationToken.Register(() =>
                {
                    try
                    {
                        MemoryWrapper.SetCancelFlag(true);
                    }
                    catch (Exception ex)
                    {
                        _log.Warning($"Failed to cancel the memory test: {ex.Message}");
                    }
                });

                // Gets one ResultKey per callback, and EvaluateOverallResult later folds these
                // into the overall string and flag.
                var subTestStatusList = new List<string>();

                try
                {
                    _log.Debug($"{nameof(MemoryDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: 0% done");

                    var memoryAdvancedSubtests = MemoryAdvancedTestnameStatuscodeMap.Keys.ToList();
                    var memoryBasicSubtests = MemoryBasicTestnameStatuscodeMap.Keys.ToList();
                    var isMemoryAdvancedTest = diagnosticType == MemoryDiagnosticType.MemoryAdvancedDiagnosticTest;

                    //register a callback to get events as the diagnostic progresses
                    RunTestCallback callback = new RunTestCallback((CallbackData cbd) =>
                    {
                        try
                        {
                            HandleDiagnosticProgressUpdate(cbd, progressData);
                            // The wrapper's numeric status code is cast directly to ResultType.
                            progressData.Result = (ResultType)cbd.StatusCode;
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            progressData.StatusCode = GetTestStatusCode(diagnosticType, progressData.TestName);
                            progressData.TestKey = $"{GetTestKey(diagnosticType)}.{progressData.TestName}";
                            // For the advanced subtest WMchC the status code is D0202, so the key
                            // is Memory_WMchC_D0202. A name missing from the table gives an empty
                            // status code and an empty key.
                            progressData.REKey = string.IsNullOrWhiteSpace(progressData.StatusCode) ? string.Empty : $"Memory_{progressData.TestName}_{progressData.StatusCode}";

                            // This happens before any filtering, so callbacks with unrecognised
                            // names or a progress of 100 still count toward the overall result.
                            subTestStatusList.Add(progressData.ResultKey);
                            progressData.OverallProgress = cbd.PercentageComplete;
                            
                            // Callbacks whose Progress is already 100 are collected above but not
                            // reported.
                            if (progressData.Progress != 100)
                            {
                                _log.Debug($"{nameof(MemoryDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");
                                
                                //!!HACK: The advanced memory diag reports 100 as progress for each subtest before it's actually done.
                                if (isMemoryAdvancedTest)
                                {
                                    // An unrecognised name is reported at 0% under the first
                                    // subtest, MarchC, with that subtest's code and keys, and the
                                    // callback ends here.
                                    if (!memoryAdvancedSubtests.Contains(progressData.TestName))
                                    {
                                        progressData.Progress = 0;
                                        progressData.TestName = memoryAdvancedSubtests.FirstOrDefault();
                                        progressData.StatusCode = GetTestStatusCode(diagnosticType, progressData.TestName);
                                        progressData.TestKey = $"{GetTestKey(diagnosticType)}.{progressData.TestName}";
                                        progressData.REKey = $"Memory_{progressData.TestName}_{progressData.StatusCode}";
                                        progress?.Report(progressData.Clone());
                                        return;
                                    }
                                    else
                                    {
                                        // A recognised subtest is reported as finished, with its
                                        // duration measured from StartTime. For a WMchC callback
                                        // this reports WMchC at 100, waits 100 ms, then reports
                                        // WMatsP at 0.
                                        progressData.Progress = 100; //trick the system because the diag's progress of 100 is false for advanced memory
                                        progressData.Duration = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                                        progress?.Report(progressData.Clone());
                                        Thread.Sleep(100); //allow enough time for the UI to update
                                        var index = memoryAdvancedSubtests.IndexOf(progressData.TestName) + 1;
                                        // After XMats32S the index is 7, equal to Count, so no
                                        // next subtest is started.
                                        if (index >= memoryAdvancedSubtests.Count)
                                        {
                                            //no more new tests
                                            return;
                                        }

                                        //start reporting a new test
                                        progressData.StartTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                                        // StatusCode is not updated here and still holds the
                                        // previous subtest's code until the next callback or the
                                        // step after Run recomputes it. The REKey below reads the
                                        // table directly for the new name.
                                        progressData.Progress = 0;
                                        progressData.TestName = memoryAdvancedSubtests[index];
                                        progressData.TestKey = $"{GetTestKey(diagnosticType)}.{progressData.TestName}";
                                        progressData.REKey = $"Memory_{progressData.TestName}_{MemoryAdvancedTestnameStatuscodeMap[progressData.TestName]}";
                                        progress?.Report(progressData.Clone());
                                    }
                                }
                                else
                                {
                                    // basic
                                    if (!memoryBasicSubtests.Contains(progressData.TestName))
                                    {
                                        // Same handling as the advanced branch: an unrecognised
                                        // basic name is reported at 0% as MarchC.
                                        progressData.Progress = 0;
                                        progressData.TestName = memoryBasicSubtests.FirstOrDefault();
                                        progressData.StatusCode = GetTestStatusCode(diagnosticType, progressData.TestName);
                                        progressData.TestKey = $"{GetTestKey(diagnosticType)}.{progressData.TestName}";
                                        progressData.REKey = $"Memory_{progressData.TestName}_{progressData.StatusCode}";
                                        progress?.Report(progressData.Clone());
                                        return;
                                    }
                                    else
                                    {
                                        // A recognised basic subtest is reported with the progress
                                        // value it came with.
                                        progress?.Report(progressData.Clone());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are logged and swallowed here, so a failing report does
                            // not pass the exception back to the wrapper.
                            _log.Error($"Error occurred: {ex}");
                        }
                    }
                );

                    // Run executes on this worker thread and calls the callback as the test
                    // proceeds. ProcessDiagnosticResult then gets the same helper through
                    // _memoryWrapper.
                    MemoryWrapper.Run((int)diagnosticType, GetItemIdMappedValue(itemId), callback);
                    ProcessDiagnosticResult((int)diagnosticType, _memoryWrapper, progressData, cancellationToken);

                    // Recomputed for the last TestName, which may differ from the StatusCode the
                    // callback last set.
                    progressData.StatusCode = GetTestStatusCode(diagnosticType, progressData.TestName);
                    progressData.REKey = string.IsNullOrWhiteSpace(progressData.StatusCode) ? string.Empty : $"Memory_{progressData.TestName}_{progressData.StatusCode}";

                    // If no callback arrived, the result stays false with an empty string.
                    if (subTestStatusList.Count != 0)
                    {
                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(subTestStatusList);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including an invalid item id or a null name in a table
                    // lookup, marks this device as ErrorAbortDiagAuto.
                    progressData.Result = ResultType.ErrorAbortDiagAuto;
                    progressData.ResultKey = GetMappedResultKey(ResultType.ErrorAbortDiagAuto);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    _log.Error(message: ErrorMessage).Debug($"The memory diagnostic failed: {e.Message}");
                }
                finally
                {
                    // For the second of three devices this gives (int)(0.6667 * 100) = 66.
                    progressData.OverallProgress = (int)(deviceIndex * 1.0 / totalDeviceCount * 100);
                    _lastOverallProgressReported = progressData.OverallProgress;
                    // Set on every device's final report, not only on the last device's report.
                    progressData.IsDiagnosticCompleted = true;
                    // The last device's final report always reads 100.
                    if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                    {
                        progressData.OverallProgress = 100;
                    }
                    progress?.Report(progressData.Clone());
                    _log.Info($"{nameof(MemoryDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");

                }
                return result;
            }, cancellationToken);
        }

        /// <summary>
        /// Advanced runs look the name up in the advanced table, and every other type uses the
        /// basic table. A missing name returns an empty string, and a null name makes TryGetValue
        /// throw.
        /// </summary>
        private string GetTestStatusCode(MemoryDiagnosticType diagnosticType, string testName)
        {
            var statusCode = string.Empty;

            if (diagnosticType == MemoryDiagnosticType.MemoryAdvancedDiagnosticTest)
            {
                if (!MemoryAdvancedTestnameStatuscodeMap.TryGetValue(testName, out statusCode))
                {
                    return string.Empty;
                }
                return statusCode;
            }

            if (!MemoryBasicTestnameStatuscodeMap.TryGetValue(testName, out statusCode))
            {
                return string.Empty;
            }

            return statusCode;
        }
    }
}
