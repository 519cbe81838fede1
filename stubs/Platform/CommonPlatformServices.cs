// Stand-in for the agent's Common Platform Services plug-in: its SMBIOS table is read from the file named by
// SMBIOS_TABLE (default /sys/firmware/dmi/tables/DMI, Linux's copy of the firmware's table).
using System;
using System.IO;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    [Plugin("{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", "Common Platform Services")]
    public class CommonPlatformServices : ICommonPlatformServices
    {
        public CommonPlatformServices()
        {
            var path = Environment.GetEnvironmentVariable("SMBIOS_TABLE") ?? "/sys/firmware/dmi/tables/DMI";
            try
            {
                SmBiosInstance = new SmBiosTable(File.ReadAllBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                new DtpLog("CPS").Error($"Cannot read the SMBIOS table {path}: {e.Message}");
            }
        }

        public SmBiosTable? SmBiosInstance { get; }
    }
}
