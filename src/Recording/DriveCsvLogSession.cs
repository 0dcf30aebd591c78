/*
 * Turns telemetry snapshots from one drive address into CSV rows and streams them to a new file on
 * a background task. TryRecord drops samples that arrive too soon, formats each kept row under a
 * lock and queues it on a bounded channel. WriteRowsAsync, started by the constructor, writes the
 * header, then writes and flushes each row and copies it into a rolling preview. Stopping, a full
 * queue or an I/O error each clear the accepting flag and complete the channel, and only the first
 * error message is kept. Callers await StopAsync or DisposeAsync to know the file has been closed.
 */
using MelriDor.Fleet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MelriDor.Recording {
    public sealed class DriveCsvLogSession : IAsyncDisposable {
        public const int MinimumIntervalMilliseconds = 100;
        public const int MaximumIntervalMilliseconds = 60000;
        public const int DefaultIntervalMilliseconds = 1000;
        /// <summary>
        /// The preview keeps at most this many written rows, and the oldest is dropped once it is
        /// full.
        /// </summary>
        public const int LivePreviewCapacity = 256;
        readonly byte _address; readonly string _driveName; readonly TimeSpan _interval;
        readonly Channel<CsvRecordedRow> _rows; readonly ReadOnlyCollection<string> _columnHeaders; readonly StreamWriter _writer;
        /// <summary>
        /// _sync guards the accepting flag, the timestamps, the error and channel completion, while
        /// _previewSync guards only the preview queue, so reading the preview never waits on
        /// TryRecord.
        /// </summary>
        readonly Task _completion; readonly object _sync = new(); readonly object _previewSync = new();
        readonly Queue<CsvRecordedRow> _previewRows = new();
        readonly ReadOnlyCollection<CsvVariableDefinition> _variables;
        /// <summary>
        /// The first accepted sample anchors elapsed_ms, and the last accepted one decides whether
        /// the next sample is too soon.
        /// </summary>
        DateTimeOffset? _firstSampleAt; DateTimeOffset? _lastAcceptedAt;
        bool _accepting = true; long _rowsWritten; long _rowsAccepted; string _lastError = string.Empty;

        public DriveCsvLogSession(byte address, string driveName, string filePath, int intervalMilliseconds,
            IEnumerable<CsvVariableDefinition>? variables, bool overwrite = false, int queueCapacity = 2048) {
            // 1 to 247 is the Modbus unicast slave address range.
            if (address < 1 || address > 247) throw new ArgumentOutOfRangeException(nameof(address));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Choose a CSV file path.", nameof(filePath));
            if (intervalMilliseconds is < MinimumIntervalMilliseconds or > MaximumIntervalMilliseconds) {
                throw new ArgumentOutOfRangeException(nameof(intervalMilliseconds), "CSV interval must be between 100 and 60000 milliseconds.");
            }
            if (queueCapacity < 1) throw new ArgumentOutOfRangeException(nameof(queueCapacity));
            _address = address; _driveName = driveName ?? string.Empty; _interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
            IntervalMilliseconds = intervalMilliseconds;
            Path = System.IO.Path.GetFullPath(filePath);
            // Null entries and names matched by IsDqName are dropped, and for duplicate keys only
            // the first definition is kept, so each key adds exactly three columns.
            _variables = Array.AsReadOnly((variables ?? Enumerable.Empty<CsvVariableDefinition>())
                .Where(variable => variable is not null && !CsvVariableDefinition.IsDqName(variable.Name))
                .GroupBy(variable => variable.Key, StringComparer.Ordinal)
                .Select(group => group.First()).ToArray());
            _columnHeaders = Array.AsReadOnly(BuildHeaderFields().ToArray());
            _rows = Channel.CreateBounded<CsvRecordedRow>(new BoundedChannelOptions(queueCapacity) {
                SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
            // CreateNew throws if the file already exists unless overwrite is set, and
            // FileShare.None keeps other writers out while recording.
            var stream = new FileStream(Path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The writer emits a UTF-8 BOM and CRLF line ends. If building it throws, the stream
            // is disposed here because nothing else owns it yet.
            try { _writer = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), 16 * 1024, false) { NewLine = "\r\n" }; }
            catch { stream.Dispose(); throw; }
            // From here on the background task owns _writer and writes the header before any row.
            _completion = Task.Run(WriteRowsAsync);
        }
        public byte Address => _address; public string Path { get; } public int IntervalMilliseconds { get; }
        public IReadOnlyList<CsvVariableDefinition> Variables => _variables;
        public IReadOnlyList<string> ColumnHeaders => _columnHeaders;
        /// <summary>
        /// Returns a copy, which holds only rows that have already been written and flushed.
        /// </summary>
        public IReadOnlyList<CsvRecordedRow> CaptureLivePreview() {
            lock (_previewSync) return Array.AsReadOnly(_previewRows.ToArray());
        }
        public bool IsRecording { get { lock (_sync) return _accepting; } }
        public string LastError { get { lock (_sync) return _lastError; } }
        public long RowsWritten => Interlocked.Read(ref _rowsWritten);
        public long RowsAccepted => Interlocked.Read(ref _rowsAccepted);
        public Task Completion => _completion;

        public bool TryRecord(DriveTelemetry snapshot, IReadOnlyDictionary<string, CsvVariableSample>? variableValues = null, int? softwareSelectedDirection = null,
            double? observedOperationSeconds = null, bool? softwareRunCommand = null) {
            if (snapshot is null || snapshot.Address != _address) return false;
            lock (_sync) {
                if (!_accepting) return false;
                // With a 1000 ms interval and a last accepted sample at 10.000 s, a sample at
                // 10.900 s is rejected and one at 11.000 s is accepted. Rejected samples do not
                // move the reference.
                if (_lastAcceptedAt is { } last && snapshot.SampledAt - last < _interval) return false;
                DateTimeOffset first = _firstSampleAt ?? snapshot.SampledAt;
                List<string> fields = BuildRowFields(snapshot, first, DateTimeOffset.UtcNow, variableValues, softwareSelectedDirection, observedOperationSeconds, softwareRunCommand);
                // The sequence number is taken under the lock, so accepted rows are numbered 1, 2,
                // 3 in queue order.
                var row = new CsvRecordedRow(_rowsAccepted + 1, fields, JoinFields(fields));
                // With FullMode.Wait, TryWrite returns false on a full queue instead of dropping
                // an older row, and that stops the session.
                if (!_rows.Writer.TryWrite(row)) {
                    FailLocked("CSV recording stopped because its write queue is full. The disk could not keep up; the rejected sample was not saved.");
                    return false;
                }
                // State is committed only after the queue takes the row, so a rejected row does
                // not shift elapsed_ms or the interval check.
                _firstSampleAt = first; _lastAcceptedAt = snapshot.SampledAt; Interlocked.Increment(ref _rowsAccepted);
                return true;
            }
        }

        public Task StopAsync() {
            // Completing the channel still lets the reader drain rows already queued, so the
            // returned task ends after they are written.
            lock (_sync) { _accepting = false; _rows.Writer.TryComplete(); }
            return _completion;
        }

        public ValueTask DisposeAsync() => new(StopAsync());

        async Task WriteRowsAsync() {
            try {
                try {
                    await _writer.WriteLineAsync(JoinFields(_columnHeaders)).ConfigureAwait(false);
                    await _writer.FlushAsync().ConfigureAwait(false);
                    await foreach (CsvRecordedRow row in _rows.Reader.ReadAllAsync().ConfigureAwait(false)) {
                        await _writer.WriteLineAsync(row.CsvLine).ConfigureAwait(false);
                        // Flushing after every row keeps the file current if the process ends
                        // abruptly.
                        await _writer.FlushAsync().ConfigureAwait(false);
                        lock (_previewSync) {
                            if (_previewRows.Count == LivePreviewCapacity) _previewRows.Dequeue();
                            _previewRows.Enqueue(row);
                        }
                        Interlocked.Increment(ref _rowsWritten);
                    }
                } catch (Exception exception) {
                    // After an exception the loop is left, so rows still queued are not written.
                    // The message goes to LastError.
                    lock (_sync) FailLocked("CSV recording stopped: " + exception.Message);
                }
            } finally {
                // Disposing the writer also closes the FileStream, since it was created with
                // leaveOpen false.
                try { await _writer.DisposeAsync().ConfigureAwait(false); }
                catch (Exception exception) { lock (_sync) FailLocked("CSV file could not be flushed or closed: " + exception.Message); }
                // This runs on normal completion too, so TryRecord rejects rows once the writer
                // has ended.
                lock (_sync) { _accepting = false; _rows.Writer.TryComplete(); }
            }
        }

        /// <summary>
        /// Must be called while holding _sync. Later failures keep the first message.
        /// </summary>
        void FailLocked(string message) {
            if (string.IsNullOrEmpty(_lastError)) _lastError = message;
            _accepting = false;
            _rows.Writer.TryComplete();
        }

        List<string> BuildHeaderFields() {
            var fields = new List<string>() { "sample_utc", "elapsed_ms", "requested_interval_ms", "slave_address", "drive_name",
                "target_frequency_hz", "command_source_raw", "acceleration_s", "deceleration_s", "current_a", "frequency_hz", "output_voltage_v",
                "dc_bus_voltage_v", "temperature_c", "fault_raw_hex", "fault_label", "reported_running", "software_selected_direction", "recorded_utc", "observed_operation_s", "software_run_command", "power_factor" };
            foreach (CsvVariableDefinition variable in _variables) {
                string prefix = "ram:" + variable.Name + " [" + variable.Key + "]";
                if (!string.IsNullOrEmpty(variable.RamAddress)) prefix += " @" + variable.RamAddress;
                fields.Add(prefix + ":value" + (string.IsNullOrEmpty(variable.Unit) ? "" : " (" + variable.Unit + ")"));
                fields.Add(prefix + ":sample_utc"); fields.Add(prefix + ":age_ms");
            }
            return fields;
        }

        List<string> BuildRowFields(DriveTelemetry sample, DateTimeOffset firstSampleAt, DateTimeOffset recordedAt, IReadOnlyDictionary<string, CsvVariableSample>? variableValues, int? selectedDirection,
            double? observedOperationSeconds, bool? softwareRunCommand) {
            // A direction of 0 gives FWD, 1 gives REV and any other value gives blank. The fault
            // code 26 is written as 0x001A, and the operation time is blank unless it is finite
            // and not negative.
            var fields = new List<string> {
                Utc(sample.SampledAt), Number((sample.SampledAt - firstSampleAt).TotalMilliseconds), IntervalMilliseconds.ToString(CultureInfo.InvariantCulture),
                _address.ToString(CultureInfo.InvariantCulture), _driveName, Number(sample.TargetFrequency),
                sample.CommandSource.ToString(CultureInfo.InvariantCulture), Number(sample.AccelerationTime),
                Number(sample.DecelerationTime), Number(sample.Current), Number(sample.Frequency), Number(sample.OutputVoltage),
                Number(sample.DcBusVoltage), Number(sample.Temperature), "0x" + sample.FaultCode.ToString("X4", CultureInfo.InvariantCulture),
                DriveFaultCatalog.GetName(sample.FaultCode), sample.ReportedRunning is null ? "" : sample.ReportedRunning.Value ? "true" : "false",
                selectedDirection is 0 ? "FWD" : selectedDirection is 1 ? "REV" : "", Utc(recordedAt),
                observedOperationSeconds is { } observed && double.IsFinite(observed) && observed >= 0 ? Number(observed) : "",
                softwareRunCommand is null ? "" : softwareRunCommand.Value ? "true" : "false", ""
            };
            // Variable ages are measured from whichever is later, the recording time or the sample
            // time.
            DateTimeOffset reference = recordedAt >= sample.SampledAt ? recordedAt : sample.SampledAt;
            foreach (CsvVariableDefinition variable in _variables) {
                // With a reference of 12:00:00.500, a value sampled at 12:00:00.200 gets age 300,
                // one sampled at 12:00:01.200 gets age 0 after clamping, and one at 12:00:01.600
                // or any non-finite value gives three blank cells.
                if (variableValues is not null && variableValues.TryGetValue(variable.Key, out CsvVariableSample? value)
                    && value is not null && double.IsFinite(value.Value) && value.SampledAt <= reference.AddSeconds(1)) {
                    fields.Add(Number(value.Value)); fields.Add(Utc(value.SampledAt));
                    fields.Add(Number(Math.Max(0, (reference - value.SampledAt).TotalMilliseconds)));
                } else { fields.Add(string.Empty); fields.Add(string.Empty); fields.Add(string.Empty); }
            }
            return fields;
        }
        /// <summary>
        /// "R" round-trips the double, and the invariant culture keeps the decimal point from
        /// clashing with the comma separator.
        /// </summary>
        static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        static string Utc(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        static string JoinFields(IEnumerable<string> fields) => string.Join(",", fields.Select(Escape));
        static string Escape(string? value) {
            value ??= string.Empty;
            // Fields that hold a comma, quote, CR or LF are quoted with their inner quotes
            // doubled, so a"b becomes "a""b", and null becomes an empty field.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }
    }
}
