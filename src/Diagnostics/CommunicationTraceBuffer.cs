/*
 * Keeps the newest trace entries in a fixed-capacity queue under a lock, dropping the oldest when
 * full, and formats any sequence of entries as quoted CSV. Add and Snapshot both clone, so callers
 * never share a stored entry.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace MelriDor.Diagnostics;

internal sealed class CommunicationTraceBuffer
{
    private readonly Queue<CommunicationTraceEntry> _entries;
    private readonly int _capacity;
    private readonly object _gate = new();

    /// <summary>
    /// Defaults to 2000 entries; a capacity of zero or less throws before any state is set.
    /// </summary>
    internal CommunicationTraceBuffer(int capacity = 2000)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _capacity = capacity;
        _entries = new Queue<CommunicationTraceEntry>(capacity);
    }

    internal void Add(CommunicationTraceEntry entry)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }
        // Cloning outside the lock copies Tx and Rx, so later writes into the caller's arrays
        // can't alter the stored record.
        var clone = entry.Clone();
        lock (_gate)
        {
            // At capacity one Dequeue comes before the Enqueue, so a full buffer of 2000 stays at
            // 2000 and loses its oldest record.
            if (_entries.Count == _capacity)
            {
                _entries.Dequeue();
            }
            _entries.Enqueue(clone);
        }
    }

    internal CommunicationTraceEntry[] Snapshot()
    {
        lock (_gate)
        {
            var snapshot = new CommunicationTraceEntry[_entries.Count];
            var next = 0;
            foreach (var entry in _entries)
            {
                snapshot[next++] = entry.Clone();
            }
            return snapshot;
        }
    }

    internal static string ToCsv(IEnumerable<CommunicationTraceEntry> entries)
    {
        if (entries == null)
        {
            throw new ArgumentNullException(nameof(entries));
        }
        // The 20 header columns follow the order of the fields array below, so change both
        // together.
        var csv = new StringBuilder("timestamp_utc,slave,start_register,register_count,port,baud,data_bits,parity,stop_bits,timeout_ms,request_gap_ms,duration_ms,first_read_ms,tx_hex,rx_hex,capture_truncated,result,error_message,serial_error_delta,serial_error_events\r\n");
        foreach (var entry in entries)
        {
            // Durations keep up to three decimals, so 12.3456 becomes 12.346; a missing first-byte
            // time is an empty field.
            string[] fields =
            {
                entry.TimestampUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                Number(entry.Slave), Number(entry.StartAddress), Number(entry.RegisterCount), entry.PortName,
                Number(entry.BaudRate), Number(entry.DataBits), entry.Parity, entry.StopBits,
                Number(entry.TimeoutMilliseconds), Number(entry.RequestGapMilliseconds),
                entry.DurationMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                entry.FirstByteMilliseconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
                Hex(entry.Tx), Hex(entry.Rx), entry.Truncated ? "true" : "false", entry.ErrorClass,
                entry.ErrorMessage, Number(entry.SerialErrorDelta), entry.SerialErrorEvents
            };
            for (var field = 0; field < fields.Length; field++)
            {
                if (field > 0)
                {
                    csv.Append(',');
                }
                var value = fields[field] ?? string.Empty;
                // Every field is quoted and inner quotes are doubled, so say "x" is written as
                // "say ""x""", and commas or line breaks stay inside one field.
                csv.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
            }
            csv.Append("\r\n");
        }
        return csv.ToString();
    }

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Bytes 0x01 0x03 become 0103; a null array gives an empty field.
    /// </summary>
    private static string Hex(byte[]? value) => value == null ? string.Empty : Convert.ToHexString(value);
}
