using System;
using System.Management;

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// Queries all objects of a WMI class
    /// </summary>
    public sealed class WmiHelper : IDisposable
    {
        public WmiHelper(string scope, string className)
        {
            try
            {
                Collection = new ManagementObjectSearcher(scope, $"SELECT * FROM {className}").Get();
            }
            catch (ManagementException)
            {
                Collection = null;
            }
        }

        /// <summary>
        /// The objects of the class; null where the query failed
        /// </summary>
        public ManagementObjectCollection? Collection { get; }

        public void Dispose() => Collection?.Dispose();
    }
}

namespace Torritix.TechHub.Plugins.Utilities.Extensions
{
    public static class ManagementExtensions
    {
        /// <summary>
        /// The property converted to T; the default where the object has no such property or it is null
        /// </summary>
        public static T GetValueOrDefault<T>(this ManagementBaseObject managementObject, string name, T defaultValue)
        {
            try
            {
                return managementObject[name] is object value ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
            }
            catch (ManagementException)
            {
                return defaultValue;
            }
        }
    }
}
