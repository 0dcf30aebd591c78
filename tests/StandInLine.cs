/*
 * Test helper: an in-process serial line to the drive stand-in. Each written request frame goes
 * to SimulatedDrive and its reply waits in the receive queue, read byte by byte as
 * ISerialRtuPort (DriveModbusRtuClient) or in blocks as IStreamResource (the NModbus master).
 * An empty queue times out as a serial port does. CorruptReplies flips the last CRC byte.
 */
using System.IO.Ports;
using DriveStandIn;
using MelriDor.Infrastructure;
using NModbus.IO;

namespace MelriDor.Tests;

internal sealed class StandInLine(SimulatedDrive drive) : ISerialRtuPort, IStreamResource
{
    private readonly Queue<byte> _received = new();

    public bool CorruptReplies { get; set; }
    public bool IsOpen => true;
    public int BaudRate => 115200;
    public int DataBits => 8;
    public Parity Parity => Parity.None;
    public StopBits StopBits => StopBits.One;
    public int InfiniteTimeout => -1;
    public int ReadTimeout { get; set; } = 500;
    public int WriteTimeout { get; set; } = 500;
    public int BytesToRead => _received.Count;
    public int BytesToWrite => 0;

    public void DiscardInBuffer() => _received.Clear();

    public void Write(byte[] buffer, int offset, int count)
    {
        byte[]? reply = drive.Process(buffer[offset..(offset + count)]);
        if (reply == null)
            return;
        if (CorruptReplies)
            reply[^1] ^= 0xFF;
        foreach (byte value in reply)
            _received.Enqueue(value);
    }

    public int ReadByte() => _received.Count > 0 ? _received.Dequeue() : throw new TimeoutException();

    public int Read(byte[] buffer, int offset, int count)
    {
        if (_received.Count == 0)
            throw new TimeoutException();
        int read = 0;
        while (read < count && _received.Count > 0)
            buffer[offset + read++] = _received.Dequeue();
        return read;
    }

    public void Dispose() { }
}
