/*
 * State names; the tests expect these same words after engine_state= in the DeviceCaps value.
 */
namespace BrilaLix.Common
{
    public enum EngineState
    {
        Error,
        REG_REMOVAL_FAILED
    }
}
