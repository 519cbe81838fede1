/*
 * Gathers memory diagnostics from three sources: per-module details from SMBIOS, total and maximum
 * capacity from WMI, and live availability and paging rates from PDH performance counters.
 * CollectData returns one common-format entry per DIMM, then appends a single system memory entry.
 * Initialize opens the PDH query and counters that GetMemoryDynamicInfo later samples. If
 * Initialize has not succeeded, GetMemoryDynamicInfo throws, GetMemoryInfo logs it and returns
 * null, and CollectData then returns only the DIMM entries.
 */
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.TelemetryData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Retrieves information about the memory dimms and the system memory
    /// </summary>
    public sealed class MemoryInfoRetriever : DebugExProperty, IMemoryInfoRetriever
    {
        private readonly IDtpLog _log;
        private readonly ICommonPlatformServices _cps;

        /// <summary>
        /// Set by Initialize and read by GetMemoryDynamicInfo; each stays null if its counter could
        /// not be created.
        /// </summary>
        private IPdhCounter? _counterAvailableBytes;
        private IPdhCounter? _counterPagesPerSec;
        private IPdhCounter? _counterFaultsPerSec;
        /// <summary>
        /// Opened at most once by Initialize; GetMemoryDynamicInfo requires it to be non-null.
        /// </summary>
        private IPdhQuery? _pdhQuery;

        /// <summary>
        /// Constructor for MemoryInfoRetriever
        /// </summary>
        /// <param name="log">The logging instance</param>
        /// <param name="cps"><see cref="CommonPlatformServices"/></param>
        public MemoryInfoRetriever(IDtpLog log, ICommonPlatformServices cps) : base(log)
        {
            _log = log;
            _cps = cps;
        }

        /// <summary>
        /// Collects information about all dimms in the system
        /// </summary>
        private IEnumerable<DimmMemoryInfo>? GetAllDimmInfo()
        {
            // Get all dimms from SMBIOS
            var devices = MemoryDevice.GetAll(_cps?.SmBiosInstance);

            // See if we can find the channel. This does not always work.
            string? channel = devices.FirstOrDefault()?.Channel;

            // Returns all dimms
            return devices.Select(dev => new DimmMemoryInfo()
            {
                ConfiguredSpeedInMTs = dev.ConfiguredSpeed,
                MemoryType = dev.MemoryType,
                CapacityInBytes = dev.Capacity,
                Location = dev.GetStringByOffset(16),
                Description = "Dimm",
                BankLocator = dev.GetStringByOffset(17),
                Manufacturer = dev.GetStringByOffset(23),
                PartNumber = dev.GetStringByOffset(26),
                SerialNumber = dev.GetStringByOffset(24),
                FormFactor = dev.FormFactor,
                SpeedInMTs = dev.Speed,
                Tag = dev.Tag,
                Channel = channel,
                MinimumVoltage = dev.MinimumVoltage,
                MaximumVoltage = dev.MaximumVoltage,
                ConfiguredVoltage = dev.ConfiguredVoltage,
                ManufacturingYearWeek = dev.Year == null ? null : new()
                {
                    Year = 2000 + dev.Year,
                    WeekofYear = dev.WeekofYear
                },
                ManufacturingYearWeekString = dev.WeekofYear == null ? null : $"Week {dev.WeekofYear}, Year 20{dev.Year}",
                RevisionCode = dev.RevisionCode,
            }).Select(dimmInfo =>
            {
                // The display name reuses the location string read from SMBIOS offset 16.
                dimmInfo.Name = dimmInfo.Location;
                // For memory type codes of 18 or higher, the configured transfer rate is halved,
                // so 3200 MT/s becomes 1600 MHz. Lower codes, or a null speed, are copied
                // unchanged.
                dimmInfo.DRAMFrequencyInMHz = dimmInfo.MemoryType >= 18u && dimmInfo.ConfiguredSpeedInMTs != null ? dimmInfo.ConfiguredSpeedInMTs / 2 : dimmInfo.ConfiguredSpeedInMTs;
                dimmInfo.Capability.Add("Memorychip");
                return dimmInfo;
            });
        }

        private ulong GetMaxSupportedMemory()
        {
            using WmiHelper helper = new("ROOT\\CIMV2", "Win32_PhysicalMemoryArray");
            // Only the first physical memory array is consulted; any further arrays are ignored.
            var mos = helper.Collection?.OfType<System.Management.ManagementObject>()?.ToList();
            var mo = mos?.FirstOrDefault();
            if (mo == null)
            {
                _log.Error("Unknown error during WMI query in GetMaxSupportedMemory");
                throw new NotSupportedException("Unknown error during WMI query");
            }
            // A missing MaxCapacity property yields 0. The caller stores the value as
            // MaxSupportedMemoryInKilobytes.
            return mo.GetValueOrDefault("MaxCapacity", default(ulong));
        }
        private ulong GetTotalMemoryCapacityInBytes()
        {
            var totalCapacity = default(ulong);

            using WmiHelper helper = new("ROOT\\CIMV2", "Win32_PhysicalMemory");
            var mos = helper.Collection;
            if (mos == null)
            {
                _log.Error("Unknown error during WMI query in GetTotalMemoryCapacityInBytes");
                throw new NotSupportedException("Unknown error during WMI query");
            }
            foreach (var mo in mos)
            {
                // Module capacities are summed, and a module without a Capacity value adds 0. An
                // empty collection gives a total of 0 rather than an error.
                totalCapacity += mo.GetValueOrDefault("Capacity", default(ulong));
            }

            return totalCapacity;
        }
        private SystemMemoryInfoEx? GetMemoryInfo()
        {
            try
            {
                // Both WMI helpers can throw NotSupportedException while this object is being
                // built. The catch below turns that into a null result.
                var ret = new SystemMemoryInfoEx
                {
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = new SystemMemoryInfo()
                    {
                        Name = "System Memory",
                        Description = "Memory",
                        Capability = { "Memory" },
                        TotalCapacityInBytes = GetTotalMemoryCapacityInBytes(),
                        MaxSupportedMemoryInKilobytes = GetMaxSupportedMemory(),
                    },
                };

                // This throws DtpException when Initialize has not opened the query. The capacity
                // values already read are then discarded, because the whole result becomes null.
                GetMemoryDynamicInfo(ret.Info);

                return ret;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to collect system memory information. Exception: {e.Message}");
                return null;
            }
        }

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only here. Once collection starts, it runs to completion
                // regardless of the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Gather new information
                var memoryDimms = GetAllDimmInfo();

                // Catch if nothing got returned
                if (memoryDimms == null)
                {
                    return new();
                }

                // Convert data to commodity common formats
                var data = new List<CommodityDataCommonFormat>();

                // Get the meta data for dimms
                var metadata = new MemoryDiagnosticResult().Metadata;

                // Write each dimm to common format
                int index = 0;
                // The DIMM projection is lazy, so the Select lambdas execute in this loop. An
                // exception while building any DIMM reaches the outer catch and discards every
                // entry collected so far.
                foreach (var dimm in memoryDimms)
                {
                    // Each DIMM gets an id from its position in the enumeration: MemoryDimm_0,
                    // MemoryDimm_1, and so on.
                    var commodityData = CommodityDataCommonFormat.GetCommonType<DimmMemoryInfo>(metadata, dimm, $"MemoryDimm_{index}");

                    // Track
                    data.Add(commodityData);

                    // Increment the "id"
                    index++;
                }

                // Add System memory
                var memInfo = GetMemoryInfo();
                if (memInfo == null)
                {
                    // A failure in system memory collection still returns the DIMM entries already
                    // gathered.
                    return data;
                }

                // Add the rest of the system memory information
                var esmMemory = CommodityDataCommonFormat.GetCommonType<SystemMemoryInfo>(metadata, memInfo.Info, MemoryDiagnostic.MemoryId, isAtLeastOneInstanceExists: true);
                // The system entry is always the last element, after all DIMM entries.
                data.Add(esmMemory);

                return data;
            }
            catch (Exception e)
            {
                // Any failure here yields an empty list instead of propagating to the caller.
                _log.Error($"Failed to collect memory dimm information. Exception: {e.Message}");
                return new();
            }
        }

        public void Initialize()
        {
            // On repeat calls the existing query is reused, and only the counter creation below
            // runs again.
            if (_pdhQuery == null)
            {
                BaseDiagnostic.SafeInvoke(_log, () => _pdhQuery = PdhQuery.OpenQuery(), "failed to create the query for PDH counters");
            }

            if (_pdhQuery == null)
            {
                // Only a failure to open the query is fatal. Individual counter failures below are
                // logged and leave their fields null.
                throw new DtpException("cannot initialize PDH performance counters for reading MemoryInfoRetriever");
            }

            BaseDiagnostic.SafeInvoke(_log, () => _counterAvailableBytes = _pdhQuery.CreateCounter("Memory", "Available Bytes"), "failed to create performance counter for 'Available Bytes'");
            BaseDiagnostic.SafeInvoke(_log, () => _counterPagesPerSec = _pdhQuery.CreateCounter("Memory", "Pages/sec"), "failed to create performance counter for 'Pages/sec'");
            BaseDiagnostic.SafeInvoke(_log, () => _counterFaultsPerSec = _pdhQuery.CreateCounter("Memory", "Page Faults/sec"), "failed to create performance counter for 'Page Faults/sec'");
            // This takes an initial sample. Rate counters such as Pages/sec need two samples, so
            // the sample taken in GetMemoryDynamicInfo can then produce a value.
            BaseDiagnostic.SafeInvoke(_log, () => _pdhQuery.CollectData(), "failed to collect the first samples for PDH performance counters");

            // When every counter exists, the WMI query below is skipped.
            if (_counterAvailableBytes != null && _counterPagesPerSec != null && _counterFaultsPerSec != null)
            {
                return;
            }

            // this is debug code to print all values from the WMI. The intent is to be able to get the values in case the PDH counters are not available.
            try
            {
                using WmiHelper helper = new("ROOT\\CIMV2", "Win32_PerfFormattedData_PerfOS_Memory");
                // A null collection or zero objects raises an exception, which the catch below
                // logs.
                var mo = helper.Collection?.OfType<System.Management.ManagementObject>().FirstOrDefault()
                ?? throw new Exception("got zero object from Win32_OperatingSystem");

                // These values are only written to the debug log. They are not stored into any
                // memory result.
                _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: AvailableBytes: " + mo.GetValueOrDefault("AvailableBytes", default(ulong)).ToString());
                _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: PagesPerSecond: " + mo.GetValueOrDefault("PagesPersec", default(ulong)).ToString());
                _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: PageFaultsPerSecond: " + mo.GetValueOrDefault("PageFaultsPersec", default(ulong)).ToString());
            }
            catch (Exception ex)
            {
                _log.Error(ex, "failed to query Win32_PerfFormattedData_PerfOS_Memory from WMI");
            }
        }

        public void GetMemoryDynamicInfo(SystemMemoryInfo memoryInfo)
        {
            if (_pdhQuery == null)
            {
                throw new DtpException("cannot read SystemMemoryInfo from PDH performance counters");
            }

            // Takes a fresh sample so the reads below reflect the present moment and the rates
            // span the interval since the previous sample.
            _pdhQuery.CollectData();

            // A null counter leaves the property null. A failed read is logged with an empty
            // message, and the property keeps its earlier value.
            BaseDiagnostic.SafeInvoke(_log, () => memoryInfo.AvailableMemoryInBytes = _counterAvailableBytes?.ReadValue<ulong>(), "");
            BaseDiagnostic.SafeInvoke(_log, () => memoryInfo.PagesPerSecond = _counterPagesPerSec?.ReadValue<float>(), "");
            BaseDiagnostic.SafeInvoke(_log, () => memoryInfo.PageFaultsPerSecond = _counterFaultsPerSec?.ReadValue<float>(), "");

            // Null propagates through the division, and the result truncates. For example,
            // 8,589,934,592 bytes becomes 8,388,608 KB, and 1,500 bytes becomes 1.
            memoryInfo.FreeMemoryInKiloBytes = memoryInfo.AvailableMemoryInBytes / 1024;
            // Mirrors the available bytes as a float, preserving null when no reading was
            // obtained.
            memoryInfo.OBSOLETEAvailableMemoryInBytes = memoryInfo.AvailableMemoryInBytes == null ? null : (float)memoryInfo.AvailableMemoryInBytes;
        }
    }

    /// <summary>
	/// This interface defines what is available in a memory retriever
	/// </summary>
	public interface IMemoryInfoRetriever
    {
        /// <summary>
        /// Initialize the MemoryInfoRetriever.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Called to collect data for GM diagnostics
        /// </summary>
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
