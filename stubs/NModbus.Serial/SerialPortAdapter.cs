/*
 * Stand-in for NModbus.Serial.SerialPortAdapter (NModbus.Serial is not served by the registry):
 * an IStreamResource that passes every call to a real System.IO.Ports.SerialPort.
 */
using System.IO.Ports;
using NModbus.IO;

namespace NModbus.Serial;

/// <summary>
/// Passes every call straight to the wrapped SerialPort; disposing the adapter disposes the port.
/// </summary>
public class SerialPortAdapter : IStreamResource
{
    private readonly SerialPort _serialPort;

    public SerialPortAdapter(SerialPort serialPort) => _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));

    public int InfiniteTimeout => SerialPort.InfiniteTimeout;

    public int ReadTimeout
    {
        get => _serialPort.ReadTimeout;
        set => _serialPort.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => _serialPort.WriteTimeout;
        set => _serialPort.WriteTimeout = value;
    }

    public void DiscardInBuffer() => _serialPort.DiscardInBuffer();

    public int Read(byte[] buffer, int offset, int count) => _serialPort.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);

    public void Dispose() => _serialPort.Dispose();
}
