/*
 * Checks three default values under HKEY_CLASSES_ROOT, or under the root passed in, that OLE
 * Automation marshaling depends on, and rewrites any that differ, logging each change. FixOle
 * walks the fixed table s_OleValues. For each entry it opens or creates the key, compares the
 * key's default value case-insensitively and writes the expected value only on a mismatch. Any
 * exception ends the walk and returns false; entries already rewritten stay rewritten.
 */
using System;
using System.Collections.Generic;
using BrilaLix.Common;
using Microsoft.Win32;

namespace BrilaLix.UnRegRegCom
{
    // The OLE Automation (oleaut32.dll) registrations that COM marshaling rests on
    public static class FixUpOle
    {
        private const string PSDispatch = "{00020420-0000-0000-C000-000000000046}";

        /// <summary>
        /// Paths are relative to the classes root. The IDispatch entry names PSDispatch as its
        /// proxy/stub, and PSDispatch's own InprocServer32 must in turn name oleaut32.dll.
        /// </summary>
        private static readonly Dictionary<string, string> s_OleValues = new Dictionary<string, string>
        {
            { @"CLSID\" + PSDispatch + @"\InprocServer32", "oleaut32.dll" },
            { @"CLSID\{00020424-0000-0000-C000-000000000046}\InprocServer32", "oleaut32.dll" },   // PSOAInterface
            { @"Interface\{00020400-0000-0000-C000-000000000046}\ProxyStubClsid32", PSDispatch }, // IDispatch
        };

        public static bool FixOle(RegistryKey classesRoot)
        {
            // A null argument falls back to the machine's HKEY_CLASSES_ROOT.
            RegistryKey root = classesRoot ?? Registry.ClassesRoot;
            try
            {
                foreach (KeyValuePair<string, string> entry in s_OleValues)
                {
                    // CreateSubKey opens an existing key or creates a missing one, so absent keys
                    // get created and filled rather than skipped.
                    using (RegistryKey key = root.CreateSubKey(entry.Key))
                    {
                        string value = key.GetValue("") as string;
                        // A missing default value reads as null, which never equals the expected
                        // string, so it is written.
                        if (!string.Equals(value, entry.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info("Fixing {0}: '{1}' -> '{2}'", entry.Key, value, entry.Value);
                            key.SetValue("", entry.Value);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to validate oleaut registries: {0}", ex.Message);
                return false;
            }
        }
    }
}
