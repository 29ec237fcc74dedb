using System;
using System.IO;

namespace ZalmeTro.Guest.Network
{
    public sealed partial class GatewayManager
    {
        /// <summary>
        /// 시스템 UUID (Windows: MachineGuid, Linux: /etc/machine-id)
        /// </summary>
        private static string GetSystemUUID()
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
            return File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
