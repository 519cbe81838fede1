/*
 * Checks how the memory plugin reads SMBIOS data, using helpers that build raw structures byte by
 * byte. One test writes them to a temp file named by the SMBIOS_TABLE environment variable and
 * checks the telemetry records that CollectData produces. Another parses them directly through
 * SmBiosTable and MemoryDevice. Fields that don't fit a structure's declared length are left out,
 * which lets a test model a shorter structure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Torritix.TechHub.Examples.Host;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Plugins;
using Xunit;

namespace Torritix.TechHub.Tests
{
    public class TelemetryTests
    {
        // a structure: type, length, the fields at their offsets where the length holds them, then the strings
        private static byte[] Structure(byte type, byte length, (int Offset, uint Value, int Size)[] fields, params string[] strings)
        {
            // The formatted area is exactly length bytes, so any gaps between fields stay zero.
            var formatted = new byte[length];
            (formatted[0], formatted[1]) = (type, length);
            // Fields past the declared length are dropped. For example, with length 0x1C the
            // extended size at 0x1C (4 bytes) and the speeds at 0x20 and 0x26 are omitted.
            foreach (var (offset, value, size) in fields.Where(f => f.Offset + f.Size <= length))
            {
                for (var i = 0; i < size; i++)
                {
                    // Little-endian: 3200 (0x0C80) in two bytes becomes 0x80, then 0x0C.
                    formatted[offset + i] = (byte)(value >> 8 * i);
                }
            }
            // Each string ends in a null and the set ends with one more; with no strings the set
            // is just two nulls.
            return formatted.Concat(Encoding.ASCII.GetBytes(string.Concat(strings.Select(s => s + "\0")) + (strings.Length == 0 ? "\0\0" : "\0"))).ToArray();
        }

        // a memory device: size, extended size, locators (strings 1, 2), manufacturer (3), speeds and voltage
        private static byte[] Dimm(ushort size, uint extendedSize, string locator, string bank, byte length = 0x28) =>
            Structure(17, length, new[] { (0x0C, (uint)size, 2), (0x10, 1u, 1), (0x11, 2u, 1), (0x12, 0x1Au, 1), (0x15, 3200u, 2),
                (0x17, 3u, 1), (0x1C, extendedSize, 4), (0x20, 2933u, 2), (0x26, 1200u, 2) }, locator, bank, "Micron");

        [Fact]
        public void Collect_RecordsEachDimmAndTheSystemMemory()
        {
            var path = Path.GetTempFileName();
            // A type 16 structure gives maximum capacity 64 << 20 at offset 7. It is followed by
            // an 8192 MB DIMM and one whose 0x7FFF size defers to the 16384 MB extended size.
            File.WriteAllBytes(path, Structure(16, 0x17, new[] { (0x07, 64u << 20, 4) })
                .Concat(Dimm(8192, 0, "DIMM_A1", "P0 CHANNEL A")).Concat(Dimm(0x7FFF, 16384, "DIMM_B1", "P0 CHANNEL B")).ToArray());
            // The variable is process-wide and stays set after the test ends.
            Environment.SetEnvironmentVariable("SMBIOS_TABLE", path);

            var records = new MemoryDiagnostic(new Agent(new CommonPlatformServices())).CollectData(CancellationToken.None);

            // DIMM records come first, in table order, then the single system memory record.
            Assert.Equal(new[] { "MemoryDimm_0", "MemoryDimm_1", "Memory_0" }, records.Select(r => r.ItemId));
            var dimm = JsonDocument.Parse(records[1].Data).RootElement;
            // Capacity is 16384 MB = 17179869184 bytes, and the frequency 1466 is half the
            // configured 2933, rounded down.
            Assert.Equal("DIMM_B1 Micron 17179869184 1466", $"{dimm.GetProperty("Location")} {dimm.GetProperty("Manufacturer")} {dimm.GetProperty("CapacityInBytes")} {dimm.GetProperty("DRAMFrequencyInMHz")}");
            var memory = JsonDocument.Parse(records[2].Data).RootElement;
            // 8192 MB + 16384 MB = 24 GiB.
            Assert.Equal(24UL << 30, memory.GetProperty("TotalCapacityInBytes").GetUInt64());
            Assert.Equal(64UL << 20, memory.GetProperty("MaxSupportedMemoryInKilobytes").GetUInt64());
            Assert.True(memory.GetProperty("AvailableMemoryInBytes").GetUInt64() > 0);
            Assert.Equal(JsonValueKind.Number, memory.GetProperty("PageFaultsPerSecond").ValueKind);
        }

        [Fact]
        public void Collect_WithoutTable_RecordsNothing()
        {
            // A fresh GUID name under the temp folder points at a file that doesn't exist.
            Environment.SetEnvironmentVariable("SMBIOS_TABLE", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

            Assert.Empty(new MemoryDiagnostic(new Agent(new CommonPlatformServices())).CollectData(CancellationToken.None));
        }

        [Fact]
        public void MemoryDevice_ReadsTheSmBiosFields()
        {
            var table = new SmBiosTable(Dimm(0x7FFF, 16384, "ChannelA-DIMM0", "BANK 0")
                .Concat(Dimm(0x8000 | 512, 0, "DIMM 1", "BANK 1")).Concat(Dimm(0x7FFF, 16384, "DIMM 2", "BANK 2", 0x1C)).ToArray());
            var devices = MemoryDevice.GetAll(table);

            // 0x7FFF defers to the extended size, so 16384 MB = 16 GiB, and channel A comes from
            // the locator "ChannelA-DIMM0".
            Assert.Equal((16UL << 30, "A", 2933u), (devices[0].Capacity, devices[0].Channel, devices[0].ConfiguredSpeed));
            // Bit 15 of the size marks kilobyte units, so 512 KB = 512 << 10 bytes, and "DIMM 1"
            // yields no channel.
            Assert.Equal((512UL << 10, null), (devices[1].Capacity, devices[1].Channel));
            // too short for the extended size and the configured speed
            Assert.Equal((null, null, 3200u), (devices[2].Capacity, devices[2].ConfiguredSpeed, devices[2].Speed));
            // A null table gives an empty list rather than an exception.
            Assert.Empty(MemoryDevice.GetAll(null));
        }
    }
}
