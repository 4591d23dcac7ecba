/*
 * A fixed lock name, such as the mutex name IsAlreadyRunning takes.
 */
namespace BrilaLix.Common
{
    public static class Strings
    {
        public const string UnRegRegComLockName = "BrilaLix-UnRegRegCom-Lock";
    }
}
