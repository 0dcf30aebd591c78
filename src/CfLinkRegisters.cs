/*
 * Holding-register addresses of the drive's command block that the dashboard writes: target
 * frequency (1), run/stop (2, where 1 stops and any other value runs), and the acceleration (3)
 * and deceleration (4) ramp times.
 */
namespace MelriDor;

internal static class CfLinkRegisters
{
    public const ushort TargetFrequency = 1;
    public const ushort RunStop = 2;
    public const ushort AccelerationTime = 3;
    public const ushort DecelerationTime = 4;
}
