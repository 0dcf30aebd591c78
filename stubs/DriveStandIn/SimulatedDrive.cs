/*
 * Stand-in for a motor drive (a device, not available here). It answers Modbus RTU frames from
 * its own table of 65536 holding registers: FC03 reads, FC06 and FC16 write into the table, so a
 * later read returns what was written. A frame with a bad CRC or for another slave gets no reply;
 * a broadcast (slave 0) is carried out without a reply. An unknown function gets exception 01, a
 * range past the table exception 02, and a bad register count or byte count exception 03.
 */
namespace DriveStandIn;

public sealed class SimulatedDrive
{
    private readonly ushort[] _registers = new ushort[0x10000];
    private readonly object _sync = new();

    public SimulatedDrive(byte slaveAddress) => SlaveAddress = slaveAddress;

    public byte SlaveAddress { get; }

    public ushort this[ushort address]
    {
        get { lock (_sync) return _registers[address]; }
        set { lock (_sync) _registers[address] = value; }
    }

    /// <summary>Handles one whole request frame and returns the reply frame, or null for none.</summary>
    public byte[]? Process(byte[] frame)
    {
        if (frame.Length < 4 || Crc16(frame, frame.Length - 2) != (ushort)(frame[^2] | frame[^1] << 8))
            return null;
        byte slave = frame[0];
        if (slave != SlaveAddress && slave != 0)
            return null;
        byte function = frame[1];
        byte[] reply;
        lock (_sync)
            reply = Execute(function, frame) ?? Exception(function, 0x01);
        if (slave == 0)
            return null;
        byte[] body = [slave, .. reply];
        ushort crc = Crc16(body, body.Length);
        return [.. body, (byte)crc, (byte)(crc >> 8)];
    }

    private byte[]? Execute(byte function, byte[] frame)
    {
        if (frame.Length < 8)
            return function is 0x03 or 0x06 or 0x10 ? Exception(function, 0x03) : null;
        int address = frame[2] << 8 | frame[3];
        int value = frame[4] << 8 | frame[5];
        switch (function)
        {
            case 0x03:
                if (value is 0 or > 125)
                    return Exception(function, 0x03);
                if (address + value > _registers.Length)
                    return Exception(function, 0x02);
                byte[] data = new byte[value * 2];
                for (int index = 0; index < value; index++)
                {
                    data[index * 2] = (byte)(_registers[address + index] >> 8);
                    data[index * 2 + 1] = (byte)_registers[address + index];
                }
                return [function, (byte)data.Length, .. data];
            case 0x06:
                _registers[address] = (ushort)value;
                return frame[1..6];
            case 0x10:
                if (value is 0 or > 123 || frame.Length != 9 + value * 2 || frame[6] != value * 2)
                    return Exception(function, 0x03);
                if (address + value > _registers.Length)
                    return Exception(function, 0x02);
                for (int index = 0; index < value; index++)
                    _registers[address + index] = (ushort)(frame[7 + index * 2] << 8 | frame[8 + index * 2]);
                return frame[1..6];
            default:
                return null;
        }
    }

    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];

    internal static ushort Crc16(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int index = 0; index < length; index++)
        {
            crc ^= data[index];
            for (int bit = 0; bit < 8; bit++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
