/*
 * Defines the data that surrounds a Modbus exchange rather than carrying one out. This includes
 * the frame-trace event arguments, a device identification record, plain records for the drive's
 * service archive, and exception types for service, protocol and communication failures. Record
 * setters are internal, so only this assembly fills them and other code reads them. Protocol
 * exceptions build their message, name and description from the exception code when constructed.
 * Communication exceptions derive from IOException so that existing I/O handlers catch them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor
{
    /// <summary>
    /// Carries the Modbus request and response frames of one exchange for
    /// diagnostic capture.
    /// </summary>
    public sealed class ModbusFrameTraceEventArgs : EventArgs
    {
        /// <summary>
        /// Set to local time when the arguments are constructed, not when the exchange started. The
        /// Duration property carries the exchange's length.
        /// </summary>
        public DateTime Timestamp { get; private set; }
        public string Operation { get; private set; }
        public byte[] RequestFrame { get; private set; }
        public byte[] ResponseFrame { get; private set; }
        public TimeSpan Duration { get; private set; }
        public bool IsBroadcast { get; private set; }
        public string? ErrorMessage { get; private set; }
        /// <summary>
        /// Success is defined solely by the absence of an error message. A null, empty or
        /// whitespace message counts as success.
        /// </summary>
        public bool IsSuccessful => string.IsNullOrWhiteSpace(ErrorMessage);

        public ModbusFrameTraceEventArgs(
            string operation,
            byte[]? requestFrame,
            byte[]? responseFrame,
            TimeSpan duration,
            bool isBroadcast,
            string? errorMessage)
        {
            Timestamp = DateTime.Now;
            Operation = operation;
            // Null frames become empty arrays, so readers of either frame never need a null check.
            RequestFrame = requestFrame ?? Array.Empty<byte>();
            ResponseFrame = responseFrame ?? Array.Empty<byte>();
            Duration = duration;
            IsBroadcast = isBroadcast;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Results of a Modbus Read Device Identification request. Objects maps object ids to their
    /// text values.
    /// </summary>
    public sealed class ModbusDeviceIdentification
    {
        public byte ReadDeviceIdCode { get; internal set; }
        public byte ConformityLevel { get; internal set; }
        public bool MoreFollows { get; internal set; }
        public byte NextObjectId { get; internal set; }
        private readonly Dictionary<byte, string> _objects = new();
        /// <summary>
        /// Returns the backing dictionary itself, not a copy, so entries added through it are seen
        /// by the named properties below.
        /// </summary>
        public IDictionary<byte, string> Objects => _objects;
        /// <summary>
        /// Objects 0x00, 0x01 and 0x02 are the standard vendor name, product code and revision
        /// objects. A missing object reads as an empty string, never null.
        /// </summary>
        public string VendorName => GetObjectValue(0x00);
        public string ProductCode => GetObjectValue(0x01);
        public string Revision => GetObjectValue(0x02);

        private string GetObjectValue(byte objectId)
        {
            return _objects.TryGetValue(objectId, out var value) ? value : string.Empty;
        }
    }

    /// <summary>Carries the status code reported with a service diagnostics failure.</summary>
    public sealed class ServiceDiagnosticsException : Exception
    {
        /// <summary>
        /// The status byte supplied by the code that raised the failure. It is kept apart from the
        /// message text so callers can branch on it.
        /// </summary>
        public byte Status { get; private set; }

        public ServiceDiagnosticsException(byte status, string message)
            : base(message)
        {
            Status = status;
        }
    }

    /// <summary>Device identity, lifetime counters, live summary and fault records of the service archive.</summary>
    public sealed class ServiceDiagnosticArchive
    {
        public uint DeviceId0 { get; internal set; }
        public uint DeviceId1 { get; internal set; }
        public uint DeviceId2 { get; internal set; }
        public ushort Capabilities { get; internal set; }
        /// <summary>
        /// Either section may be null when it was not filled in. Readers must check Lifetime and
        /// Live before use.
        /// </summary>
        public ServiceLifetimeSummary? Lifetime { get; internal set; }
        public ServiceLiveSummary? Live { get; internal set; }
        public IList<ServiceFaultRecord> Faults { get; internal set; }
        /// <summary>
        /// Joins the three id words as eight-digit uppercase hex. For example, 1, 0x2A and
        /// 0xFFFFFFFF give "00000001-0000002A-FFFFFFFF".
        /// </summary>
        public string DeviceIdentity => string.Format(
            CultureInfo.InvariantCulture, "{0:X8}-{1:X8}-{2:X8}", DeviceId0, DeviceId1, DeviceId2);
    }

    /// <summary>
    /// Lifetime counters and extremes from the service archive. Counts and durations are unsigned,
    /// while temperatures use short and so can be negative.
    /// </summary>
    public sealed class ServiceLifetimeSummary
    {
        public uint Sequence { get; internal set; }
        public uint BootCount { get; internal set; }
        public uint PowerSeconds { get; internal set; }
        public uint RunSeconds { get; internal set; }
        public uint StartCount { get; internal set; }
        public uint StopCount { get; internal set; }
        public uint ForwardSeconds { get; internal set; }
        public uint ReverseSeconds { get; internal set; }
        public uint FanSeconds { get; internal set; }
        public uint DcBrakeSeconds { get; internal set; }
        public uint DcBrakeCount { get; internal set; }
        public uint SpeedSearchCount { get; internal set; }
        public uint AutoTuneCount { get; internal set; }
        public ushort WatchdogResetCount { get; internal set; }
        public ushort BrownoutOrPowerResetCount { get; internal set; }
        public ushort SoftwareResetCount { get; internal set; }
        public ushort OtherResetCount { get; internal set; }
        public uint FaultTotal { get; internal set; }
        /// <summary>
        /// The length of this array, and of the two bin arrays below, is set by whatever code fills
        /// the record. This type does not fix it.
        /// </summary>
        public ushort[] FaultCounts { get; internal set; }
        public ushort MaxDcBus { get; internal set; }
        public ushort MinRunDcBus { get; internal set; }
        public ushort MaxCurrentX10 { get; internal set; }
        public short MaxTemperatureX10 { get; internal set; }
        public ushort MaxFrequencyX10 { get; internal set; }
        public ushort MaxSwitchingFrequencyX100 { get; internal set; }
        public uint BusSagSeconds { get; internal set; }
        public uint BusRippleSeconds { get; internal set; }
        public uint Current107Seconds { get; internal set; }
        public uint Current150Seconds { get; internal set; }
        public uint Current180Seconds { get; internal set; }
        public uint Hot70Seconds { get; internal set; }
        public uint Hot85Seconds { get; internal set; }
        public uint LowFrequencyHighLoadSeconds { get; internal set; }
        public uint RegenerationStressSeconds { get; internal set; }
        public uint[] LoadBinSeconds { get; internal set; }
        public uint[] TemperatureBinSeconds { get; internal set; }
        public ushort HardwareWord { get; internal set; }
    }

    /// <summary>
    /// The drive's current readings and per-session statistics, alongside its communication
    /// counters.
    /// </summary>
    public sealed class ServiceLiveSummary
    {
        public ushort StatusWord { get; internal set; }
        public ushort FaultCode { get; internal set; }
        public ushort HardwareWord { get; internal set; }
        public ushort DcBus { get; internal set; }
        public ushort CurrentX10 { get; internal set; }
        public short TemperatureX10 { get; internal set; }
        public ushort FrequencyX10 { get; internal set; }
        public ushort DcBusMean { get; internal set; }
        public ushort DcBusPeakToPeak { get; internal set; }
        public ushort CurrentMeanX10 { get; internal set; }
        public ushort CurrentPeakToPeakX10 { get; internal set; }
        public ushort ModulationX1000 { get; internal set; }
        public ushort SwitchingFrequencyX100 { get; internal set; }
        public uint SessionRunSeconds { get; internal set; }
        public ushort SessionMaxDcBus { get; internal set; }
        public ushort SessionMinDcBus { get; internal set; }
        public ushort SessionMaxCurrentX10 { get; internal set; }
        public short SessionMaxTemperatureX10 { get; internal set; }
        public ushort NearOverCurrentEvents { get; internal set; }
        public ushort SagEvents { get; internal set; }
        public ushort RippleEvents { get; internal set; }
        public ushort BusMessages { get; internal set; }
        public ushort BusErrors { get; internal set; }
        public ushort ModbusExceptions { get; internal set; }
        public ushort CharacterOverruns { get; internal set; }
        public ushort DriveConfigurationWord { get; internal set; }
        public ushort SessionAverageCurrentX10 { get; internal set; }
        public uint ArchiveGeneration { get; internal set; }
    }

    /// <summary>
    /// One sample taken around a fault. SecondsBeforeFault is a signed int, unlike the unsigned
    /// counters elsewhere.
    /// </summary>
    public sealed class ServiceFaultSnapshot
    {
        public int SecondsBeforeFault { get; internal set; }
        public ushort DcBusMean { get; internal set; }
        public ushort DcBusMin { get; internal set; }
        public ushort DcBusMax { get; internal set; }
        public ushort CurrentMeanX10 { get; internal set; }
        public ushort CurrentMaxX10 { get; internal set; }
        public short TemperatureX10 { get; internal set; }
        public ushort FrequencyX10 { get; internal set; }
        public ushort DcBusPeakToPeak { get; internal set; }
    }

    /// <summary>
    /// One stored fault with its context at the moment of the fault, per-second statistics, rolling
    /// maxima and any attached snapshots.
    /// </summary>
    public sealed class ServiceFaultRecord
    {
        public int Slot { get; internal set; }
        public uint Sequence { get; internal set; }
        public ushort FaultCode { get; internal set; }
        public ushort HardwareWord { get; internal set; }
        public uint PowerSeconds { get; internal set; }
        public uint RunSeconds { get; internal set; }
        public uint UptimeSeconds { get; internal set; }
        public ushort StatusWord { get; internal set; }
        public ushort DriveConfigurationWord { get; internal set; }
        public ushort DcBus { get; internal set; }
        public ushort CurrentX10 { get; internal set; }
        public short TemperatureX10 { get; internal set; }
        public ushort FrequencyX10 { get; internal set; }
        public ushort ModulationX1000 { get; internal set; }
        public ushort SwitchingFrequencyX100 { get; internal set; }
        public ushort SecondDcMin { get; internal set; }
        public ushort SecondDcMax { get; internal set; }
        public ushort SecondDcMean { get; internal set; }
        public ushort SecondDcPeakToPeak { get; internal set; }
        public ushort SecondCurrentMinX10 { get; internal set; }
        public ushort SecondCurrentMaxX10 { get; internal set; }
        public ushort SecondCurrentMeanX10 { get; internal set; }
        public ushort SecondCurrentPeakToPeakX10 { get; internal set; }
        public ushort RollingDcPeakToPeakMax { get; internal set; }
        public ushort RollingCurrentMaxX10 { get; internal set; }
        public IList<ServiceFaultSnapshot> Snapshots { get; internal set; }
    }

    #region Exceptions
    /// <summary>
    /// A Modbus exception response from the drive. The name and description are both derived from
    /// the exception code at construction.
    /// </summary>
    public sealed class ModbusProtocolException : Exception
    {
        public byte FunctionCode { get; private set; }
        public byte ExceptionCode { get; private set; }
        public string ExceptionName { get; private set; }
        public string PersianDescription { get; private set; }

        /// <summary>
        /// The message is built by a static helper because the base constructor runs before this
        /// body. For example, (0x03, 0x02) gives "Modbus exception 0x02 (Illegal Data Address) was
        /// returned for function 0x03."
        /// </summary>
        public ModbusProtocolException(byte functionCode, byte exceptionCode)
            : base(CreateMessage(functionCode, exceptionCode))
        {
            FunctionCode = functionCode;
            ExceptionCode = exceptionCode;
            ExceptionName = GetExceptionName(exceptionCode);
            PersianDescription = GetPersianDescription(exceptionCode);
        }

        private static string CreateMessage(byte functionCode, byte exceptionCode)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Modbus exception 0x{0:X2} ({1}) was returned for function 0x{2:X2}.",
                exceptionCode,
                GetExceptionName(exceptionCode),
                functionCode);
        }

        /// <summary>
        /// Only codes 1–4, 6 and 7 have names. Any other code, 5 included, yields "Unknown
        /// Exception".
        /// </summary>
        public static string GetExceptionName(byte exceptionCode)
        {
            return exceptionCode switch
            {
                1 => "Illegal Function",
                2 => "Illegal Data Address",
                3 => "Illegal Data Value",
                4 => "Server Device Failure",
                6 => "Server Device Busy",
                7 => "Negative Acknowledge",
                _ => "Unknown Exception",
            };
        }

        /// <summary>
        /// Covers the same codes as GetExceptionName and falls back to a generic sentence for any
        /// other code.
        /// </summary>
        public static string GetPersianDescription(byte exceptionCode)
        {
            return exceptionCode switch
            {
                1 => "This function code is not supported by the drive or its current operating mode.",
                2 => "The register address or range is not valid in the drive register map.",
                3 => "The quantity, frame length or transmitted value is outside the permitted range.",
                4 => "The drive encountered an internal error while processing the request.",
                6 => "The drive cannot execute this command now. Check the control mode and Run/Frequency conditions.",
                7 => "The drive received the request but could not complete it.",
                _ => "The returned exception code is not defined in the current table.",
            };
        }
    }

    /// <summary>I/O failure while communicating with the drive.</summary>
    public sealed class ModbusCommunicationException : System.IO.IOException
    {
        /// <summary>
        /// Description text supplied by the caller at construction. The message text is kept
        /// separately in the base class.
        /// </summary>
        public string PersianDescription { get; private set; }

        public ModbusCommunicationException(string message, string persianDescription)
            : base(message)
        {
            PersianDescription = persianDescription;
        }

        /// <summary>
        /// This overload keeps the underlying failure as InnerException, so its original type and
        /// stack trace remain available.
        /// </summary>
        public ModbusCommunicationException(string message, string persianDescription, Exception innerException)
            : base(message, innerException)
        {
            PersianDescription = persianDescription;
        }
    }
    #endregion Exceptions
}
