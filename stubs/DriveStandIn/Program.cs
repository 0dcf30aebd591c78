/*
 * Console host of the drive stand-in: DriveStandIn <port> [baud] [slave]. It opens the serial
 * port (8 data bits, no parity, one stop bit), gathers bytes until the line is quiet for 20 ms,
 * hands the frame to SimulatedDrive and writes back any reply, until the process is stopped.
 */
using System.IO.Ports;
using DriveStandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: DriveStandIn <port> [baud=115200] [slave=1]");
    return 2;
}

var drive = new SimulatedDrive(args.Length > 2 ? byte.Parse(args[2]) : (byte)1);
using var port = new SerialPort(args[0], args.Length > 1 ? int.Parse(args[1]) : 115200, Parity.None, 8, StopBits.One)
{
    ReadTimeout = 20
};
port.Open();
Console.WriteLine($"Drive stand-in on {port.PortName}, slave {drive.SlaveAddress}.");
var frame = new List<byte>();
while (true)
{
    try
    {
        frame.Add((byte)port.ReadByte());
    }
    catch (TimeoutException)
    {
        if (frame.Count == 0)
            continue;
        byte[]? reply = drive.Process([.. frame]);
        frame.Clear();
        if (reply != null)
            port.Write(reply, 0, reply.Length);
    }
}
