using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SoltaTor.Identity
{
    /// <summary>
    /// A stable id of this machine: the SHA-256 of Windows' MachineGuid (the machine name where
    /// there is none), so the raw id never leaves the machine.
    /// </summary>
    public static class FingerPrint
    {
        private static string _value;

        public static string Value()
        {
            if (_value != null) return _value;

            string machineId = null;
            if (OperatingSystem.IsWindows())
                machineId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (string.IsNullOrEmpty(machineId))
                machineId = Environment.MachineName;

            using (SHA256 sha = SHA256.Create())
                _value = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(machineId)));
            return _value;
        }
    }
}
