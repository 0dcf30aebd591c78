/*
 * Stand-in for a motor drive (a device, not available here). It answers Modbus RTU frames from
 * its own table of 65536 registers: FC03 and FC04 read it, FC06 and FC16 write into it, so a later
 * read returns what was written, and FC23 writes and then reads. FC08 echoes the loopback test
 * (sub-function 0), reports its own bus counters (0x0B..0x12) and clears them (0x0A, 0x14); FC43/14
 * returns its identification objects, and function 0x45 goes to its ServiceArchive. A frame with a
 * bad CRC or for another slave gets no reply; a broadcast (slave 0) is carried out without a reply.
 * An unknown function gets exception 01, a range or object past the table exception 02, and a bad
 * count, byte count or code exception 03.
 * Some registers report the drive rather than what was written. Register 2 reads the command
 * source 3 (commands over the line); a write there is a command: 1 stops, any other value runs.
 * Register 14 reads the run state (0xA000 running, 0xA001 stopped) unless a fault code written
 * there is latched, until 0, 0xA000 or 0xA001 is written. While running, the output frequency
 * (6) follows the target (1); a stop sets it to 0. The PMSM block (0x0100) and the configurable
 * PMSM block (0x0120) start valid, with a catalog of MotorCount motors at 0x0200; the configurable
 * limits follow its algorithm (290), and a command written to 300 is carried out as on register 2,
 * sets the state word (296, 1 running, 0 idle) and reads 0 again. Commands and fault codes are
 * reported to the archive, which counts starts, stops and faults.
 */
namespace DriveStandIn;

public sealed class SimulatedDrive
{
    private readonly ushort[] _registers = new ushort[0x10000];
    /// <summary>FC08 counters by sub-function: 0x0B bus messages, 0x0C CRC errors, 0x0D exception replies, 0x0E own messages, 0x0F broadcasts.</summary>
    private readonly ushort[] _counters = new ushort[0x13];
    private readonly string[] _identification = ["Drive stand-in", "DriveStandIn", "1.0"];
    private readonly ServiceArchive _archive;
    private readonly object _sync = new();

    private const ushort CommandSource = 3;
    private const ushort RunningCode = 0xA000;
    private const ushort StoppedCode = 0xA001;
    private const ushort MotorCount = 3;

    public SimulatedDrive(byte slaveAddress)
    {
        SlaveAddress = slaveAddress;
        _archive = new ServiceArchive(this);
        _registers[2] = CommandSource;
        _registers[14] = StoppedCode;
        // PMSM block: signature "PM", version 1, mode 1, no random frequency, carrier 4 to 16 kHz, now 8 kHz.
        ushort[] pmsm = [0x504D, 1, 1, 0, 4000, 16000, 8000];
        pmsm.CopyTo(_registers, 0x0100);
        // Configurable block: signature "CP", version 1, speed algorithm, motor 1, reference 0, its
        // limit, 2000 W, no measured power, idle, the motor count, its minimum, profile off, no command.
        ushort[] configurable = [0x4350, 1, 1, 1, 0, 0, 2000, 0, 0, MotorCount, 0, 0, 0];
        configurable.CopyTo(_registers, 0x0120);
        SetAlgorithmLimits();
        // Catalog: 25 words a motor from 0x0200, the id, then the ASCII name two bytes a word.
        for (int motor = 1; motor <= MotorCount; motor++)
        {
            int record = 0x0200 + (motor - 1) * 25;
            _registers[record] = (ushort)motor;
            byte[] name = System.Text.Encoding.ASCII.GetBytes($"Stand-in motor {motor}");
            for (int index = 0; index < name.Length; index++)
                _registers[record + 1 + index / 2] |= (ushort)(name[index] << (index % 2 == 0 ? 8 : 0));
        }
    }

    public byte SlaveAddress { get; }

    public ushort this[ushort address]
    {
        get { lock (_sync) return _registers[address]; }
        set { lock (_sync) _registers[address] = value; }
    }

    /// <summary>Handles one whole request frame and returns the reply frame, or null for none.</summary>
    public byte[]? Process(byte[] frame)
    {
        if (frame.Length < 4)
            return null;
        lock (_sync)
        {
            _counters[0x0B]++;
            if (Crc16(frame, frame.Length - 2) != (ushort)(frame[^2] | frame[^1] << 8))
            {
                _counters[0x0C]++;
                return null;
            }
            byte slave = frame[0];
            if (slave != SlaveAddress && slave != 0)
                return null;
            _counters[slave == 0 ? 0x0F : 0x0E]++;
            byte function = frame[1];
            byte[] reply = Execute(function, frame) ?? Exception(function, 0x01);
            if (slave == 0)
                return null;
            if ((reply[0] & 0x80) != 0)
                _counters[0x0D]++;
            byte[] body = [slave, .. reply];
            ushort crc = Crc16(body, body.Length);
            return [.. body, (byte)crc, (byte)(crc >> 8)];
        }
    }

    private byte[]? Execute(byte function, byte[] frame)
    {
        switch (function)
        {
            case 0x2B:
                return Identify(frame);
            case 0x45:
                return _archive.Process(frame);
            case 0x03 or 0x04 or 0x06 or 0x08 or 0x10 or 0x17:
                if (frame.Length < 8)
                    return Exception(function, 0x03);
                break;
            default:
                return null;
        }
        int address = frame[2] << 8 | frame[3];
        int value = frame[4] << 8 | frame[5];
        switch (function)
        {
            case 0x06:
                _registers[address] = (ushort)value;
                Written(address, 1);
                return frame[1..6];
            case 0x08:
                return Diagnose(frame, address);
            case 0x10:
                return frame.Length != 9 + value * 2 || frame[6] != value * 2
                    ? Exception(function, 0x03)
                    : Write(function, address, value, frame, 7) ?? frame[1..6];
            case 0x17:
                if (value is 0 or > 125 || frame.Length < 13)
                    return Exception(function, 0x03);
                int writeCount = frame[8] << 8 | frame[9];
                if (frame.Length != 13 + writeCount * 2 || frame[10] != writeCount * 2)
                    return Exception(function, 0x03);
                return Write(function, frame[6] << 8 | frame[7], writeCount, frame, 11) ?? Read(function, address, value);
            default:
                return Read(function, address, value);
        }
    }

    private byte[] Read(byte function, int address, int count)
    {
        if (count is 0 or > 125)
            return Exception(function, 0x03);
        if (address + count > _registers.Length)
            return Exception(function, 0x02);
        byte[] data = new byte[count * 2];
        for (int index = 0; index < count; index++)
        {
            data[index * 2] = (byte)(_registers[address + index] >> 8);
            data[index * 2 + 1] = (byte)_registers[address + index];
        }
        return [function, (byte)data.Length, .. data];
    }

    /// <summary>Writes count words from the frame at offset; returns an exception reply, or null when written.</summary>
    private byte[]? Write(byte function, int address, int count, byte[] frame, int offset)
    {
        if (count is 0 or > 123)
            return Exception(function, 0x03);
        if (address + count > _registers.Length)
            return Exception(function, 0x02);
        for (int index = 0; index < count; index++)
            _registers[address + index] = (ushort)(frame[offset + index * 2] << 8 | frame[offset + 1 + index * 2]);
        Written(address, count);
        return null;
    }

    private void Written(int address, int count)
    {
        for (int index = address; index < address + count; index++)
        {
            ushort value = _registers[index];
            switch (index)
            {
                case 1 when _archive.Running:
                    _registers[6] = value;
                    break;
                case 2:
                    _registers[2] = CommandSource;
                    Command(value);
                    break;
                case 14:
                    _archive.Record(14, value);
                    if (value is 0 or RunningCode or StoppedCode)
                        _registers[14] = _archive.Running ? RunningCode : StoppedCode;
                    break;
                case 290:
                    SetAlgorithmLimits();
                    break;
                case 300 when value != 0:
                    _registers[300] = 0;
                    _registers[296] = value == 1 ? (ushort)0 : (ushort)1;
                    Command(value);
                    break;
            }
        }
    }

    /// <summary>Run/stop command: 1 stops, any other value runs at the target frequency.</summary>
    private void Command(ushort value)
    {
        _archive.Record(2, value);
        bool running = _archive.Running;
        _registers[6] = running ? _registers[1] : (ushort)0;
        if (_registers[14] is RunningCode or StoppedCode)
            _registers[14] = running ? RunningCode : StoppedCode;
    }

    /// <summary>Configurable limits of the algorithm in 290: power 0 to 100.0 %, speed 5.0 to 50.0 Hz; a reference outside them is reset to 0.</summary>
    private void SetAlgorithmLimits()
    {
        bool power = _registers[290] == 0;
        _registers[293] = power ? (ushort)1000 : (ushort)500;
        _registers[298] = power ? (ushort)0 : (ushort)50;
        if (_registers[292] > _registers[293] || _registers[292] != 0 && _registers[292] < _registers[298])
            _registers[292] = 0;
    }

    private byte[] Diagnose(byte[] frame, int subFunction)
    {
        switch (subFunction)
        {
            case 0x00:
                break;
            case 0x0A:
                Array.Clear(_counters);
                break;
            case 0x14:
                _counters[0x12] = 0;
                break;
            case 0x02 or (>= 0x0B and <= 0x12):
                return [0x08, frame[2], frame[3], (byte)(_counters[subFunction] >> 8), (byte)_counters[subFunction]];
            default:
                return Exception(0x08, 0x01);
        }
        return frame[1..6];
    }

    /// <summary>FC43/14: levels 1 to 3 stream the objects from the requested one on, level 4 returns that one object.</summary>
    private byte[] Identify(byte[] frame)
    {
        if (frame.Length != 7 || frame[2] != 0x0E || frame[3] is < 1 or > 4)
            return Exception(0x2B, 0x03);
        int first = frame[4];
        if (first >= _identification.Length)
            return Exception(0x2B, 0x02);
        int last = frame[3] == 4 ? first : _identification.Length - 1;
        List<byte> reply = [0x2B, 0x0E, frame[3], 0x81, 0x00, 0x00, (byte)(last - first + 1)];
        for (int id = first; id <= last; id++)
            reply.AddRange([(byte)id, (byte)_identification[id].Length, .. System.Text.Encoding.ASCII.GetBytes(_identification[id])]);
        return [.. reply];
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
