/* Status byte of a service-diagnostics reply (function 0x45), as DriveModbusRtuClient.EnsureServiceStatus reads it (0 is success), the drive status-word run bit and the configurable PMSM idle state. */
namespace MelriDor;

internal enum ServiceStatus : byte
{
    InvalidRequest = 0x01,
    PasswordLocked = 0x02,
    InvalidPassword = 0x03,
    SessionExpired = 0x04,
    InvalidSequence = 0x05,
    InvalidRange = 0x06,
    DriveRunBlocked = 0x07,
    VerificationFailed = 0x08,
    Busy = 0x09
}

/// <summary>Bits of the drive status word; bit 0 is set while the drive runs.</summary>
internal static class DriveStatusBits
{
    public const ushort Run = 0x0001;
}

/// <summary>State word of the configurable PMSM interface (0 to 2); 0 means idle, ready for a save.</summary>
internal static class ConfigurableRunStates
{
    public const ushort Idle = 0;
}
