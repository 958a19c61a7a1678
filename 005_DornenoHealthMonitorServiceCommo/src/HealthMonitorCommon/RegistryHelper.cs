using System;
using Microsoft.Win32;

namespace Dorneno.HealthMonitor.Common
{
    /// <summary>
    /// The service's settings and state under HKLM\SOFTWARE\Dorneno\HealthMonitor (on Mono: its
    /// file-backed registry).
    /// </summary>
    public static class RegistryHelper
    {
        private const string KeyPath = @"SOFTWARE\Dorneno\HealthMonitor";

        /// <summary>A positive whole number stored under name, else defaultValue.</summary>
        public static int TryGetRegistrySetting(string name, int defaultValue)
        {
            int value;
            return int.TryParse(Convert.ToString(GetRegistryValue(name)), out value) && value > 0 ? value : defaultValue;
        }

        /// <summary>The stored value, or null when the key or the value is absent.</summary>
        public static object GetRegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
                return key?.GetValue(name);
        }

        /// <summary>Numbers are stored as such, anything else (Guid, DateTime) as its text.</summary>
        public static void SetRegistryValue(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                key.SetValue(name, value is int ? value : Convert.ToString(value));
        }
    }
}
