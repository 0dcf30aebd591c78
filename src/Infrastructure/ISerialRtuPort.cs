/*
 * Serial port surface for RTU traffic. It exposes the line settings, adjustable read and write
 * timeouts, buffer byte counts, input discard, buffered write and single-byte read.
 */
using NModbus;
using NModbus.Serial;
using System.IO.Ports;
using System.Net.Sockets;

namespace MelriDor.Infrastructure;

internal interface ISerialRtuPort
{
    bool IsOpen { get; }
    int BaudRate { get; }
    int DataBits { get; }
    Parity Parity { get; }
    StopBits StopBits { get; }
    int ReadTimeout { get; set; }
    int WriteTimeout { get; set; }
    int BytesToRead { get; }
    int BytesToWrite { get; }
    void DiscardInBuffer();
    void Write(byte[] buffer, int offset, int count);
    int ReadByte();
}
