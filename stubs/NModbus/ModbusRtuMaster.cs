/*
 * Stand-in for the NModbus serial RTU master (NModbus is not served by the registry). Only the
 * members MelriDor calls: ModbusFactory.CreateRtuMaster over an IStreamResource, and
 * ReadHoldingRegisters (FC03). A read builds the RTU frame (slave, function, address, count,
 * CRC-16 low byte first), writes it, reads the reply header, then the exception code or the data,
 * and checks the CRC, the slave address and the function before returning the registers. A reply
 * whose function has the high bit set becomes a SlaveException.
 */
using NModbus.IO;

namespace NModbus;

public interface IModbusSerialMaster
{
    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
}

public class ModbusFactory
{
    public IModbusSerialMaster CreateRtuMaster(IStreamResource streamResource) => new RtuMaster(streamResource);

    private sealed class RtuMaster : IModbusSerialMaster
    {
        private const byte ReadHoldingRegistersFunction = 0x03;
        private readonly IStreamResource _stream;

        internal RtuMaster(IStreamResource stream) => _stream = stream ?? throw new ArgumentNullException(nameof(stream));

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (numberOfPoints is 0 or > 125)
                throw new ArgumentOutOfRangeException(nameof(numberOfPoints));
            byte[] request = WithCrc([slaveAddress, ReadHoldingRegistersFunction,
                (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints]);
            _stream.DiscardInBuffer();
            _stream.Write(request, 0, request.Length);

            byte[] header = ReadExactly(2);
            bool exception = (header[1] & 0x80) != 0;
            byte[] third = ReadExactly(1);
            byte[] rest = ReadExactly(exception ? 2 : third[0] + 2);
            byte[] response = [.. header, .. third, .. rest];
            ushort crc = Crc16(response, response.Length - 2);
            if (response[^2] != (byte)crc || response[^1] != (byte)(crc >> 8))
                throw new IOException("Checksums failed to match the received frame.");
            if (response[0] != slaveAddress)
                throw new IOException($"Response slave address does not match request: expected {slaveAddress}, received {response[0]}.");
            if (exception && (response[1] & 0x7F) == ReadHoldingRegistersFunction)
                throw new SlaveException(response[1], response[2]);
            if (response[1] != ReadHoldingRegistersFunction)
                throw new IOException($"Received response with unexpected Function Code 0x{response[1]:X2}.");
            if (response[2] != numberOfPoints * 2)
                throw new FormatException($"Response byte count {response[2]} does not match {numberOfPoints} registers.");

            var registers = new ushort[numberOfPoints];
            for (int index = 0; index < registers.Length; index++)
                registers[index] = (ushort)(response[3 + index * 2] << 8 | response[4 + index * 2]);
            return registers;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int received = _stream.Read(buffer, read, count - read);
                if (received <= 0)
                    throw new IOException("The stream ended before the Modbus response was complete.");
                read += received;
            }
            return buffer;
        }

        private static byte[] WithCrc(byte[] body)
        {
            ushort crc = Crc16(body, body.Length);
            return [.. body, (byte)crc, (byte)(crc >> 8)];
        }

        private static ushort Crc16(byte[] data, int length)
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
}

/// <summary>A Modbus exception reply from the slave.</summary>
public class SlaveException : Exception
{
    public SlaveException(byte functionCode, byte slaveExceptionCode)
        : base($"Function code 0x{functionCode:X2}, slave exception code {slaveExceptionCode}.")
    {
        SlaveExceptionCode = slaveExceptionCode;
    }

    public byte SlaveExceptionCode { get; }
}
