/*
 * Lists the stages of an automatic run: idle, then load, scan and unload.
 */
namespace AOIKernel
{
    public enum aoiAutorunStep
    {
        Idle = 0,
        WaitingLoad,
        Load,
        WaitingScan,
        Scan,
        WaitingUnload,
        Unload,
    }
}
