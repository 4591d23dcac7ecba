/*
 * Holds the BrilaLix base key path and resolves InstallDir from it. When the value or the key is
 * absent, it falls back to the running program's base directory.
 */
using System;
using Microsoft.Win32;

namespace BrilaLix.Common
{
    public class RegistryManager
    {
        public const string BaseKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix";
        public static readonly RegistryManager Instance = new RegistryManager();

        public string InstallDir
        {
            get { return (string)Registry.GetValue(BaseKeyPath, "InstallDir", null) ?? AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}
