/*
 * Maps a Modbus request failure, together with the captured request and response bytes, to a short
 * class name for the trace's result column; a null error is OK. The checks run in a fixed order:
 * an aborted serial operation anywhere in the inner chain, slave exceptions, cancellation and
 * timeouts, then a complete captured response frame, then exception message text, and last
 * exception types.
 */
using NModbus;

namespace MelriDor.Diagnostics;

internal static class CommunicationTraceClassifier
{
    internal static string Classify(Exception? error, byte[]? tx, byte[]? rx)
    {
        if (error == null)
        {
            return "OK";
        }
        tx ??= Array.Empty<byte>();
        rx ??= Array.Empty<byte>();
        var current = error;
        // Follows at most 12 inner levels; current ends as the deepest exception reached, and the
        // type checks below use it.
        for (var depth = 0; depth < 12; depth++)
        {
            if (current is SerialOperationAbortedException)
            {
                return "SerialIO";
            }
            if (current.InnerException == null)
            {
                break;
            }
            current = current.InnerException;
        }
        if ((error as SlaveException ?? current as SlaveException) is { } slaveException)
        {
            // Modbus exception code 6 is Slave Device Busy.
            return slaveException.SlaveExceptionCode == 6 ? "SlaveBusy" : "SlaveException";
        }
        if (current is OperationCanceledException)
        {
            return "Cancelled";
        }
        if (current is TimeoutException)
        {
            return rx.Length == 0 ? "TimeoutNoResponse" : "TimeoutPartialResponse";
        }
        // Only frames of known length are checked. An exception reply (function high bit set) is 5
        // bytes, and a function 3 reply is 5 plus its byte count, so 01 03 04 … expects 9 bytes;
        // any other shape gives -1 and skips the frame checks.
        var expectedLength = rx.Length < 2 ? -1 : (rx[1] & 0x80) != 0 ? 5 : rx[1] == 3 && rx.Length >= 3 ? 5 + rx[2] : -1;
        if (expectedLength == rx.Length && rx.Length >= 5)
        {
            if (!HasValidChecksum(rx))
            {
                return "ChecksumMismatch";
            }
            if (tx.Length >= 2)
            {
                if (rx[0] != tx[0])
                {
                    return "UnexpectedSlave";
                }
                // A request with function 0x03 accepts a reply of 0x03 or its exception form 0x83.
                if (rx[1] != tx[1] && rx[1] != (tx[1] | 0x80))
                {
                    return "UnexpectedFunction";
                }
            }
        }
        var message = error.Message ?? string.Empty;
        if (message.Contains("Checksums failed to match", StringComparison.OrdinalIgnoreCase))
        {
            return "ChecksumMismatch";
        }
        if (message.Contains("Response slave address does not match request", StringComparison.OrdinalIgnoreCase))
        {
            return "UnexpectedSlave";
        }
        if (message.Contains("unexpected Function Code", StringComparison.OrdinalIgnoreCase))
        {
            return "UnexpectedFunction";
        }
        if (current is IOException)
        {
            return "SerialIO";
        }
        if (current is FormatException || current is NotImplementedException)
        {
            return "InvalidFrame";
        }
        if (current is InvalidOperationException or ObjectDisposedException or UnauthorizedAccessException)
        {
            return "PortUnavailable";
        }
        return "RequestFailure";
    }

    /// <summary>
    /// Modbus CRC-16 starts at 0xFFFF and uses the reflected polynomial 0xA001 over all but the
    /// last two bytes, which must hold the result low byte first.
    /// </summary>
    private static bool HasValidChecksum(byte[] frame)
    {
        ushort crc = 0xFFFF;
        for (var index = 0; index < frame.Length - 2; index++)
        {
            crc ^= frame[index];
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (ushort)((crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xA001);
            }
        }
        return frame[^2] == (byte)crc && frame[^1] == (byte)(crc >> 8);
    }
}
