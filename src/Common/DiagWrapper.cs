using System.Collections.Generic;
using Torritix.TechHub.DiagnosticResults;

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// What a test engine reports while a test runs
    /// </summary>
    public class CallbackData
    {
        public string TestName { get; set; } = string.Empty;
        public int PercentageComplete { get; set; }
        public int StatusCode { get; set; }
    }

    public delegate void RunTestCallback(CallbackData callbackData);

    /// <summary>
    /// Runs the tests of a test engine and reads their results
    /// </summary>
    public interface IDiagWrapperHelper
    {
        string GetResultsString();
        List<DiagResultInfo> GetResultList();
        List<string> GetValidItemIds();
        bool Run(int testCase, string itemId, RunTestCallback callback);
        void SetCancelFlag(bool flag);
    }

    /// <summary>
    /// A helper with no engine behind it: it has no items and no results and runs nothing
    /// </summary>
    public class EmptyDiagWrapperHelper : IDiagWrapperHelper
    {
        public virtual string GetResultsString() => string.Empty;
        /// <summary>
        /// Each call returns a new empty list, here and in GetValidItemIds, so a caller may fill it
        /// without changing what later calls return.
        /// </summary>
        public virtual List<DiagResultInfo> GetResultList() => new();
        public virtual List<string> GetValidItemIds() => new();
        /// <summary>
        /// Never calls the callback, and gives false for every test case and item.
        /// </summary>
        public virtual bool Run(int testCase, string itemId, RunTestCallback callback) => false;
        /// <summary>
        /// Nothing runs, so the flag is dropped and later calls still run nothing.
        /// </summary>
        public virtual void SetCancelFlag(bool flag)
        {
        }
    }
}
