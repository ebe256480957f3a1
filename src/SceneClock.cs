/*
 * Holds the start time and init flag SceneUpdate shares, and imports winmm's millisecond
 * timeGetTime.
 */
using System.Runtime.InteropServices;
using System.Security;

internal class SceneClock
{
    public static uint initFlags;
    public static uint startTime;

    [DllImport("winmm.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint timeGetTime();

}
