using System;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// The memory tests; the values are the test case numbers of the memory test engine
    /// </summary>
    public enum MemoryDiagnosticType
    {
        MemoryBasicDiagnosticTest,
        MemoryAdvancedDiagnosticTest,
    }

    /// <summary>
    /// The arguments of a memory diagnostic run
    /// </summary>
    public class MemoryDiagnosticArguments
    {
        public MemoryDiagnosticType DiagnosticType { get; set; }
    }

    /// <summary>
    /// The overall result of a diagnostic on one item
    /// </summary>
    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; } = string.Empty;
    }

    /// <summary>
    /// The result of a memory diagnostic on one item
    /// </summary>
    public class MemoryDiagnosticResult
    {
        public MemoryDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
        public DatatypeMetadata Metadata { get; } = new("{9a7c3e52-64d1-4b0e-8f3a-2c6b1d5e7f90}", "Memory");
    }

    /// <summary>
    /// A value of a datatype for one item, with the time it was made
    /// </summary>
    public record DiagnosticsDatatypeItem<T>(T Value, string ItemId, DateTimeOffset Time);

    /// <summary>
    /// One result of the test engine
    /// </summary>
    public record DiagResultInfo(string TestName, string ItemId, int StatusCode, string ErrorCode, string Description);
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// Describes a datatype: its id and name
    /// </summary>
    public record DatatypeMetadata(string Id, string Name);

    /// <summary>
    /// Describes the memory diagnostic
    /// </summary>
    public static class MemoryDiagnosticInfo
    {
        public static readonly Guid Guid = new("{5f2d8b14-3c7a-4e96-a1d0-7b4e9c2f6a38}");
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class DiagnosticExtensions
    {
        /// <summary>
        /// The memory test the arguments ask for
        /// </summary>
        public static MemoryDiagnosticType GetDiagnosticType(this MemoryDiagnosticArguments arguments) => arguments.DiagnosticType;

        /// <summary>
        /// The id of the datatype the metadata describes
        /// </summary>
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => Guid.Parse(metadata.Id);
    }
}
