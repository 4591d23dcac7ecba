/*
 * Records an engine state and a reason as DeviceCaps under the BrilaLix key, for example
 * engine_state=Error;reason=RegisterComExe failed.
 */
using BrilaLix.Common;
using Microsoft.Win32;

namespace BrilaLix.VmInstanceCommon
{
    public static class MutliInstanceUtils
    {
        public static void SetDeviceCapsRegistry(string reason, string engineState)
        {
            Registry.SetValue(RegistryManager.BaseKeyPath, "DeviceCaps", "engine_state=" + engineState + ";reason=" + reason);
        }
    }
}
