/*
 * Console host of the drive stand-in: DriveStandIn <port> [baud] [slaves]. It opens the serial
 * port (8 data bits, no parity, one stop bit) with one SimulatedDrive per slave address of the
 * comma-separated list (e.g. 1,2,3), gathers bytes until the line is quiet for 20 ms, hands the
 * frame to every drive and writes back the reply of the one it addressed, until it is stopped.
 */
using System.IO.Ports;
using DriveStandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: DriveStandIn <port> [baud=115200] [slaves=1, e.g. 1,2,3]");
    return 2;
}

SimulatedDrive[] drives = [.. (args.Length > 2 ? args[2] : "1").Split(',').Select(slave => new SimulatedDrive(byte.Parse(slave)))];
using var port = new SerialPort(args[0], args.Length > 1 ? int.Parse(args[1]) : 115200, Parity.None, 8, StopBits.One)
{
    ReadTimeout = 20
};
port.Open();
Console.WriteLine($"Drive stand-in on {port.PortName}, slaves {string.Join(",", drives.Select(drive => drive.SlaveAddress))}.");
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
        byte[] request = [.. frame];
        foreach (SimulatedDrive drive in drives)
        {
            byte[]? reply = drive.Process(request);
            if (reply != null)
                port.Write(reply, 0, reply.Length);
        }
        frame.Clear();
    }
}
