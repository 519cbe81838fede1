using System;
using System.Collections.Generic;
using System.Text.Json;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One telemetry record in the form the agent keeps for every commodity
    /// </summary>
    public record CommodityDataCommonFormat(string ItemId, Guid DatatypeGuid, string DataType, string Data, bool IsAtLeastOneInstanceExists)
    {
        /// <summary>
        /// Makes the record of the data of an item, the data as JSON
        /// </summary>
        public static CommodityDataCommonFormat GetCommonType<T>(DatatypeMetadata metadata, T data, string itemId,
            bool isAtLeastOneInstanceExists = false) =>
            new(itemId, metadata.GetDatatypeGuid(), typeof(T).Name, JsonSerializer.Serialize(data), isAtLeastOneInstanceExists);
    }
}

namespace Torritix.TechHub.TelemetryData
{
    /// <summary>
    /// A manufacturing date given as year and week
    /// </summary>
    public class YearWeek
    {
        public int? Year { get; set; }
        public int? WeekofYear { get; set; }
    }

    /// <summary>
    /// One memory module
    /// </summary>
    public class DimmMemoryInfo
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public List<string> Capability { get; } = new();
        public string? Location { get; set; }
        public string? BankLocator { get; set; }
        public string? Manufacturer { get; set; }
        public string? PartNumber { get; set; }
        public string? SerialNumber { get; set; }
        public string? Tag { get; set; }
        public string? Channel { get; set; }
        public uint? MemoryType { get; set; }
        public uint? FormFactor { get; set; }
        public ulong? CapacityInBytes { get; set; }
        public uint? SpeedInMTs { get; set; }
        public uint? ConfiguredSpeedInMTs { get; set; }
        public ulong? DRAMFrequencyInMHz { get; set; }
        public uint? MinimumVoltage { get; set; }
        public uint? MaximumVoltage { get; set; }
        public uint? ConfiguredVoltage { get; set; }
        public YearWeek? ManufacturingYearWeek { get; set; }
        public string? ManufacturingYearWeekString { get; set; }
        public string? RevisionCode { get; set; }
    }

    /// <summary>
    /// The system memory
    /// </summary>
    public class SystemMemoryInfo
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public List<string> Capability { get; } = new();
        public ulong TotalCapacityInBytes { get; set; }
        public ulong MaxSupportedMemoryInKilobytes { get; set; }
        public ulong? AvailableMemoryInBytes { get; set; }
        public ulong? FreeMemoryInKiloBytes { get; set; }
        public float? OBSOLETEAvailableMemoryInBytes { get; set; }
        public float? PagesPerSecond { get; set; }
        public float? PageFaultsPerSecond { get; set; }
    }

    /// <summary>
    /// The system memory with the time it was collected
    /// </summary>
    public class SystemMemoryInfoEx
    {
        public DateTimeOffset CollectionTime { get; set; }
        public SystemMemoryInfo Info { get; set; } = new();
    }
}
