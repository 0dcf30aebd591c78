/*
 * Turns repeated snapshots of trace entries into TX and RX display rows, adding only the entries
 * that follow the part already seen in the previous snapshot. Ingest keeps the last 2,000 non-null
 * entries and builds a string fingerprint for each one. A KMP match then finds how many leading
 * entries of the new snapshot repeat the tail of the previous one, and only entries after that
 * overlap become rows. The fingerprint array from the last call is the state shared between calls.
 * ClearView empties the rows and counters but adopts the current snapshot as already seen, and the
 * row list drops its oldest rows beyond the cap.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace MelriDor.Diagnostics;

/// <summary>
/// Converts bounded immutable snapshots into the deliberately capped terminal rows.
/// It is independent of SerialPort, WPF, NModbus and ModbusClient so overlap,
/// counter, Clear/Pause and row-cap behaviour is regression-testable in pure C#.
/// </summary>
internal sealed class ConnectionTerminalModel
{
    /// <summary>
    /// TakeSnapshot keeps only the last 2,000 non-null entries of any snapshot and discards the
    /// earlier ones.
    /// </summary>
    private const int MaximumSnapshotEntries = 2_000;
    /// <summary>
    /// Upper bound for the constructor's maximumRows argument.
    /// </summary>
    private const int MaximumRetainedRows = 800;

    private readonly int _maximumRows;
    private readonly List<ConnectionTerminalRow> _rows;
    private readonly ReadOnlyCollection<ConnectionTerminalRow> _readOnlyRows;
    /// <summary>
    /// Rows take pre-incremented values, so the first row is 1; ClearView does not reset this, so
    /// numbering keeps rising after a clear.
    /// </summary>
    private long _nextSequence;
    /// <summary>
    /// Starts empty, so the first Ingest finds no overlap and treats every entry as new.
    /// </summary>
    private string[] _previousFingerprints = Array.Empty<string>();

    /// <summary>
    /// Accepts values from 1 to 800 inclusive; 0, negative values or anything above 800 throw.
    /// </summary>
    public ConnectionTerminalModel(int maximumRows = 600)
    {
        if (maximumRows <= 0 || maximumRows > MaximumRetainedRows)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumRows),
                "The terminal must retain between 1 and 800 rows.");
        }

        _maximumRows = maximumRows;
        _rows = new List<ConnectionTerminalRow>(maximumRows);
        // A read-only wrapper over the same list, so Rows reflects later appends and removals
        // without copying.
        _readOnlyRows = _rows.AsReadOnly();
    }

    public IReadOnlyList<ConnectionTerminalRow> Rows => _readOnlyRows;

    /// <summary>
    /// Counts every new entry, including entries with no TX or RX bytes, so it can differ from the
    /// number of rows.
    /// </summary>
    public long AcceptedExchangeCount { get; private set; }

    /// <summary>
    /// Holds the latest timestamp seen, in UTC, not the timestamp of the last appended row.
    /// </summary>
    public DateTimeOffset? LastObservedTimestampUtc { get; private set; }

    /// <summary>
    /// Returns the number of rows appended, not entries: an entry with both TX and RX bytes adds 2,
    /// and rows later trimmed by the cap are still counted.
    /// </summary>
    public int Ingest(IEnumerable<CommunicationTraceEntry> snapshot)
    {
        var entries = TakeSnapshot(snapshot);
        var fingerprints = Fingerprints(entries);
        // Example: previous [A,B,C] and current [B,C,D,E] give overlap 2, so the loop starts at
        // index 2 and adds only D and E.
        var overlap = FindOverlap(_previousFingerprints, fingerprints);
        var appended = 0;

        // With no overlap, for example once the ring has moved past everything seen before, every
        // entry in the snapshot is treated as new.
        for (var index = overlap; index < entries.Length; index++)
        {
            var entry = entries[index];
            AcceptedExchangeCount++;
            ObserveTimestamp(entry.TimestampUtc);

            // A null or empty TX array creates no row, but the entry has already been counted and
            // its timestamp observed.
            if (entry.Tx is { Length: > 0 })
            {
                AppendRow(entry, entry.Tx, "TX");
                appended++;
            }

            if (entry.Rx is { Length: > 0 })
            {
                AppendRow(entry, entry.Rx, "RX");
                appended++;
            }
        }

        // Remember the whole bounded ring, including rows whose TX/RX bytes were
        // empty, so repeated identical polls do not create a false overlap.
        _previousFingerprints = fingerprints;
        return appended;
    }

    /// <summary>
    /// Records the current snapshot's fingerprints so the next Ingest skips these entries, then
    /// rederives the latest timestamp from the whole snapshot.
    /// </summary>
    public void ClearView(IEnumerable<CommunicationTraceEntry> currentSnapshot)
    {
        var entries = TakeSnapshot(currentSnapshot);
        var fingerprints = Fingerprints(entries);
        _rows.Clear();
        _previousFingerprints = fingerprints;
        AcceptedExchangeCount = 0;
        LastObservedTimestampUtc = null;
        foreach (var entry in entries)
        {
            ObserveTimestamp(entry.TimestampUtc);
        }
    }

    private void AppendRow(
        CommunicationTraceEntry entry,
        byte[] bytes,
        string direction)
    {
        // Pre-increment gives the first row sequence 1.
        _rows.Add(new ConnectionTerminalRow(++_nextSequence, entry, bytes, direction));
        // Each call adds one row, so removing a single oldest row keeps Count at or below the cap.
        if (_rows.Count > _maximumRows)
        {
            _rows.RemoveAt(0);
        }
    }

    private void ObserveTimestamp(DateTimeOffset timestamp)
    {
        var utc = timestamp.ToUniversalTime();
        // Keeps the maximum, so an entry with an older timestamp does not move the value back.
        if (LastObservedTimestampUtc is null || utc > LastObservedTimestampUtc.Value)
        {
            LastObservedTimestampUtc = utc;
        }
    }

    /// <summary>
    /// Enumerates the input once and materialises it, so every later step works on a fixed array;
    /// null entries are skipped.
    /// </summary>
    private static CommunicationTraceEntry[] TakeSnapshot(
        IEnumerable<CommunicationTraceEntry> snapshot)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        var bounded = new Queue<CommunicationTraceEntry>();
        foreach (var entry in snapshot)
        {
            if (entry is null)
            {
                continue;
            }

            // Example: 2,500 non-null entries leave the first 500 dequeued and the last 2,000 kept
            // in order.
            if (bounded.Count == MaximumSnapshotEntries)
            {
                bounded.Dequeue();
            }

            bounded.Enqueue(entry);
        }

        return bounded.ToArray();
    }

    /// <summary>
    /// Each fingerprint encodes every field of the entry, with timestamps in round-trip "O" form
    /// and doubles in "R" form, so two entries get equal strings only when these fields are equal.
    /// </summary>
    private static string[] Fingerprints(CommunicationTraceEntry[] entries)
    {
        var fingerprints = new string[entries.Length];
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            var buffer = new StringBuilder();
            buffer.Append(entry.TimestampUtc.ToUniversalTime().ToString(
                    "O", CultureInfo.InvariantCulture))
                .Append('|').Append(entry.Slave.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.StartAddress.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.RegisterCount.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.BaudRate.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.DataBits.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.TimeoutMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.RequestGapMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('|').Append(entry.DurationMilliseconds.ToString("R", CultureInfo.InvariantCulture))
                .Append('|').Append(entry.FirstByteMilliseconds?.ToString(
                    "R", CultureInfo.InvariantCulture) ?? string.Empty)
                .Append('|').Append(entry.Truncated ? '1' : '0')
                .Append('|').Append(entry.SerialErrorDelta.ToString(CultureInfo.InvariantCulture))
                .Append('|');

            // String fields are length-prefixed, so a '|' inside a value cannot make different
            // entries match. For example, "a|" then "b" gives "2:a||1:b|", while "a" then "|b"
            // gives "1:a|2:|b|".
            AppendField(buffer, entry.PortName);
            AppendField(buffer, entry.Parity);
            AppendField(buffer, entry.StopBits);
            AppendField(buffer, entry.ErrorClass);
            AppendField(buffer, entry.ErrorMessage);
            AppendField(buffer, entry.SerialErrorEvents);
            // Null and empty TX both encode as "0:|", so they fingerprint the same.
            AppendField(buffer, entry.Tx is null
                ? string.Empty
                : Convert.ToHexString(entry.Tx));
            AppendField(buffer, entry.Rx is null
                ? string.Empty
                : Convert.ToHexString(entry.Rx));

            fingerprints[index] = buffer.ToString();
        }

        return fingerprints;
    }

    private static void AppendField(StringBuilder text, string? value)
    {
        value ??= string.Empty;
        text.Append(value.Length.ToString(CultureInfo.InvariantCulture))
            .Append(':')
            .Append(value)
            .Append('|');
    }

    /// <summary>
    /// Returns the length of the longest suffix of previous that equals a prefix of current, or 0
    /// when either array is empty.
    /// </summary>
    private static int FindOverlap(string[] previous, string[] current)
    {
        if (previous.Length == 0 || current.Length == 0)
        {
            return 0;
        }

        // KMP over identity fingerprints finds the longest suffix of the previous
        // snapshot that is a prefix of the current one in linear time.
        var failure = new int[current.Length];
        // failure[i] becomes the length of the longest proper prefix of current that is also a
        // suffix of current[0..i].
        for (var index = 1; index < current.Length; index++)
        {
            var matched = failure[index - 1];
            while (matched > 0 && !string.Equals(
                current[index], current[matched], StringComparison.Ordinal))
            {
                matched = failure[matched - 1];
            }

            if (string.Equals(current[index], current[matched], StringComparison.Ordinal))
            {
                matched++;
            }

            failure[index] = matched;
        }

        // prefix is how many leading entries of current match the tail of previous read so far.
        var prefix = 0;
        foreach (var value in previous)
        {
            // When prefix equals current.Length, the whole of current has matched but previous
            // goes on, so it falls back before indexing. Example: previous [A,A,A] and current
            // [A,A] give 2 after the second A; the third A falls back to failure[1] = 1 and then
            // matches again. The result is 2, so nothing is appended.
            while (prefix > 0 && (prefix == current.Length || !string.Equals(
                       value, current[prefix], StringComparison.Ordinal)))
            {
                prefix = failure[prefix - 1];
            }

            if (string.Equals(value, current[prefix], StringComparison.Ordinal))
            {
                prefix++;
            }
        }

        return prefix;
    }

    /// <summary>
    /// Formats the given rows as CSV.
    /// </summary>
    public static string ToCsv(IReadOnlyList<ConnectionTerminalRow> rows)
    {
        if (rows is null)
        {
            throw new ArgumentNullException(nameof(rows));
        }

        // The twelve header columns follow the fields array order; "result" is fed by ErrorClass
        // and "start_register" by the hex Register text.
        var text = new StringBuilder(
            "sequence,timestamp_utc,direction,slave,start_register,byte_count,hex,ascii,result,duration_ms,error_message,detail\r\n");
        foreach (var row in rows)
        {
            if (row is null)
            {
                continue;
            }

            var fields = new[]
            {
                row.Sequence.ToString(CultureInfo.InvariantCulture),
                row.TimestampUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                row.Direction, row.Slave.ToString(CultureInfo.InvariantCulture),
                row.Register, row.ByteCount.ToString(CultureInfo.InvariantCulture),
                row.Hex, row.Ascii, row.ErrorClass,
                row.DurationMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
                row.ErrorMessage, row.Detail
            };

            for (var index = 0; index < fields.Length; index++)
            {
                if (index > 0)
                {
                    text.Append(',');
                }

                // Every field is quoted with inner quotes doubled, so commas, quotes and the line
                // breaks in Detail stay inside one field; a null field becomes an empty quoted
                // value.
                text.Append('"').Append((fields[index] ?? string.Empty).Replace("\"", "\"\"")).Append('"');
            }

            // CRLF row endings match the header line.
            text.Append("\r\n");
        }

        return text.ToString();
    }
}

/// <summary>Immutable WPF projection of one TX or RX byte segment.</summary>
internal sealed class ConnectionTerminalRow
{
    /// <summary>
    /// Unspaced hex, used only by Matches, so a query such as "0103" finds bytes shown as "01 03".
    /// </summary>
    private readonly string _compactHex;

    /// <summary>
    /// Every display value is computed here once; the row keeps only derived values, not the entry
    /// or the byte array.
    /// </summary>
    internal ConnectionTerminalRow(
        long sequence,
        CommunicationTraceEntry entry,
        byte[] bytes,
        string direction)
    {
        Sequence = sequence;
        TimestampUtc = entry.TimestampUtc.ToUniversalTime();
        // Time is formatted in the machine's local zone at construction, while TimestampUtc stays
        // in UTC.
        Time = TimestampUtc.ToLocalTime().ToString(
            "HH:mm:ss.fff", CultureInfo.InvariantCulture);
        Direction = direction;
        Slave = entry.Slave;
        Device = "ID " + Slave.ToString(CultureInfo.InvariantCulture);
        // Example: start address 256 gives "0x0100".
        Register = "0x" + entry.StartAddress.ToString("X4", CultureInfo.InvariantCulture);
        ByteCount = bytes.Length;
        _compactHex = Convert.ToHexString(bytes);
        Hex = FormatHex(bytes);
        var text = new StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            // Bytes 32 to 126 are shown as their character and others as '.'; for example, 0x41
            // 0x0D gives "A.".
            text.Append(value is >= 32 and <= 126 ? (char)value : '.');
        }

        Ascii = text.ToString();
        ErrorClass = entry.ErrorClass ?? string.Empty;
        // Any ErrorClass other than "OK", compared without case, marks the row as an error,
        // including an empty one.
        IsError = !string.Equals(
            ErrorClass, "OK", StringComparison.OrdinalIgnoreCase);
        DurationMilliseconds = entry.DurationMilliseconds;
        Duration = DurationMilliseconds.ToString(
            "0.###", CultureInfo.InvariantCulture) + " ms";
        ErrorMessage = entry.ErrorMessage ?? string.Empty;
        Detail = Describe(entry);
    }

    public long Sequence { get; }
    public DateTimeOffset TimestampUtc { get; }
    public string Time { get; }
    public string Direction { get; }
    public string Device { get; }
    public byte Slave { get; }
    public string Register { get; }
    public string Hex { get; }
    public string Ascii { get; }
    public string ErrorClass { get; }
    public string Result => ErrorClass;
    public bool IsError { get; }
    public int ByteCount { get; }
    public string Duration { get; }
    public double DurationMilliseconds { get; }
    public string ErrorMessage { get; }
    public string Detail { get; }

    /// <summary>
    /// A null or whitespace query matches every row; otherwise the trimmed query is a
    /// case-insensitive substring test over the display fields, and Sequence and Detail are not
    /// searched.
    /// </summary>
    public bool Matches(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        query = query.Trim();
        var fields = new[]
        {
            Time, Direction, Device, Register, Hex, _compactHex, Ascii, ErrorClass, ErrorMessage
        };

        foreach (var field in fields)
        {
            if (field.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: {0x01, 0x03} gives "01 03"; the capacity 3n-1 is the exact output length.
    /// </summary>
    private static string FormatHex(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 })
        {
            return string.Empty;
        }

        var text = new StringBuilder(bytes.Length * 3 - 1);
        for (var index = 0; index < bytes.Length; index++)
        {
            if (index > 0)
            {
                text.Append(' ');
            }

            text.Append(bytes[index].ToString("X2", CultureInfo.InvariantCulture));
        }

        return text.ToString();
    }

    /// <summary>
    /// Builds the multi-line detail text with '\n' separators; null string fields such as Port or
    /// Error append nothing after their label.
    /// </summary>
    private static string Describe(CommunicationTraceEntry entry)
    {
        var detail = new StringBuilder();
        detail.Append("Timestamp UTC: ")
            .Append(entry.TimestampUtc.ToUniversalTime().ToString(
                "O", CultureInfo.InvariantCulture))
            .Append("\nDevice: ID ").Append(entry.Slave.ToString(CultureInfo.InvariantCulture))
            .Append("\nStart register: 0x").Append(entry.StartAddress.ToString(
                "X4", CultureInfo.InvariantCulture))
            .Append("\nRegister count: ").Append(entry.RegisterCount.ToString(CultureInfo.InvariantCulture))
            .Append("\nPort: ").Append(entry.PortName)
            .Append("\nSerial configuration: ")
            .Append(entry.BaudRate.ToString(CultureInfo.InvariantCulture)).Append(" baud, ")
            .Append(entry.DataBits.ToString(CultureInfo.InvariantCulture)).Append(" data bits, ")
            .Append(entry.Parity).Append(" parity, ")
            .Append(entry.StopBits).Append(" stop bits")
            .Append("\nTimeout: ").Append(entry.TimeoutMilliseconds.ToString(
                CultureInfo.InvariantCulture)).Append(" ms")
            .Append("\nRequest gap: ").Append(entry.RequestGapMilliseconds.ToString(
                CultureInfo.InvariantCulture)).Append(" ms")
            .Append("\nDuration: ").Append(entry.DurationMilliseconds.ToString(
                "0.###", CultureInfo.InvariantCulture)).Append(" ms")
            .Append("\nFirst read: ").Append(entry.FirstByteMilliseconds.HasValue
                ? entry.FirstByteMilliseconds.Value.ToString("0.###", CultureInfo.InvariantCulture) + " ms"
                : "Not captured")
            .Append("\nTX captured bytes: ").Append((entry.Tx?.Length ?? 0).ToString(CultureInfo.InvariantCulture))
            .Append("\nTX: ").Append(FormatHex(entry.Tx))
            .Append("\nRX captured bytes: ").Append((entry.Rx?.Length ?? 0).ToString(CultureInfo.InvariantCulture))
            .Append("\nRX: ").Append(FormatHex(entry.Rx))
            .Append("\nCapture truncated: ").Append(entry.Truncated ? "Yes" : "No")
            .Append("\nResult: ").Append(entry.ErrorClass)
            .Append("\nError: ").Append(entry.ErrorMessage)
            .Append("\nSerial error delta: ")
            .Append(entry.SerialErrorDelta.ToString(CultureInfo.InvariantCulture))
            .Append("\nSerial error events: ").Append(entry.SerialErrorEvents);

        return detail.ToString();
    }
}
