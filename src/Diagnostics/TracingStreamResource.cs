/*
 * Wraps an NModbus stream resource, passing all I/O through while recording the bytes sent and
 * received, with their timing, for one transaction at a time. A caller brackets the transaction
 * with BeginCapture and EndCapture. Between them the first Write restarts the clock, and each Read
 * narrows the port's read timeout so the whole reply must arrive within a total budget, then
 * restores the earlier timeout. Serial calls go through RunSerialOperation, which rewraps driver
 * cancellations and InvalidOperationException as IOException subclasses that name the operation.
 * Capture state lives in plain fields without locking.
 */
using System.Diagnostics;
using NModbus.IO;

namespace MelriDor.Diagnostics;

internal sealed class TracingStreamResource : IStreamResource
{
    /// <summary>
    /// This is a per-direction cap; bytes beyond it are dropped and the capture is marked
    /// truncated.
    /// </summary>
    private const int MaximumCapturedBytes = 512;
    private readonly IStreamResource _inner;
    private readonly Func<double> _clock;
    private readonly List<byte> _tx = new(MaximumCapturedBytes);
    private readonly List<byte> _rx = new(MaximumCapturedBytes);
    private bool _active;
    private bool _hasWritten;
    private bool _truncated;
    private double _startedAt;
    private double? _firstByteMilliseconds;
    private int _totalTimeoutMilliseconds;
    private CancellationToken _captureCancellation;
    /// <summary>
    /// Holds descriptions of timeout restorations that failed while a read failure was already
    /// propagating; EndCapture hands them to the capture.
    /// </summary>
    private readonly List<string> _timeoutRestorationFailures = new();

    internal TracingStreamResource(IStreamResource inner, Func<double>? clockMilliseconds = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        // The default clock converts Stopwatch ticks to milliseconds as ticks × 1000 ÷ Frequency;
        // a caller may supply another clock.
        _clock = clockMilliseconds ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    public int InfiniteTimeout => _inner.InfiniteTimeout;

    public int ReadTimeout
    {
        get => RunSerialOperation("response timeout query", () => _inner.ReadTimeout);
        set => RunSerialOperation("response timeout update", () => _inner.ReadTimeout = value);
    }

    public int WriteTimeout
    {
        get => RunSerialOperation("write timeout query", () => _inner.WriteTimeout);
        set => RunSerialOperation("write timeout update", () => _inner.WriteTimeout = value);
    }

    public void DiscardInBuffer() => RunSerialOperation("receive buffer clear", () =>
    {
        _inner.DiscardInBuffer();
        return true;
    });

    public void Dispose() => _inner.Dispose();

    /// <summary>
    /// Resets every per-transaction field. A second BeginCapture before EndCapture throws, and so
    /// does a budget of zero or less.
    /// </summary>
    internal void BeginCapture(int totalTimeoutMilliseconds, CancellationToken cancellation = default)
    {
        if (_active)
        {
            throw new InvalidOperationException("A monitor capture is already active.");
        }
        if (totalTimeoutMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalTimeoutMilliseconds));
        }
        _tx.Clear();
        _rx.Clear();
        _hasWritten = false;
        _truncated = false;
        _firstByteMilliseconds = null;
        _totalTimeoutMilliseconds = totalTimeoutMilliseconds;
        _captureCancellation = cancellation;
        _timeoutRestorationFailures.Clear();
        // This is a provisional start, replaced by the first Write so that the duration and
        // first-byte time count from when the request goes out.
        _startedAt = _clock();
        _active = true;
    }

    internal CommunicationCapture EndCapture()
    {
        if (!_active)
        {
            throw new InvalidOperationException("No monitor capture is active.");
        }
        // ToArray copies the lists before they are cleared, so the capture owns its arrays; a
        // negative clock difference is clamped to 0.
        var capture = new CommunicationCapture(_tx.ToArray(), _rx.ToArray(), Math.Max(0, _clock() - _startedAt),
            _firstByteMilliseconds, _truncated, _timeoutRestorationFailures.ToArray());
        _active = false;
        _captureCancellation = default;
        _timeoutRestorationFailures.Clear();
        _tx.Clear();
        _rx.Clear();
        return capture;
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        ValidateRange(buffer, offset, count);
        if (_active)
        {
            if (!_hasWritten)
            {
                _startedAt = _clock();
                _hasWritten = true;
            }
            // Bytes are recorded before the serial write, so a write that fails still shows what
            // was attempted; only the first write in a capture restarts the clock.
            CaptureBytes(_tx, buffer, offset, count);
        }
        RunSerialOperation("write", () =>
        {
            _inner.Write(buffer, offset, count);
            return true;
        });
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        ValidateRange(buffer, offset, count);
        if (!_active)
        {
            return ReadSerial(buffer, offset, count);
        }
        var originalTimeout = ReadTimeout;
        var elapsed = _clock() - _startedAt;
        // With a 1000 ms budget and 620 ms since the first write, 380 ms remain, and a port
        // timeout of 200 ms lowers the read timeout to 200. A remainder of 0.4 ms rounds up to 1.
        // Once the budget is spent, TimeoutException is thrown before the port is touched.
        var remainingMilliseconds = _totalTimeoutMilliseconds - elapsed;
        if (remainingMilliseconds <= 0)
        {
            throw new TimeoutException("The complete Modbus monitor response exceeded its transaction timeout.");
        }
        var readTimeout = Math.Max(1, (int)Math.Ceiling(remainingMilliseconds));
        if (originalTimeout != InfiniteTimeout && originalTimeout > 0)
        {
            readTimeout = Math.Min(readTimeout, originalTimeout);
        }
        Exception? capturedFailure = null;
        try
        {
            SetSerialReadTimeout(readTimeout);
            var bytesRead = ReadSerial(buffer, offset, count);
            if (bytesRead < 0 || bytesRead > count)
            {
                throw new InvalidOperationException("The serial resource returned an invalid byte count.");
            }
            if (bytesRead > 0)
            {
                // Set once per capture, at the first read that returns data.
                _firstByteMilliseconds ??= Math.Max(0, _clock() - _startedAt);
                CaptureBytes(_rx, buffer, offset, bytesRead);
            }
            return bytesRead;
        }
        catch (Exception error)
        {
            capturedFailure = error;
            throw;
        }
        finally
        {
            // The earlier timeout is restored unless the read failed with a fatal exception. If
            // restoring fails while a read failure is propagating, the restore failure is recorded
            // and the read failure wins. After a successful read, a restore failure propagates to
            // the caller.
            var fatalFailure = capturedFailure != null && FailurePolicy.IsFatal(capturedFailure);
            if (!fatalFailure)
            {
                try
                {
                    SetSerialReadTimeout(originalTimeout);
                }
                catch (Exception restorationFailure) when (
                    capturedFailure != null && !FailurePolicy.IsFatal(restorationFailure))
                {
                    _timeoutRestorationFailures.Add(restorationFailure.ToString());
                }
            }
        }
    }

    private void SetSerialReadTimeout(int milliseconds) => ReadTimeout = milliseconds;

    private int ReadSerial(byte[] buffer, int offset, int count) =>
        RunSerialOperation("read", () => _inner.Read(buffer, offset, count));

    /// <summary>
    /// An OperationCanceledException becomes SerialOperationAbortedException only when the
    /// capture's own token isn't cancelled, so a requested cancellation passes through unchanged.
    /// InvalidOperationException becomes SerialPortUnavailableException, and fatal exceptions pass
    /// as they are.
    /// </summary>
    private T RunSerialOperation<T>(string operation, Func<T> serialCall)
    {
        try
        {
            return serialCall();
        }
        catch (OperationCanceledException caught)
            when (!FailurePolicy.IsFatal(caught) && !_captureCancellation.IsCancellationRequested)
        {
            throw new SerialOperationAbortedException(operation, caught);
        }
        catch (InvalidOperationException caught)
            when (!FailurePolicy.IsFatal(caught))
        {
            throw new SerialPortUnavailableException(operation, caught);
        }
    }

    private void CaptureBytes(List<byte> target, byte[] buffer, int offset, int count)
    {
        // target never exceeds the cap, so room is at least 0. With 500 bytes held and 20
        // arriving, 12 are kept and the capture is marked truncated.
        var room = Math.Min(count, MaximumCapturedBytes - target.Count);
        for (var index = 0; index < room; index++)
        {
            target.Add(buffer[offset + index]);
        }
        if (room < count)
        {
            _truncated = true;
        }
    }

    private static void ValidateRange(byte[] buffer, int offset, int count)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }
}

internal sealed class CommunicationCapture
{
    internal CommunicationCapture(byte[] tx, byte[] rx, double durationMilliseconds,
        double? firstByteMilliseconds, bool truncated, string[] timeoutRestorationFailures)
    {
        Tx = tx;
        Rx = rx;
        DurationMilliseconds = durationMilliseconds;
        FirstByteMilliseconds = firstByteMilliseconds;
        Truncated = truncated;
        TimeoutRestorationFailures = timeoutRestorationFailures;
    }

    public byte[] Tx { get; }
    public byte[] Rx { get; }
    public double DurationMilliseconds { get; }
    public double? FirstByteMilliseconds { get; }
    public bool Truncated { get; }
    public string[] TimeoutRestorationFailures { get; }
}

/// <summary>
/// Derives from IOException, and the classifier's inner-chain walk reports it as SerialIO. The
/// message names the operation and ends with the driver's message.
/// </summary>
internal sealed class SerialOperationAbortedException : IOException
{
    internal SerialOperationAbortedException(string operation, OperationCanceledException error)
        : base("The serial driver aborted the " + operation + " operation. Check the cable, USB/RS485 adapter and drive connection. " + error.Message, error)
    {
    }
}

internal sealed class SerialPortUnavailableException : IOException
{
    internal SerialPortUnavailableException(string operation, InvalidOperationException error)
        : base("The serial port became unavailable during the " + operation + " operation. Check the USB/RS485 adapter and reconnect the port. " + error.Message, error)
    {
    }
}
