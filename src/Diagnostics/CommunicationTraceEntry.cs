/*
 * Holds one transaction record with one init-only property per trace CSV column. Clone makes an
 * independent copy whose Tx and Rx are fresh arrays.
 */
namespace MelriDor.Diagnostics;

internal sealed class CommunicationTraceEntry
{
    public DateTimeOffset TimestampUtc { get; init; }
    public byte Slave { get; init; }
    public ushort StartAddress { get; init; }
    public ushort RegisterCount { get; init; }
    public int BaudRate { get; init; }
    public string PortName { get; init; } = string.Empty;
    public int DataBits { get; init; }
    public string Parity { get; init; } = string.Empty;
    public string StopBits { get; init; } = string.Empty;
    public int TimeoutMilliseconds { get; init; }
    public int RequestGapMilliseconds { get; init; }
    public double DurationMilliseconds { get; init; }
    /// <summary>
    /// Null when no response byte arrived, which the CSV writes as an empty field.
    /// </summary>
    public double? FirstByteMilliseconds { get; init; }
    /// <summary>
    /// Defaults to an empty array, and Clone maps a null array to an empty one.
    /// </summary>
    public byte[] Tx { get; init; } = Array.Empty<byte>();
    public byte[] Rx { get; init; } = Array.Empty<byte>();
    public bool Truncated { get; init; }
    /// <summary>
    /// Defaults to the classifier's value for a request without an error.
    /// </summary>
    public string ErrorClass { get; init; } = "OK";
    public string ErrorMessage { get; init; } = string.Empty;
    public long SerialErrorDelta { get; init; }
    public string SerialErrorEvents { get; init; } = string.Empty;

    /// <summary>
    /// Copies every property, but only the byte arrays are duplicated: strings and value types
    /// can't be changed through a shared reference.
    /// </summary>
    internal CommunicationTraceEntry Clone() => new()
    {
        TimestampUtc = TimestampUtc,
        Slave = Slave,
        StartAddress = StartAddress,
        RegisterCount = RegisterCount,
        BaudRate = BaudRate,
        PortName = PortName,
        DataBits = DataBits,
        Parity = Parity,
        StopBits = StopBits,
        TimeoutMilliseconds = TimeoutMilliseconds,
        RequestGapMilliseconds = RequestGapMilliseconds,
        DurationMilliseconds = DurationMilliseconds,
        FirstByteMilliseconds = FirstByteMilliseconds,
        Tx = Tx is null ? Array.Empty<byte>() : (byte[])Tx.Clone(),
        Rx = Rx is null ? Array.Empty<byte>() : (byte[])Rx.Clone(),
        Truncated = Truncated,
        ErrorClass = ErrorClass,
        ErrorMessage = ErrorMessage,
        SerialErrorDelta = SerialErrorDelta,
        SerialErrorEvents = SerialErrorEvents
    };
}
