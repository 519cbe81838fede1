using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Torritix.TechHub.Sdk.Common.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace Torritix.TechHub.Sdk.Common.Plugins
{
    /// <summary>
    /// One SMBIOS structure: its formatted area, header included, and its strings
    /// </summary>
    public class SmBiosStructure
    {
        public SmBiosStructure(byte[] formatted, IReadOnlyList<string> strings)
        {
            Formatted = formatted;
            Strings = strings;
        }

        public byte Type => Formatted[0];
        public byte[] Formatted { get; }
        public IReadOnlyList<string> Strings { get; }
    }

    /// <summary>
    /// The SMBIOS structure table, read from its raw bytes
    /// </summary>
    public class SmBiosTable
    {
        private const byte EndOfTable = 127;

        public SmBiosTable(byte[] data)
        {
            var structures = new List<SmBiosStructure>();
            var position = 0;
            while (position + 4 <= data.Length && data[position + 1] >= 4 && position + data[position + 1] <= data.Length)
            {
                var formatted = data[position..(position + data[position + 1])];
                // the strings follow the formatted area, each ending with a zero; two zeros end the set
                var start = position + formatted.Length;
                var end = start;
                while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                {
                    end++;
                }
                var strings = Encoding.ASCII.GetString(data, start, end - start)
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries);
                structures.Add(new SmBiosStructure(formatted, strings));
                if (formatted[0] == EndOfTable)
                {
                    break;
                }
                position = end + 2;
            }
            Structures = structures;
        }

        public IReadOnlyList<SmBiosStructure> Structures { get; }
    }

    /// <summary>
    /// A memory device (SMBIOS type 17); a field is null where the structure is too short for it or says it is unknown
    /// </summary>
    public class MemoryDevice : SmBiosStructure
    {
        private const byte MemoryDeviceType = 17;
        private static readonly Regex ChannelRegex = new(@"CHANNEL\s*([A-Z0-9])", RegexOptions.IgnoreCase);

        private MemoryDevice(SmBiosStructure structure) : base(structure.Formatted, structure.Strings)
        {
        }

        /// <summary>
        /// The memory devices of the table; none without a table
        /// </summary>
        public static List<MemoryDevice> GetAll(SmBiosTable? table) =>
            table?.Structures.Where(s => s.Type == MemoryDeviceType).Select(s => new MemoryDevice(s)).ToList() ?? new();

        /// <summary>
        /// The size in bytes: in MB, or in KB where bit 15 is set, or in MB in the extended size where the size is 0x7FFF
        /// </summary>
        public ulong? Capacity => Read(0x0C, 2, 0xFFFF) switch
        {
            0x7FFF => Read(0x1C, 4, 0) is uint extendedSize ? (ulong)(extendedSize & 0x7FFFFFFF) << 20 : null,
            uint size when (size & 0x8000) != 0 => (ulong)(size & 0x7FFF) << 10,
            uint size => (ulong)size << 20,
            null => null,
        };

        public uint? FormFactor => Read(0x0E, 1, 2);
        public uint? MemoryType => Read(0x12, 1, 2);
        public uint? Speed => Read(0x15, 2, 0);
        public uint? ConfiguredSpeed => Read(0x20, 2, 0);
        public uint? MinimumVoltage => Read(0x22, 2, 0);
        public uint? MaximumVoltage => Read(0x24, 2, 0);
        public uint? ConfiguredVoltage => Read(0x26, 2, 0);
        public string? Tag => this.GetStringByOffset(0x19);

        /// <summary>
        /// The channel the device or bank locator names
        /// </summary>
        public string? Channel => new[] { this.GetStringByOffset(0x10), this.GetStringByOffset(0x11) }
            .Select(locator => ChannelRegex.Match(locator ?? string.Empty))
            .FirstOrDefault(match => match.Success)?.Groups[1].Value;

        // the memory device structure holds no manufacturing date and no revision code
        public int? Year { get; }
        public int? WeekofYear { get; }
        public string? RevisionCode { get; }

        private uint? Read(int offset, int size, uint unknown)
        {
            if (offset + size > Formatted.Length)
            {
                return null;
            }
            var value = 0u;
            for (var i = size - 1; i >= 0; i--)
            {
                value = value << 8 | Formatted[offset + i];
            }
            return value == unknown ? null : value;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class SmBiosExtensions
    {
        /// <summary>
        /// The string whose number stands at the offset of the structure; null where there is none
        /// </summary>
        public static string? GetStringByOffset(this SmBiosStructure structure, int offset)
        {
            var number = offset < structure.Formatted.Length ? structure.Formatted[offset] : 0;
            return number > 0 && number <= structure.Strings.Count ? structure.Strings[number - 1] : null;
        }
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>
    /// The services of the Common Platform Services plugin
    /// </summary>
    public interface ICommonPlatformServices
    {
        SmBiosTable? SmBiosInstance { get; }
    }
}
