// Stand-in for WMI's System.Management (served on NuGet, but off Windows every call throws
// PlatformNotSupportedException). Like WMI, it answers Win32_PhysicalMemory (Capacity in bytes, one per
// installed memory device) and Win32_PhysicalMemoryArray (MaxCapacity in KB, one per memory array) from the
// SMBIOS structure table, here the file named by SMBIOS_TABLE (default /sys/firmware/dmi/tables/DMI);
// any other class has no objects.
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _properties;

        public ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

        public object? this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(Dictionary<string, object?> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects) => _objects = objects;

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => _objects.Clear();
    }

    public class ManagementObjectSearcher
    {
        private readonly string _className;

        /// <summary>
        /// The scope is ignored and the last space-separated word of the query is taken as the
        /// class name, unlike the real class, which runs the whole WQL query in the given
        /// namespace; here a query ending in a WHERE clause gets no objects.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) => _className = queryString.Split(' ')[^1];

        public ManagementObjectCollection Get()
        {
            var path = Environment.GetEnvironmentVariable("SMBIOS_TABLE") ?? "/sys/firmware/dmi/tables/DMI";
            var table = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
            var objects = new List<ManagementBaseObject>();
            // each structure: type, length, formatted area, then its strings up to two zeros
            for (var position = 0; position + 4 <= table.Length && table[position + 1] >= 4; position += 2)
            {
                var structure = table.AsSpan(position, Math.Min(table[position + 1], table.Length - position));
                if (_className == "Win32_PhysicalMemory" && structure[0] == 17 && structure.Length >= 0x0E)
                {
                    var size = BinaryPrimitives.ReadUInt16LittleEndian(structure[0x0C..]);
                    var capacity = size == 0x7FFF && structure.Length >= 0x20
                        ? (ulong)(BinaryPrimitives.ReadUInt32LittleEndian(structure[0x1C..]) & 0x7FFFFFFF) << 20
                        : (size & 0x8000) != 0 ? (ulong)(size & 0x7FFF) << 10 : (ulong)size << 20;
                    if (size is not (0 or 0xFFFF))
                    {
                        objects.Add(new ManagementObject(new() { ["Capacity"] = capacity }));
                    }
                }
                if (_className == "Win32_PhysicalMemoryArray" && structure[0] == 16 && structure.Length >= 0x0B)
                {
                    objects.Add(new ManagementObject(new() { ["MaxCapacity"] = BinaryPrimitives.ReadUInt32LittleEndian(structure[0x07..]) }));
                }
                position += structure.Length;
                while (position + 1 < table.Length && (table[position] != 0 || table[position + 1] != 0))
                {
                    position++;
                }
            }
            return new ManagementObjectCollection(objects);
        }
    }
}
