/*
 * Adapts a single MemoryDiag.DiagWrapper, created in the constructor, to the
 * EmptyDiagWrapperHelper interface. Each override forwards to that one wrapper, reshaping its
 * tuple results into DiagResultInfo and pulling item ids out of its configuration text with a
 * regex.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;

namespace Torritix.TechHub.Plugins
{
    internal class MemoryDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly MemoryDiag.DiagWrapper _wrapper;

        public MemoryDiagWrapperHelper() : base()
        {
            _wrapper = new MemoryDiag.DiagWrapper();
        }

        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }

        public override List<DiagResultInfo> GetResultList()
        {
            // The five tuple items map by position onto the DiagResultInfo constructor arguments.
            return _wrapper.GetResultList().Select(info => new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5)).ToList();
        }

        public override List<string> GetValidItemIds()
        {
            // Both outer .* parts are greedy and do not cross line breaks, so each line yields the
            // text between its last two commas; for "a,b,c,d" group 1 is "c".
            var regex = new Regex(".*,(.*),.*");
            return regex.Matches(_wrapper.GetConfiguration())
                    .Select(m => m.Groups[1]?.Value).ToList();
        }

        public bool Run(int testCase, string itemId)
        {
            _wrapper.TestResults = "";
            return false;
        }

        public override bool Run(int testCase, string itemId, RunTestCallback callback)
        {
            return _wrapper.RunTest(testCase, itemId, callback);
        }

        public override void SetCancelFlag(bool flag)
        {
            _wrapper.SetCancelFlag(flag);
        }
    }
}
