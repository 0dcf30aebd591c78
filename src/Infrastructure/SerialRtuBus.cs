/*
 * Gives each SerialPort one shared object that paces Modbus RTU requests. For uses a
 * ConditionalWeakTable so that every caller for the same port instance shares one pacer, and the
 * entry does not keep the port alive. BeforeRequest reads the port's current line settings to
 * compute the gap, waits through RtuRequestPacer, and after a failed exchange has RtuInputRecovery
 * watch and discard incoming bytes; Complete records each outcome. Port access is wrapped so that
 * a closed or vanished port surfaces as IOException, and SerialRtuPort just forwards to
 * SerialPort.
 */
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace MelriDor.Infrastructure
{
    internal sealed class SerialRtuBus
    {
        /// <summary>
        /// Weak keys let a SerialPort and its bus be collected together.
        /// </summary>
        private static readonly ConditionalWeakTable<SerialPort, SerialRtuBus> Buses = [];
        private readonly ISerialRtuPort _port;
        private readonly RtuRequestPacer _pacer = new();
        private readonly RtuInputRecovery _inputRecovery = new();

        /// <summary>
        /// Caller-set floor for the gap, clamped to 2–100 when used.
        /// </summary>
        internal int MinimumRequestGapMilliseconds { get; set; } = 2;

        internal SerialRtuBus(ISerialRtuPort port)
        {
            _port = port ?? throw new ArgumentNullException(nameof(port));
        }

        /// <summary>
        /// Reads the port without cancellation.
        /// </summary>
        internal int EffectiveRequestGapMilliseconds =>
            GetEffectiveRequestGapMilliseconds();

        private int GetEffectiveRequestGapMilliseconds(CancellationToken token = default)
        {
            StopBits bits = RunSerialOperation(() => _port.StopBits, token);
            // Anything other than 1.5 or 2, including None, counts as one stop bit.
            double stopBits = bits switch
            {
                StopBits.OnePointFive => 1.5,
                StopBits.Two => 2,
                _ => 1
            };
            int baudRate = RunSerialOperation(() => _port.BaudRate, token);
            int dataBits = RunSerialOperation(() => _port.DataBits, token);
            Parity parity = RunSerialOperation(() => _port.Parity, token);
            int quietGap = RtuRequestPacer.CalculateQuietMilliseconds(
                baudRate,
                dataBits,
                parity != Parity.None,
                stopBits);
            // Example: at 9600 baud 8E1, 11 bits × 3.5 × 1000 / 9600 = 4.01 gives 5, so with the
            // default floor of 2 the gap is 5. A floor set to 300 is clamped to 100.
            return Math.Max(
                Math.Clamp(MinimumRequestGapMilliseconds, 2, 100),
                quietGap);
        }

        internal static SerialRtuBus For(SerialPort port)
        {
            if (port is null)
            {
                throw new ArgumentNullException(nameof(port));
            }
            // GetValue creates the bus at most once per port, wrapping the port in SerialRtuPort.
            return Buses.GetValue(port, static value => new SerialRtuBus(new SerialRtuPort(value)));
        }

        internal void BeforeRequest(CancellationToken token = default)
        {
            // Recomputed for each request, so a change to the line settings takes effect on the
            // next request.
            int quietGap = GetEffectiveRequestGapMilliseconds(token);
            _pacer.BeforeRequest(quietGap, token);
            // Input recovery runs only after a failed exchange. It is given delegates that count
            // and discard pending input, plus the same quiet gap.
            if (_pacer.RequiresInputRecovery)
            {
                _inputRecovery.WaitForQuietInput(
                    () => RunSerialOperation(() => _port.BytesToRead, token),
                    () => RunSerialOperation<bool>(
                        () =>
                        {
                            _port.DiscardInBuffer();
                            return true;
                        },
                        token),
                    quietGap,
                    token);
            }
        }

        /// <summary>
        /// A cancellation the caller requested passes through unchanged. Any other cancellation,
        /// and InvalidOperationException, which SerialPort throws for a closed port, become an
        /// IOException that keeps the original as inner exception.
        /// </summary>
        private static T RunSerialOperation<T>(
            Func<T> serialCall,
            CancellationToken token)
        {
            try
            {
                return serialCall();
            }
            catch (OperationCanceledException exception)
                when (!token.IsCancellationRequested && !Diagnostics.FailurePolicy.IsFatal(exception))
            {
                throw CreateUnavailablePortException(exception);
            }
            catch (InvalidOperationException exception)
                when (!Diagnostics.FailurePolicy.IsFatal(exception))
            {
                throw CreateUnavailablePortException(exception);
            }
        }

        private static IOException CreateUnavailablePortException(Exception error)
        {
            return new IOException(
                "The serial port became unavailable before the Modbus request. " +
                    "Check the USB/RS485 adapter and reconnect the port.",
                error);
        }

        /// <summary>
        /// Must follow each exchange, since this is what sets the pacer's end time and recovery
        /// state.
        /// </summary>
        internal void Complete(bool succeeded, int responseTimeoutMilliseconds)
        {
            _pacer.Complete(succeeded, responseTimeoutMilliseconds);
        }
    }

    /// <summary>
    /// Adapts SerialPort to ISerialRtuPort by forwarding each member with no added behavior.
    /// </summary>
    internal sealed class SerialRtuPort : ISerialRtuPort
    {
        private readonly SerialPort _port;

        internal SerialRtuPort(SerialPort port)
        {
            _port = port ?? throw new ArgumentNullException(nameof(port));
        }

        public bool IsOpen => _port.IsOpen;
        public int BaudRate => _port.BaudRate;
        public int DataBits => _port.DataBits;
        public Parity Parity => _port.Parity;
        public StopBits StopBits => _port.StopBits;

        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        public int BytesToRead => _port.BytesToRead;
        public int BytesToWrite => _port.BytesToWrite;
        public void DiscardInBuffer() => _port.DiscardInBuffer();
        public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);
        public int ReadByte() => _port.ReadByte();
    }
}
