/*
 * Acts as a Modbus RTU master over a serial port: each public call validates its arguments, builds
 * a frame (address, function, body, CRC with the low byte first) and passes it to
 * ExecuteRequestAsync. ExecuteRequestAsync holds the shared semaphore for the whole exchange, runs
 * the blocking serial I/O on the thread pool, checks CRC, address and function, and raises
 * FrameTraced for every attempt, whether it succeeded or failed. Standard reads, writes,
 * diagnostics and device identification parse the checked reply directly. A private function 0x45
 * protocol opens a session with a nonce HELLO and AUTH handshake verified by SipHash MACs and
 * derives per-session keys. It then reads datasets in chunks of up to 48 words, each MAC-checked
 * and decrypted with an XTEA keystream, or runs a clear command and polls until the clear
 * completes. The ServiceSession object carries the nonces, keys and a request sequence number that
 * each service request advances.
 */
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;

namespace MelriDor;

/// <summary>
/// General-purpose Modbus RTU master.
/// </summary>
public sealed class DriveModbusRtuClient
{
    /// <summary>
    /// Only the write functions accept address 0; ExecuteRequestAsync then waits for the frame to
    /// leave the port and returns an empty response, because no reply is read for a broadcast.
    /// </summary>
    public const byte BroadcastAddress = 0;
    public const byte ReadHoldingRegistersFunction = 0x03;
    public const byte ReadInputRegistersFunction = 0x04;
    public const byte WriteSingleRegisterFunction = 0x06;
    public const byte DiagnosticsFunction = 0x08;
    public const byte WriteMultipleRegistersFunction = 0x10;
    public const byte ReadWriteMultipleRegistersFunction = 0x17;
    public const byte EncapsulatedInterfaceFunction = 0x2B;
    /// <summary>
    /// Non-standard function code for the private service protocol. ReadResponse sizes its replies
    /// from the byte count at index 2, which must be 2 to 250.
    /// </summary>
    public const byte ServiceDiagnosticsFunction = 0x45;
    /// <summary>
    /// Bit flags from the capabilities word at offset 6 of the HELLO reply. Within this class, only
    /// the clear bit is tested, and it is tested before a clear is attempted.
    /// </summary>
    public const ushort ServiceClearArchiveCapability = 0x0040;
    public const ushort ServiceFilteredUserFaultsCapability = 0x0080;
    public const ushort ServiceRunCurrentAverageCapability = 0x0100;
    public const byte ReadDeviceIdentificationMei = 0x0E;
    public const int IolPickupPercent = 107;
    public const int IolPickupTimeSeconds = 60;
    public const int IolHighPercent = 170;
    public const int IolHighTimeSeconds = 10;
    public const int SoftwareOverCurrentTripPercent = 180;

    /// <summary>
    /// Port abstraction used for every byte written and read; ExchangeFrame changes its timeouts
    /// during a transaction and restores them afterwards.
    /// </summary>
    private readonly ISerialRtuPort _port;
    /// <summary>
    /// BeforeRequest is called when the port is open before each exchange, and Complete with the
    /// success flag after it; ExecuteRequestAsync works on a local copy of this reference.
    /// </summary>
    private readonly SerialRtuBus _bus;
    /// <summary>
    /// Supplied by the caller, so the caller decides which clients share it. Each transaction waits
    /// on it before any I/O and releases it in ExecuteRequestAsync's finally block.
    /// </summary>
    private readonly SemaphoreSlim _communicationLock;

    /// <summary>
    /// Maximum Modbus RTU ADU length in bytes.
    /// </summary>
    private const int MaxAduLength = 256;
    /// <summary>
    /// These limits keep a frame within MaxAduLength. A read reply carries 125 registers × 2 = 250
    /// data bytes plus 5 header and CRC bytes, or 255. An FC16 request carries 123 × 2 + 9 = 255.
    /// An FC23 request carries 121 × 2 + 13 = 255.
    /// </summary>
    private const int MaximumReadRegisterCount = 125;
    private const int MaximumWriteRegisterCount = 123;
    private const int MaximumReadWriteRegisterCount = 121;
    /// <summary>
    /// Maximum number of words read per private service request.
    /// </summary>
    private const int ServiceMaximumReadWordCount = 48;
    /// <summary>
    /// Compared with byte 5 of the HELLO reply; any other value makes the session fail as
    /// inconsistent.
    /// </summary>
    private const byte ServiceProtocolVersion = 1;
    /// <summary>
    /// Command byte at body offset 0 of each 0x45 request; every reply must echo it at frame index
    /// 3.
    /// </summary>
    private const byte ServiceHelloCommand = 0x01;
    private const byte ServiceAuthenticateCommand = 0x02;
    private const byte ServiceReadCommand = 0x03;
    private const byte ServiceClearCommand = 0x04;
    /// <summary>
    /// A CLEAR request carries one of these two words at body offset 7: the first starts the clear,
    /// the second asks only for its status.
    /// </summary>
    private const uint ServiceClearRequestConfirmation = 0x434C5231; // CLR1
    private const uint ServiceClearStatusConfirmation = 0x53544154; // STAT
    /// <summary>
    /// Each label is the first word of the data fed to SipHash, so the drive proof, the application
    /// proof, the session proof and the two key derivations use different inputs even when the
    /// nonces and IDs are equal.
    /// </summary>
    private const uint ServiceDriveHelloLabel = 0x44525631; // DRV1
    private const uint ServiceAppAuthenticationLabel = 0x41505031; // APP1
    private const uint ServiceSessionLabel = 0x53455331; // SES1
    private const uint ServiceKeyDerivationLabel = 0x4B444630; // KDF0
    /// <summary>
    /// Dataset byte at body offset 7 of a read request and echoed at frame index 7. Fault slot n is
    /// read as ServiceFaultDatasetFirst + n, so slots 0..7 map to 0x20..0x27.
    /// </summary>
    private const byte ServiceLifetimeDataset = 0x01;
    private const byte ServiceLiveDataset = 0x02;
    private const byte ServiceFaultDirectoryDataset = 0x03;
    private const byte ServiceFaultDatasetFirst = 0x20;
    /// <summary>
    /// Word 0 of the lifetime and fault records must hold these magic values and word 1 must hold
    /// ServiceDataVersion; the live dataset instead carries the version in word 0.
    /// </summary>
    private const ushort ServiceLifetimeMagic = 0x5344;
    private const ushort ServiceFaultMagic = 0x4644;
    private const ushort ServiceDataVersion = 0x0100;
    /// <summary>
    /// Fixed dataset sizes in words. ReadServiceDatasetAsync splits them into chunks of 48:
    /// lifetime 96 is read as 48 and 48, a fault record of 128 as 48, 48 and 32, and the directory
    /// of 34 and the live set of 32 in one request each.
    /// </summary>
    private const int ServiceLifetimeWordCount = 96;
    private const int ServiceLiveWordCount = 32;
    private const int ServiceFaultDirectoryWordCount = 34;
    private const int ServiceFaultWordCount = 128;
    /// <summary>
    /// The directory holds one 4-word entry per slot; the word at 2 + slot × 4, from word 2 for
    /// slot 0 to word 30 for slot 7, is nonzero when that slot holds a fault.
    /// </summary>
    private const int ServiceFaultSlotCount = 8;
    /// <summary>
    /// GetServiceBaseKey0 and GetServiceBaseKey1 pack these four words into the two 64-bit SipHash
    /// key halves for HELLO, AUTH and session key derivation. The drive must use the same words, or
    /// the HELLO MAC check rejects it.
    /// </summary>
    private const uint ServiceKey0 = 0x00000000; // placeholder: service key word 0
    private const uint ServiceKey1 = 0x00000000; // placeholder: service key word 1
    private const uint ServiceKey2 = 0x00000000; // placeholder: service key word 2
    private const uint ServiceKey3 = 0x00000000; // placeholder: service key word 3
    /// <summary>
    /// Total time allowed to receive a whole reply, measured from the first read. Values under 100
    /// are raised to 100, and the value is also passed to the bus object's Complete call. The
    /// default is 1000.
    /// </summary>
    public int ResponseTimeoutMilliseconds { get; set; }
    /// <summary>
    /// Used as the port write timeout, raised to at least 100, and without that minimum as the
    /// limit for draining a broadcast frame in WaitForTransmitComplete. The default is 800.
    /// </summary>
    public int WriteTimeoutMilliseconds { get; set; }

    /// <summary>
    /// Notifies the application of a completed Modbus transaction.
    /// Subscriber failures are logged and do not change the transaction result.
    /// </summary>
    public event EventHandler<ModbusFrameTraceEventArgs>? FrameTraced;

    /// <summary>
    /// Wraps the SerialPort in SerialRtuPort and gets the bus object from SerialRtuBus.For. The
    /// internal constructor instead builds a new SerialRtuBus around the given port abstraction.
    /// </summary>
    public DriveModbusRtuClient(SerialPort port, SemaphoreSlim communicationLock)
        : this(new SerialRtuPort(port), communicationLock, SerialRtuBus.For(port))
    {
    }

    internal DriveModbusRtuClient(ISerialRtuPort port, SemaphoreSlim communicationLock)
        : this(port, communicationLock, new SerialRtuBus(port))
    {
    }

    /// <summary>
    /// Rejects a null port or lock before any transaction can run; the bus is stored without a
    /// check.
    /// </summary>
    private DriveModbusRtuClient(ISerialRtuPort port, SemaphoreSlim communicationLock, SerialRtuBus bus)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _bus = bus;
        _communicationLock = communicationLock
            ?? throw new ArgumentNullException(nameof(communicationLock));
        ResponseTimeoutMilliseconds = 1000;
        WriteTimeoutMilliseconds = 800;
    }

    /// <summary>
    /// FC03 — Reads Holding Registers and returns each register as a 16-bit unsigned WORD.
    /// </summary>
    public async Task<ushort[]> ReadHoldingRegistersAsync(
        byte slaveAddress,
        ushort startAddress,
        ushort registerCount,
        CancellationToken cancellationToken = default)
    {
        // Shares ReadRegistersAsync with FC04 and differs only in the function code, the trace
        // label and the forwarded cancellation token.
        return await ReadRegistersAsync(
                slaveAddress,
                ReadHoldingRegistersFunction,
                startAddress,
                registerCount,
                "FC03 Read Holding Registers",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// FC04 — Reads Input Registers and returns each register as a 16-bit unsigned WORD.
    /// </summary>
    public async Task<ushort[]> ReadInputRegistersAsync(
        byte slaveAddress,
        ushort startAddress,
        ushort registerCount)
    {
        // Passes no cancellation token, so the exchange runs with the default token and can end
        // only by completing, timing out or failing.
        return await ReadRegistersAsync(
                slaveAddress,
                ReadInputRegistersFunction,
                startAddress,
                registerCount,
                "FC04 Read Input Registers")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// FC06 — Writes a single register.
    /// </summary>
    public async Task WriteSingleRegisterAsync(
        byte slaveAddress,
        ushort registerAddress,
        ushort value,
        CancellationToken cancellationToken = default)
    {
        // Address 0 is allowed here because FC06 may be broadcast; a broadcast then skips the echo
        // check, since no reply is read.
        EnsureSlaveAddress(slaveAddress, allowBroadcast: true);

        // The register address and value are sent high byte first; for example, register 0x0102
        // with value 500 gives the body 01 02 01 F4.
        byte[] body =
        {
            GetHighByte(registerAddress), GetLowByte(registerAddress),
            GetHighByte(value), GetLowByte(value)
        };

        byte[] request = CreateFrame(slaveAddress, WriteSingleRegisterFunction, body);
        byte[] response = await ExecuteRequestAsync(
                request,
                WriteSingleRegisterFunction,
                slaveAddress == BroadcastAddress,
                "FC06 Write Single Register",
                cancellationToken)
            .ConfigureAwait(false);

        if (slaveAddress != BroadcastAddress)
        {
            // A unicast FC06 reply is 8 bytes and repeats the request's address, function,
            // register and value. ValidateResponseEnvelope has already checked the CRC, so only
            // those first six bytes are compared.
            EnsureEchoResponse(request, response, echoedLength: 6);
        }
    }

    /// <summary>
    /// FC16 — Writes a block of consecutive registers.
    /// </summary>
    public async Task WriteMultipleRegistersAsync(
        byte slaveAddress,
        ushort startAddress,
        IList<ushort> values,
        CancellationToken cancellationToken = default)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: true);

        // A null, empty or oversized list is rejected before any frame is built; 123 is the
        // largest count whose request still fits in 256 bytes.
        if (values is null || values.Count == 0 || values.Count > MaximumWriteRegisterCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(values),
                "FC16 accepts between 1 and 123 registers.");
        }

        // The last register must not pass 0xFFFF; for example, a start of 0xFFF0 with 20 values
        // ends at 0x10003 and throws.
        EnsureAddressRange(startAddress, values.Count);

        // The body holds the start, the quantity, a byte count of twice the quantity, and then the
        // values. For 3 values the byte count is 6, the body 11 bytes and the frame 15 bytes.
        List<byte> body = new(5 + values.Count * 2)
        {
            GetHighByte(startAddress),
            GetLowByte(startAddress),
            GetHighByte((ushort)values.Count),
            GetLowByte((ushort)values.Count),
            (byte)(values.Count * 2)
        };

        AddRegisterValues(body, values);

        byte[] request = CreateFrame(
            slaveAddress,
            WriteMultipleRegistersFunction,
            body.ToArray());

        byte[] response = await ExecuteRequestAsync(
                request,
                WriteMultipleRegistersFunction,
                isBroadcast: slaveAddress == BroadcastAddress,
                "FC16 Write Multiple Registers",
                cancellationToken)
            .ConfigureAwait(false);

        if (slaveAddress != BroadcastAddress)
        {
            // The FC16 reply is 8 bytes: address, function, echoed start, echoed quantity and CRC.
            // A start or count that differs from the request counts as a malformed reply.
            if (response.Length != 8
                || GetUInt16(response, 2) != startAddress
                || GetUInt16(response, 4) != values.Count)
            {
                throw CreateMalformedResponseException(
                    "The FC16 response does not confirm the requested address and count.");
            }
        }
    }

    /// <summary>
    /// FC08 — diagnostics. Returns the 16-bit data word of the response.
    /// </summary>
    public async Task<ushort> RunDiagnosticsAsync(
        byte slaveAddress,
        ushort subFunction,
        ushort data)
    {
        // Broadcast is refused because the 16-bit result comes from the reply.
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);

        byte[] body =
        {
            GetHighByte(subFunction), GetLowByte(subFunction),
            GetHighByte(data), GetLowByte(data)
        };

        byte[] request = CreateFrame(slaveAddress, DiagnosticsFunction, body);
        byte[] response = await ExecuteRequestAsync(
                request,
                DiagnosticsFunction,
                isBroadcast: false,
                $"FC08 Diagnostics 0x{subFunction:X4}")
            .ConfigureAwait(false);

        // The reply must be 8 bytes, with the sub-function echoed in bytes 2 and 3; the data word
        // in bytes 4 and 5 is returned.
        if (response.Length != 8 || GetUInt16(response, 2) != subFunction)
        {
            throw CreateMalformedResponseException("The FC08 response has an invalid sub-function or length.");
        }

        return GetUInt16(response, 4);
    }

    /// <summary>
    /// FC23 — Writes registers and reads registers in a single transaction.
    /// </summary>
    public async Task<ushort[]> ReadWriteMultipleRegistersAsync(
        byte slaveAddress,
        ushort readStartAddress,
        ushort readRegisterCount,
        ushort writeStartAddress,
        IList<ushort> writeValues)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);
        // The read count (1..125) is checked before the write list, so a bad read count is
        // reported first.
        EnsureReadCount(readRegisterCount);

        // 121 write registers is the limit because the FC23 request also carries read start and
        // read count fields, making 9 + 2 × 121 + 4 = 255 bytes.
        if (writeValues is null || writeValues.Count == 0 || writeValues.Count > MaximumReadWriteRegisterCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(writeValues),
                "FC23 accepts between 1 and 121 write registers.");
        }

        EnsureAddressRange(readStartAddress, readRegisterCount);
        EnsureAddressRange(writeStartAddress, writeValues.Count);

        // FC23 body order: read start, read count, write start, write count, write byte count,
        // then the write values, all high byte first.
        List<byte> body = new(9 + writeValues.Count * 2)
        {
            GetHighByte(readStartAddress), GetLowByte(readStartAddress),
            GetHighByte(readRegisterCount), GetLowByte(readRegisterCount),
            GetHighByte(writeStartAddress), GetLowByte(writeStartAddress),
            GetHighByte((ushort)writeValues.Count), GetLowByte((ushort)writeValues.Count),
            (byte)(writeValues.Count * 2)
        };

        AddRegisterValues(body, writeValues);

        byte[] request = CreateFrame(
            slaveAddress,
            ReadWriteMultipleRegistersFunction,
            body.ToArray());

        byte[] response = await ExecuteRequestAsync(
                request,
                ReadWriteMultipleRegistersFunction,
                isBroadcast: false,
                "FC23 Read/Write Multiple Registers")
            .ConfigureAwait(false);

        // The FC23 reply has the same layout as an FC03 reply and carries only the read registers,
        // so it is parsed with the read count.
        return ParseRegisterResponse(
            response,
            ReadWriteMultipleRegistersFunction,
            readRegisterCount);
    }

    /// <summary>
    /// FC43/MEI 14 — Modbus Device Identification.
    /// </summary>
    public async Task<ModbusDeviceIdentification> ReadDeviceIdentificationAsync(
        byte slaveAddress,
        byte readDeviceIdCode,
        byte objectId)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);

        // Read Device ID codes 1 to 4 are accepted; the reply must echo the same code or
        // ParseDeviceIdentification rejects it.
        if (readDeviceIdCode is < 0x01 or > 0x04)
        {
            throw new ArgumentOutOfRangeException(
                nameof(readDeviceIdCode),
                "Read Device ID code must be between 1 and 4.");
        }

        // The body is the MEI type, the requested code and the first object ID;
        // ReadDeviceIdentificationResponse reads the object list of variable length.
        byte[] body = { ReadDeviceIdentificationMei, readDeviceIdCode, objectId };
        byte[] request = CreateFrame(slaveAddress, EncapsulatedInterfaceFunction, body);
        byte[] response = await ExecuteRequestAsync(
                request,
                EncapsulatedInterfaceFunction,
                isBroadcast: false,
                "FC43/14 Read Device Identification")
            .ConfigureAwait(false);

        return ParseDeviceIdentification(response, readDeviceIdCode);
    }

    /// <summary>
    /// Opens a fresh service session, reads the lifetime, live and directory datasets, then reads a
    /// record only for each occupied fault slot. Progress moves through 10, 24 and 34, spreads the
    /// fault reads over 34 to 94, and ends at 100.
    /// </summary>
    public async Task<ServiceDiagnosticArchive> ReadServiceDiagnosticArchiveAsync(
        byte slaveAddress,
        IProgress<int>? progress)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);

        // Each call has its own session, so the sequence number starts at 0 and the first dataset
        // chunk goes out with sequence 1.
        ServiceSession session = await OpenServiceSessionAsync(slaveAddress)
            .ConfigureAwait(false);
        ReportProgress(progress, 10);

        ushort[] lifetimeWords = await ReadServiceDatasetAsync(
                slaveAddress,
                session,
                ServiceLifetimeDataset,
                ServiceLifetimeWordCount)
            .ConfigureAwait(false);
        ReportProgress(progress, 24);

        ushort[] liveWords = await ReadServiceDatasetAsync(
                slaveAddress,
                session,
                ServiceLiveDataset,
                ServiceLiveWordCount)
            .ConfigureAwait(false);
        ReportProgress(progress, 34);

        ushort[] directoryWords = await ReadServiceDatasetAsync(
                slaveAddress,
                session,
                ServiceFaultDirectoryDataset,
                ServiceFaultDirectoryWordCount)
            .ConfigureAwait(false);

        List<ServiceFaultRecord> faults = new List<ServiceFaultRecord>();
        int validFaultCount = 0;
        // The first pass only counts occupied slots, so that progress can be split evenly across
        // the fault reads in the second pass.
        for (int slot = 0; slot < ServiceFaultSlotCount; slot++)
        {
            // Slot n's occupied flag sits at word 2 + n × 4, so slot 3 is tested at word 14.
            if (directoryWords[2 + (slot * 4)] != 0)
            {
                validFaultCount++;
            }
        }

        int completedFaults = 0;
        for (int slot = 0; slot < ServiceFaultSlotCount; slot++)
        {
            if (directoryWords[2 + (slot * 4)] == 0)
            {
                continue;
            }

            // A slot is read as its own dataset, with 0x20 plus the slot index, as one 128-word
            // record in three chunks.
            ushort[] faultWords = await ReadServiceDatasetAsync(
                    slaveAddress,
                    session,
                    (byte)(ServiceFaultDatasetFirst + slot),
                    ServiceFaultWordCount)
                .ConfigureAwait(false);
            faults.Add(ParseServiceFault(faultWords, slot));
            completedFaults++;
            // With 3 occupied slots, the progress values after each fault record are 34 + 20 = 54,
            // then 74, then 94.
            ReportProgress(progress, 34 + (validFaultCount == 0
                ? 60
                : (completedFaults * 60 / validFaultCount)));
        }

        // Comparing right against left puts the record with the highest Sequence first.
        faults.Sort((left, right) => right.Sequence.CompareTo(left.Sequence));
        ReportProgress(progress, 100);

        // Device IDs and capabilities come from the HELLO reply of this session, not from a
        // dataset.
        return new ServiceDiagnosticArchive
        {
            DeviceId0 = session.DeviceId0,
            DeviceId1 = session.DeviceId1,
            DeviceId2 = session.DeviceId2,
            Capabilities = session.Capabilities,
            Lifetime = ParseServiceLifetime(lifetimeWords),
            Live = ParseServiceLive(liveWords),
            Faults = faults
        };
    }

    /// <summary>
    /// Returns the new archive generation once the drive reports status 0 with a generation one
    /// above the value read before the clear. Status 9 means the drive is still working, and any
    /// other nonzero status throws. A CRC mismatch on a reply switches to
    /// ConfirmClearByArchiveGenerationAsync.
    /// </summary>
    public async Task<uint> ClearServiceDiagnosticArchiveAsync(
        byte slaveAddress,
        IProgress<int>? progress)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);

        ServiceSession session = await OpenServiceSessionAsync(slaveAddress)
            .ConfigureAwait(false);
        // The clear is refused without sending a CLEAR command when the HELLO capabilities lack
        // bit 0x0040.
        if ((session.Capabilities & ServiceClearArchiveCapability) == 0)
        {
            throw new ServiceDiagnosticsException(
                0x01,
                "This drive firmware does not support secure archive clearing.");
        }

        ushort[] liveBefore = await ReadServiceDatasetAsync(
                slaveAddress,
                session,
                ServiceLiveDataset,
                ServiceLiveWordCount)
            .ConfigureAwait(false);
        // The generation from before the clear is read over the same session and is the reference
        // for judging the clear.
        uint archiveGenerationBefore = ParseServiceLive(liveBefore).ArchiveGeneration;
        // The addition is unchecked, so the expected value wraps: 41 becomes 42 and 0xFFFFFFFF
        // becomes 0.
        uint expectedGeneration = unchecked(archiveGenerationBefore + 1u);
        ReportProgress(progress, 10);

        try
        {
            ServiceClearReply reply = await SendServiceClearCommandAsync(
                    slaveAddress,
                    session,
                    ServiceClearRequestConfirmation)
                .ConfigureAwait(false);

            // EnsureServiceStatus throws for every nonzero status, so only statuses other than 0
            // and 9 are passed to it.
            if (reply.Status is not 0 and not 9)
            {
                EnsureServiceStatus(reply.Status);
            }

            // Each pass first judges the current reply, so the first CLEAR reply counts before any
            // polling. Up to 40 status polls follow, each after a 75 ms delay, reporting progress
            // 15 to 93.
            for (int attempt = 0; attempt <= 40; attempt++)
            {
                if (reply.Status == 0)
                {
                    // A status 0 reply with any generation other than before + 1, including an
                    // unchanged one, is rejected with status 0x08.
                    if (reply.Generation != expectedGeneration)
                    {
                        throw new ServiceDiagnosticsException(
                            0x08,
                            $"The clear response Clear Marker does not match the expected generation; the result is rejected.");
                    }

                    ReportProgress(progress, 100);
                    return reply.Generation;
                }

                if (attempt == 40)
                {
                    break;
                }

                await Task.Delay(75).ConfigureAwait(false);
                ReportProgress(progress, 15 + attempt * 2);
                reply = await SendServiceClearCommandAsync(
                        slaveAddress,
                        session,
                        ServiceClearStatusConfirmation)
                    .ConfigureAwait(false);
                if (reply.Status is not 0 and not 9)
                {
                    EnsureServiceStatus(reply.Status);
                }
            }
        }
        catch (ModbusCommunicationException exception)
            when (IsCrcMismatch(exception))
        {
            // Reached when the CLEAR reply or a poll reply fails its CRC check, so the outcome is
            // unknown. Other communication failures propagate unchanged. The clear is accepted
            // only if a new session later reads the expected generation.
            bool archiveCleared = await ConfirmClearByArchiveGenerationAsync(
                    slaveAddress,
                    expectedGeneration,
                    progress)
                .ConfigureAwait(false);
            if (archiveCleared)
            {
                ReportProgress(progress, 100);
                return expectedGeneration;
            }

            // Keeps the CRC message as the main text and the inner exception, and adds the reason
            // the clear is not accepted.
            throw new ModbusCommunicationException(
                exception.Message,
                "The CLEAR response did not have a valid CRC and a safe ArchiveGeneration increment was not confirmed; clearing is not considered successful.",
                exception);
        }

        // Reached only when 40 polls have passed without a status 0 reply.
        throw new ServiceDiagnosticsException(
            0x09,
            "Secure archive clearing timed out. Check communication and memory status before trying again.");
    }

    /// <summary>
    /// Makes up to 20 attempts, waiting 100 ms before each. Each attempt opens a new session and
    /// reads the live dataset; communication and service errors are swallowed so the next attempt
    /// runs. Progress goes 20, 24, 28 and up, capped at 95.
    /// </summary>
    private async Task<bool> ConfirmClearByArchiveGenerationAsync(
        byte slaveAddress,
        uint expectedGeneration,
        IProgress<int>? progress)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(100).ConfigureAwait(false);
            ReportProgress(progress, Math.Min(95, 20 + attempt * 4));
            try
            {
                ServiceSession session = await OpenServiceSessionAsync(slaveAddress)
                    .ConfigureAwait(false);
                ushort[] words = await ReadServiceDatasetAsync(
                        slaveAddress,
                        session,
                        ServiceLiveDataset,
                        ServiceLiveWordCount)
                    .ConfigureAwait(false);
                // True only when the generation equals exactly the expected value.
                if (ParseServiceLive(words).ArchiveGeneration == expectedGeneration)
                {
                    return true;
                }
            }
            catch (ModbusCommunicationException)
            {
            }
            catch (ServiceDiagnosticsException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// The check depends on the text that ValidateResponseEnvelope puts at the start of its CRC
    /// error message. If that text changes, CRC failures during a clear are no longer routed to
    /// confirmation.
    /// </summary>
    private static bool IsCrcMismatch(ModbusCommunicationException exception)
    {
        return exception is not null
            && exception.Message is not null
            && exception.Message.StartsWith(
                "CRC mismatch.",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// HELLO sends a random client nonce and receives the drive nonce, device IDs, boot count and a
    /// MAC over them. AUTH returns the application's MAC and receives a session ID with its own
    /// MAC. Both session keys are derived only after all three MACs agree.
    /// </summary>
    private async Task<ServiceSession> OpenServiceSessionAsync(byte slaveAddress)
    {
        ServiceSession session = new()
        {
            ClientNonce = CreateRandomUInt32()
        };

        // The HELLO body is 5 bytes: the command, then the client nonce high byte first.
        byte[] helloBody = new byte[5];
        helloBody[0] = ServiceHelloCommand;
        PutUInt32(helloBody, 1, session.ClientNonce);
        byte[] helloFrame = CreateFrame(slaveAddress, ServiceDiagnosticsFunction, helloBody);
        byte[] helloResponse = await ExecuteRequestAsync(
                helloFrame,
                ServiceDiagnosticsFunction,
                isBroadcast: false,
                "Private service archive • HELLO")
            .ConfigureAwait(false);
        // The 37-byte payload spans frame indices 3..39: command, status, version, capabilities
        // (6), echoed nonce (8), drive nonce (12), three device IDs (16, 20, 24), boot count (28)
        // and MAC (32..39). The CRC follows.
        EnsureServicePayload(helloResponse, ServiceHelloCommand, 37);
        session.Capabilities = GetUInt16(helloResponse, 6);
        uint echoedClientNonce = GetUInt32(helloResponse, 8);
        session.DriveNonce = GetUInt32(helloResponse, 12);
        session.DeviceId0 = GetUInt32(helloResponse, 16);
        session.DeviceId1 = GetUInt32(helloResponse, 20);
        session.DeviceId2 = GetUInt32(helloResponse, 24);
        session.BootCount = GetUInt32(helloResponse, 28);
        // The nonce echo ties the reply to this HELLO, so a stale or foreign reply fails here.
        if (helloResponse[5] != ServiceProtocolVersion
            || echoedClientNonce != session.ClientNonce)
        {
            throw CreateMalformedResponseException("The private service challenge is inconsistent.");
        }

        // The expected drive MAC covers 28 bytes: label, both nonces, three device IDs and boot
        // count. A mismatch means the drive does not hold the same base key.
        ulong expectedHelloMac = SipHash24(
            BuildServiceAuthenticationData(session, ServiceDriveHelloLabel, includeSession: false),
            GetServiceBaseKey0(),
            GetServiceBaseKey1());
        if (GetUInt64(helloResponse, 32) != expectedHelloMac)
        {
            throw new ServiceDiagnosticsException(
                0x03,
                "Service firmware identity could not be verified; the controller firmware and application do not share the same key.");
        }
        // The status byte is acted on only after the MAC matches. A bad MAC is therefore reported
        // as the identity error even when the status is nonzero.
        EnsureServiceStatus(helloResponse[4]);

        // The application's proof uses the same session fields under a different label, so it
        // cannot be copied from the drive's HELLO MAC.
        ulong authenticationMac = SipHash24(
            BuildServiceAuthenticationData(session, ServiceAppAuthenticationLabel, includeSession: false),
            GetServiceBaseKey0(),
            GetServiceBaseKey1());
        // The AUTH body is 17 bytes: the command, client nonce, drive nonce and 8-byte MAC, all
        // high byte first.
        byte[] authenticationBody = new byte[17];
        authenticationBody[0] = ServiceAuthenticateCommand;
        PutUInt32(authenticationBody, 1, session.ClientNonce);
        PutUInt32(authenticationBody, 5, session.DriveNonce);
        PutUInt64(authenticationBody, 9, authenticationMac);
        byte[] authenticationFrame = CreateFrame(
            slaveAddress,
            ServiceDiagnosticsFunction,
            authenticationBody);
        byte[] authenticationResponse = await ExecuteRequestAsync(
                authenticationFrame,
                ServiceDiagnosticsFunction,
                isBroadcast: false,
                "Private service archive • AUTH")
            .ConfigureAwait(false);
        // The AUTH payload is 16 bytes; the code reads the status at index 4, the session ID at
        // 5..8 and the MAC at 11..18.
        EnsureServicePayload(authenticationResponse, ServiceAuthenticateCommand, 16);
        EnsureServiceStatus(authenticationResponse[4]);

        session.SessionId = GetUInt32(authenticationResponse, 5);
        // The session MAC adds the session ID as a 32nd byte, binding the ID to this handshake's
        // nonces.
        ulong expectedSessionMac = SipHash24(
            BuildServiceAuthenticationData(session, ServiceSessionLabel, includeSession: true),
            GetServiceBaseKey0(),
            GetServiceBaseKey1());
        if (GetUInt64(authenticationResponse, 11) != expectedSessionMac)
        {
            throw new ServiceDiagnosticsException(0x03, "The session creation response is invalid.");
        }

        // Keys are set only after every check above has passed, so no dataset request is sent with
        // unverified keys.
        DeriveServiceSessionKeys(session);
        return session;
    }

    /// <summary>
    /// Requests the dataset in chunks of up to 48 words, and for each chunk checks the echoed
    /// fields and the MAC before decrypting. For 128 words the chunks are (start 0, count 48), (48,
    /// 48) and (96, 32).
    /// </summary>
    private async Task<ushort[]> ReadServiceDatasetAsync(
        byte slaveAddress,
        ServiceSession session,
        byte dataset,
        int wordCount)
    {
        ushort[] result = new ushort[wordCount];
        int start = 0;
        while (start < wordCount)
        {
            int count = Math.Min(ServiceMaximumReadWordCount, wordCount - start);
            // The sequence number wraps from 65535 to 0 and is advanced before every request,
            // including retries through later calls.
            session.Sequence = unchecked((ushort)(session.Sequence + 1));
            // The body is 19 bytes: command, session ID (1..4), sequence (5..6), dataset (7),
            // start word (8..9), word count (10) and SipHash MAC over bytes 0..10 (11..18).
            byte[] body = new byte[19];
            body[0] = ServiceReadCommand;
            PutUInt32(body, 1, session.SessionId);
            PutUInt16(body, 5, session.Sequence);
            body[7] = dataset;
            PutUInt16(body, 8, (ushort)start);
            body[10] = (byte)count;
            ulong requestMac = SipHash24(
                GetBytes(body, 0, 11),
                session.SessionKey0,
                session.SessionKey1);
            PutUInt64(body, 11, requestMac);
            byte[] frame = CreateFrame(slaveAddress, ServiceDiagnosticsFunction, body);
            byte[] response = await ExecuteRequestAsync(
                    frame,
                    ServiceDiagnosticsFunction,
                    isBroadcast: false,
                    $"Private service archive • dataset 0x{dataset:X2} [{start}..{start + count - 1}]")
                .ConfigureAwait(false);
            // The payload is 16 + 2 × count bytes: command, status, sequence, dataset, start,
            // count, ciphertext, and then the 8-byte MAC. For 48 words that is 112 bytes, within
            // the 250 that ReadResponse accepts.
            EnsureServicePayload(response, ServiceReadCommand, 16 + (count * 2));
            EnsureServiceStatus(response[4]);
            // Every echoed field must match the request, so a reply to an earlier sequence number
            // or another range is rejected.
            if (GetUInt16(response, 5) != session.Sequence
                || response[7] != dataset
                || GetUInt16(response, 8) != start
                || response[10] != count)
            {
                throw CreateMalformedResponseException("The private service dataset response does not match its request.");
            }

            int encryptedLength = count * 2;
            int mac0Offset = 11 + encryptedLength;
            // The MAC covers frame bytes 3 through 10 + 2 × count, from the command through the
            // ciphertext, and is checked before any decryption.
            ulong responseMac = SipHash24(
                GetBytes(response, 3, 8 + encryptedLength),
                session.SessionKey0,
                session.SessionKey1);
            if (GetUInt64(response, mac0Offset) != responseMac)
            {
                throw new ServiceDiagnosticsException(
                    0x03,
                    "The integrity of the encrypted packet could not be verified; the data will not be displayed.");
            }

            // Copies only the ciphertext; CryptServicePayload then applies the keystream in place,
            // turning the copy into plaintext.
            byte[] plain = GetBytes(response, 11, encryptedLength);
            CryptServicePayload(
                plain,
                session,
                session.Sequence,
                dataset,
                (ushort)start);
            // Plaintext words are high byte first and land at their absolute position, start +
            // index, in the result.
            for (int index = 0; index < count; index++)
            {
                result[start + index] = GetUInt16(plain, index * 2);
            }

            start += count;
        }

        return result;
    }

    /// <summary>
    /// Sends a MAC-protected CLEAR or CLEAR STATUS with the next sequence number. The reply carries
    /// a status and a 32-bit generation; its status is returned rather than checked, because the
    /// caller treats 9 as still running.
    /// </summary>
    private async Task<ServiceClearReply> SendServiceClearCommandAsync(
        byte slaveAddress,
        ServiceSession session,
        uint confirmation)
    {
        session.Sequence = unchecked((ushort)(session.Sequence + 1));
        // The body is 19 bytes: command, session ID, sequence, confirmation word at 7..10, and MAC
        // over bytes 0..10 at 11..18.
        byte[] body = new byte[19];
        body[0] = ServiceClearCommand;
        PutUInt32(body, 1, session.SessionId);
        PutUInt16(body, 5, session.Sequence);
        PutUInt32(body, 7, confirmation);
        ulong requestMac = SipHash24(
            GetBytes(body, 0, 11),
            session.SessionKey0,
            session.SessionKey1);
        PutUInt64(body, 11, requestMac);
        byte[] frame = CreateFrame(slaveAddress, ServiceDiagnosticsFunction, body);
        byte[] response = await ExecuteRequestAsync(
                frame,
                ServiceDiagnosticsFunction,
                isBroadcast: false,
                confirmation == ServiceClearRequestConfirmation
                    ? "Private service archive • CLEAR"
                    : "Private service archive • CLEAR STATUS")
            .ConfigureAwait(false);
        // A 7-byte reply with a nonzero status still throws inside EnsureServicePayload; a full
        // 21-byte reply is checked for length here and for status by the caller.
        EnsureServicePayload(response, ServiceClearCommand, 16);
        if (GetUInt16(response, 5) != session.Sequence)
        {
            throw CreateMalformedResponseException("The secure clear response sequence is invalid.");
        }

        // The reply MAC covers frame bytes 3..10: command, status, sequence and generation.
        ulong responseMac = SipHash24(
            GetBytes(response, 3, 8),
            session.SessionKey0,
            session.SessionKey1);
        if (GetUInt64(response, 11) != responseMac)
        {
            throw new ServiceDiagnosticsException(
                0x03,
                "The integrity of the encrypted clear response could not be verified; the result is rejected.");
        }

        return new ServiceClearReply
        {
            Status = response[4],
            Generation = GetUInt32(response, 7)
        };
    }

    /// <summary>
    /// Accepts only 96 words with the lifetime magic, ServiceDataVersion and a word CRC over words
    /// 0..94 stored in word 95. Counters of 32 bits are stored low word first, so words 6 and 7 of
    /// 0x1234 and 0x0001 give a PowerSeconds of 0x00011234.
    /// </summary>
    private static ServiceLifetimeSummary ParseServiceLifetime(ushort[] words)
    {
        if (words is null
            || words.Length != ServiceLifetimeWordCount
            || words[0] != ServiceLifetimeMagic
            || words[1] != ServiceDataVersion
            || words[95] != CalculateServiceWordCrc(words, 95))
        {
            throw CreateMalformedResponseException("The lifetime archive header or CRC is invalid.");
        }

        // Layout: 32-bit counters in words 2..27 and 32..33, reset counts in 28..31, 18 fault
        // counts in 34..51, maximum values in 52..57, stress timers in 58..75, load bins in
        // 76..85, temperature bins in 86..93 and the hardware word in 94. A stored 0xFFFF for
        // minimum run DC bus is reported as 0.
        ServiceLifetimeSummary summary = new()
        {
            Sequence = GetUInt32(words, 2),
            BootCount = GetUInt32(words, 4),
            PowerSeconds = GetUInt32(words, 6),
            RunSeconds = GetUInt32(words, 8),
            StartCount = GetUInt32(words, 10),
            StopCount = GetUInt32(words, 12),
            ForwardSeconds = GetUInt32(words, 14),
            ReverseSeconds = GetUInt32(words, 16),
            FanSeconds = GetUInt32(words, 18),
            DcBrakeSeconds = GetUInt32(words, 20),
            DcBrakeCount = GetUInt32(words, 22),
            SpeedSearchCount = GetUInt32(words, 24),
            AutoTuneCount = GetUInt32(words, 26),
            WatchdogResetCount = words[28],
            BrownoutOrPowerResetCount = words[29],
            SoftwareResetCount = words[30],
            OtherResetCount = words[31],
            FaultTotal = GetUInt32(words, 32),
            FaultCounts = new ushort[18],
            MaxDcBus = words[52],
            MinRunDcBus = words[53] == ushort.MaxValue ? (ushort)0 : words[53],
            MaxCurrentX10 = words[54],
            MaxTemperatureX10 = unchecked((short)words[55]),
            MaxFrequencyX10 = words[56],
            MaxSwitchingFrequencyX100 = words[57],
            BusSagSeconds = GetUInt32(words, 58),
            BusRippleSeconds = GetUInt32(words, 60),
            Current107Seconds = GetUInt32(words, 62),
            Current150Seconds = GetUInt32(words, 64),
            Current180Seconds = GetUInt32(words, 66),
            Hot70Seconds = GetUInt32(words, 68),
            Hot85Seconds = GetUInt32(words, 70),
            LowFrequencyHighLoadSeconds = GetUInt32(words, 72),
            RegenerationStressSeconds = GetUInt32(words, 74),
            LoadBinSeconds = new uint[5],
            TemperatureBinSeconds = new uint[4],
            HardwareWord = words[94]
        };

        // Fault counter n comes from word 34 + n, so the last of the 18 counters is word 51.
        for (int index = 0; index < summary.FaultCounts.Length; index++)
        {
            summary.FaultCounts[index] = words[34 + index];
        }

        // Each load bin is a 32-bit pair, low word first, starting at word 76; bin 4 uses words 84
        // and 85.
        for (int index = 0; index < summary.LoadBinSeconds.Length; index++)
        {
            summary.LoadBinSeconds[index] = GetUInt32(words, 76 + index * 2);
        }

        // Temperature bins use pairs starting at word 86, so bin 3 ends at word 93, just before
        // the hardware word.
        for (int index = 0; index < summary.TemperatureBinSeconds.Length; index++)
        {
            summary.TemperatureBinSeconds[index] = GetUInt32(words, 86 + index * 2);
        }

        return summary;
    }

    /// <summary>
    /// The live dataset has no magic and no CRC; only the length and the version in word 0 are
    /// checked. ArchiveGeneration is taken from words 29 and 30, low word first.
    /// </summary>
    private static ServiceLiveSummary ParseServiceLive(ushort[] words)
    {
        if (words is null || words.Length != ServiceLiveWordCount || words[0] != ServiceDataVersion)
        {
            throw CreateMalformedResponseException("The live service dataset is invalid.");
        }

        return new ServiceLiveSummary
        {
            StatusWord = words[1],
            FaultCode = words[2],
            HardwareWord = words[3],
            DcBus = words[4],
            CurrentX10 = words[5],
            TemperatureX10 = unchecked((short)words[6]),
            FrequencyX10 = words[7],
            DcBusMean = words[8],
            DcBusPeakToPeak = words[9],
            CurrentMeanX10 = words[10],
            CurrentPeakToPeakX10 = words[11],
            ModulationX1000 = words[12],
            SwitchingFrequencyX100 = words[13],
            SessionRunSeconds = GetUInt32(words, 14),
            SessionMaxDcBus = words[16],
            SessionMinDcBus = words[17],
            SessionMaxCurrentX10 = words[18],
            SessionMaxTemperatureX10 = unchecked((short)words[19]),
            NearOverCurrentEvents = words[20],
            SagEvents = words[21],
            RippleEvents = words[22],
            BusMessages = words[23],
            BusErrors = words[24],
            ModbusExceptions = words[25],
            CharacterOverruns = words[26],
            DriveConfigurationWord = words[27],
            SessionAverageCurrentX10 = words[28],
            ArchiveGeneration = GetUInt32(words, 29)
        };
    }

    /// <summary>
    /// Accepts only 128-word records with the fault magic, the version and a word CRC over words
    /// 0..126 stored in word 127. Up to 12 pre-fault snapshots of 8 words each follow word 30.
    /// </summary>
    private static ServiceFaultRecord ParseServiceFault(ushort[] words, int slot)
    {
        if (words is null
            || words.Length != ServiceFaultWordCount
            || words[0] != ServiceFaultMagic
            || words[1] != ServiceDataVersion
            || words[127] != CalculateServiceWordCrc(words, 127))
        {
            throw CreateMalformedResponseException("A fault archive record header or CRC is invalid.");
        }

        // The snapshot count in word 30 is capped at 12, the number that fits in words 31..126; a
        // stored 200 is read as 12.
        int snapshotCount = Math.Min(12, (int)words[30]);
        List<ServiceFaultSnapshot> snapshots = new(snapshotCount);
        for (int index = 0; index < snapshotCount; index++)
        {
            // Snapshot i starts at word 31 + 8i, so snapshot 11 occupies words 119..126.
            int offset = 31 + index * 8;
            // SecondsBeforeFault counts back from the fault: with 3 snapshots, the values are −3,
            // −2 and −1, the last being closest.
            snapshots.Add(new ServiceFaultSnapshot
            {
                SecondsBeforeFault = -(snapshotCount - index),
                DcBusMean = words[offset],
                DcBusMin = words[offset + 1],
                DcBusMax = words[offset + 2],
                CurrentMeanX10 = words[offset + 3],
                CurrentMaxX10 = words[offset + 4],
                TemperatureX10 = unchecked((short)words[offset + 5]),
                FrequencyX10 = words[offset + 6],
                DcBusPeakToPeak = words[offset + 7]
            });
        }

        return new ServiceFaultRecord
        {
            Slot = slot,
            Sequence = GetUInt32(words, 2),
            FaultCode = words[4],
            HardwareWord = words[5],
            PowerSeconds = GetUInt32(words, 6),
            RunSeconds = GetUInt32(words, 8),
            UptimeSeconds = GetUInt32(words, 10),
            StatusWord = words[12],
            DriveConfigurationWord = words[13],
            DcBus = words[14],
            CurrentX10 = words[15],
            TemperatureX10 = unchecked((short)words[16]),
            FrequencyX10 = words[17],
            ModulationX1000 = words[18],
            SwitchingFrequencyX100 = words[19],
            SecondDcMin = words[20],
            SecondDcMax = words[21],
            SecondDcMean = words[22],
            SecondDcPeakToPeak = words[23],
            SecondCurrentMinX10 = words[24],
            SecondCurrentMaxX10 = words[25],
            SecondCurrentMeanX10 = words[26],
            SecondCurrentPeakToPeakX10 = words[27],
            RollingDcPeakToPeakMax = words[28],
            RollingCurrentMaxX10 = words[29],
            Snapshots = snapshots
        };
    }

    /// <summary>
    /// Lays the fields out high byte first as label, client nonce, drive nonce, three device IDs
    /// and boot count, giving 28 bytes, plus the session ID for 32 bytes when requested.
    /// </summary>
    private static byte[] BuildServiceAuthenticationData(
        ServiceSession session,
        uint label,
        bool includeSession)
    {
        byte[] destination = new byte[includeSession ? 32 : 28];
        PutUInt32(destination, 0, label);
        PutUInt32(destination, 4, session.ClientNonce);
        PutUInt32(destination, 8, session.DriveNonce);
        PutUInt32(destination, 12, session.DeviceId0);
        PutUInt32(destination, 16, session.DeviceId1);
        PutUInt32(destination, 20, session.DeviceId2);
        PutUInt32(destination, 24, session.BootCount);
        if (includeSession)
        {
            PutUInt32(destination, 28, session.SessionId);
        }

        return destination;
    }

    /// <summary>
    /// Both halves use the 32-byte data that includes the session ID, under the derivation label
    /// and that label + 1. Every new session ID therefore gives new keys, even with the same base
    /// key.
    /// </summary>
    private static void DeriveServiceSessionKeys(ServiceSession session)
    {
        session.SessionKey0 = SipHash24(
            BuildServiceAuthenticationData(session, ServiceKeyDerivationLabel, includeSession: true),
            GetServiceBaseKey0(),
            GetServiceBaseKey1());
        session.SessionKey1 = SipHash24(
            BuildServiceAuthenticationData(session, ServiceKeyDerivationLabel + 1u, includeSession: true),
            GetServiceBaseKey0(),
            GetServiceBaseKey1());
    }

    /// <summary>
    /// ServiceKey0 is the high 32 bits and ServiceKey1 the low 32 bits of the first key half.
    /// </summary>
    private static ulong GetServiceBaseKey0()
    {
        return ((ulong)ServiceKey0 << 32) | ServiceKey1;
    }

    private static ulong GetServiceBaseKey1()
    {
        return ((ulong)ServiceKey2 << 32) | ServiceKey3;
    }

    /// <summary>
    /// Reads 4 bytes from the system cryptographic generator as a big-endian value; a zero result
    /// is replaced by a fixed nonzero constant, so the nonce is never 0.
    /// </summary>
    private static uint CreateRandomUInt32()
    {
        byte[] bytes = new byte[4];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }

        uint value = GetUInt32(bytes, 0);
        return value == 0 ? 0x7F4A7C15u : value;
    }

    /// <summary>
    /// Callers pass shifts of 13 to 32, so both shift amounts lie between 1 and 63.
    /// </summary>
    private static ulong RotateLeft64(ulong value, int bits)
    {
        return (value << bits) | (value >> (64 - bits));
    }

    /// <summary>
    /// One SipHash round of add, rotate and XOR steps on the four state words; the additions wrap
    /// because the file does not enable checked arithmetic.
    /// </summary>
    private static void SipRound(ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3)
    {
        v0 += v1;
        v1 = RotateLeft64(v1, 13);
        v1 ^= v0;
        v0 = RotateLeft64(v0, 32);
        v2 += v3;
        v3 = RotateLeft64(v3, 16);
        v3 ^= v2;
        v0 += v3;
        v3 = RotateLeft64(v3, 21);
        v3 ^= v0;
        v2 += v1;
        v1 = RotateLeft64(v1, 17);
        v1 ^= v2;
        v2 = RotateLeft64(v2, 32);
    }

    /// <summary>
    /// SipHash-2-4: the key halves are XORed into the standard initialization constants, each
    /// 8-byte block is read little-endian and mixed with two rounds, and finalization uses four
    /// rounds. The MAC is then written and compared high byte first through PutUInt64 and
    /// GetUInt64.
    /// </summary>
    private static ulong SipHash24(byte[] data, ulong key0, ulong key1)
    {
        ulong v0 = 0x736F6D6570736575UL ^ key0;
        ulong v1 = 0x646F72616E646F6DUL ^ key1;
        ulong v2 = 0x6C7967656E657261UL ^ key0;
        ulong v3 = 0x7465646279746573UL ^ key1;
        int offset = 0;

        while (data.Length - offset >= 8)
        {
            ulong block = LoadUInt64LittleEndian(data, offset);
            v3 ^= block;
            SipRound(ref v0, ref v1, ref v2, ref v3);
            SipRound(ref v0, ref v1, ref v2, ref v3);
            v0 ^= block;
            offset += 8;
        }

        // The last block holds the leftover bytes in its low bytes and the input length modulo 256
        // in the top byte. An 11-byte request gives one full block and a tail of 3 bytes with a
        // top byte of 0x0B.
        ulong tail = ((ulong)data.Length) << 56;
        int tailByteIndex = 0;
        while (offset < data.Length)
        {
            tail |= ((ulong)data[offset++]) << (tailByteIndex * 8);
            tailByteIndex++;
        }

        v3 ^= tail;
        SipRound(ref v0, ref v1, ref v2, ref v3);
        SipRound(ref v0, ref v1, ref v2, ref v3);
        v0 ^= tail;
        // XORing 0xFF into v2 marks the start of finalization, as SipHash requires.
        v2 ^= 0xFF;
        SipRound(ref v0, ref v1, ref v2, ref v3);
        SipRound(ref v0, ref v1, ref v2, ref v3);
        SipRound(ref v0, ref v1, ref v2, ref v3);
        SipRound(ref v0, ref v1, ref v2, ref v3);
        return v0 ^ v1 ^ v2 ^ v3;
    }

    private static ulong LoadUInt64LittleEndian(byte[] data, int index)
    {
        ulong value = 0;
        for (int i = 0; i < 8; i++)
        {
            value |= ((ulong)data[index + i]) << (i * 8);
        }

        return value;
    }

    /// <summary>
    /// Standard XTEA encryption for 32 cycles with the usual delta. The key words are taken high
    /// half first from each session key, and only this encrypt direction is needed because the
    /// cipher only produces keystream.
    /// </summary>
    private static void XteaEncrypt(
        ref uint value0,
        ref uint value1,
        ulong sessionKey0,
        ulong sessionKey1)
    {
        uint[] key =
        {
            unchecked((uint)(sessionKey0 >> 32)),
            unchecked((uint)sessionKey0),
            unchecked((uint)(sessionKey1 >> 32)),
            unchecked((uint)sessionKey1)
        };

        uint sum = 0;
        const uint delta = 0x9E3779B9;
        for (int round = 0; round < 32; round++)
        {
            value0 += ((value1 << 4 ^ value1 >> 5) + value1)
                ^ (sum + key[sum & 3]);
            sum += delta;
            value1 += ((value0 << 4 ^ value0 >> 5) + value0)
                ^ (sum + key[(sum >> 11) & 3]);
        }
    }

    /// <summary>
    /// Builds one 8-byte counter block per block number from the session ID, sequence, dataset,
    /// start and block number. Each block is encrypted with XTEA and the result XORed over the
    /// data, so the same call decrypts. A 34-word chunk of 68 bytes uses blocks 0..8, with only 4
    /// bytes of the last one.
    /// </summary>
    private static void CryptServicePayload(
        byte[] data,
        ServiceSession session,
        ushort sequence,
        byte dataset,
        ushort start)
    {
        int destinationIndex = 0;
        ushort blockNumber = 0;
        while (destinationIndex < data.Length)
        {
            // Sequence, dataset and block number sit in separate bit ranges of the first word, so
            // two chunks of one session never share a counter while the sequence has not wrapped.
            uint value0 = session.SessionId
                ^ (((uint)sequence) << 16)
                ^ (((uint)dataset) << 8)
                ^ blockNumber;
            uint value1 = (((uint)start) << 16)
                ^ 0x53444931u
                ^ (unchecked(blockNumber * 0x9E3779B9u));
            XteaEncrypt(ref value0, ref value1, session.SessionKey0, session.SessionKey1);

            byte[] keystream = new byte[8];
            PutUInt32(keystream, 0, value0);
            PutUInt32(keystream, 4, value1);
            for (int i = 0; i < keystream.Length && destinationIndex < data.Length; i++)
            {
                data[destinationIndex] ^= keystream[i];
                destinationIndex++;
            }

            blockNumber++;
        }
    }

    /// <summary>
    /// A 7-byte frame with byte count 2 and the right command is a short status reply; its status
    /// byte is raised through EnsureServiceStatus. Otherwise the frame length must equal the
    /// payload plus 5 and the byte count must equal the payload.
    /// </summary>
    private static void EnsureServicePayload(byte[] response, byte command, int expectedPayloadLength)
    {
        if (response is not null && response.Length == 7 && response[2] == 0x02 && response[3] == command)
        {
            EnsureServiceStatus(response[4]);
        }

        if (response is null
            || response.Length != expectedPayloadLength + 5
            || response[2] != expectedPayloadLength
            || response[3] != command)
        {
            throw CreateMalformedResponseException("The private service response has an invalid command or length.");
        }
    }

    /// <summary>
    /// Returns only for status 0; every other value throws ServiceDiagnosticsException with the
    /// status code, and an unknown value gets a generic message.
    /// </summary>
    private static void EnsureServiceStatus(byte status)
    {
        if (status == 0)
        {
            return;
        }

        string message = status switch
        {
            0x01 => "The service request structure is invalid.",
            0x02 => "Service access is temporarily locked. Wait five seconds.",
            0x03 => "Service panel authentication was rejected.",
            0x04 => "The service session has expired. Read the archive again.",
            0x05 => "The encrypted packet sequence is invalid.",
            0x06 => "The requested range is not present in the archive.",
            0x07 => "To protect motor control, the archive can only be read in STOP mode.",
            0x08 => "Archive clearing in EEPROM could not be verified; the data is not considered cleared.",
            0x09 => "The service operation is still in progress.",
            _ => "The service panel returned an unknown status."
        };
        throw new ServiceDiagnosticsException(status, message);
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021, initial value 0xFFFF, shifting from the top bit and with no
    /// final XOR. Each word is fed high byte first, over the first wordCount words only.
    /// </summary>
    private static ushort CalculateServiceWordCrc(ushort[] words, int wordCount)
    {
        ushort crc = 0xFFFF;
        for (int index = 0; index < wordCount; index++)
        {
            byte high = unchecked((byte)(words[index] >> 8));
            byte low = unchecked((byte)words[index]);
            crc = UpdateServiceCrc(crc, high);
            crc = UpdateServiceCrc(crc, low);
        }

        return crc;
    }

    private static ushort UpdateServiceCrc(ushort crc, byte value)
    {
        crc ^= unchecked((ushort)(value << 8));
        for (int bit = 0; bit < 8; bit++)
        {
            crc = (crc & 0x8000) != 0
                ? unchecked((ushort)((crc << 1) ^ 0x1021))
                : unchecked((ushort)(crc << 1));
        }

        return crc;
    }

    /// <summary>
    /// Clamps the value to 0..100 and ignores a null progress target; for example, 120 is reported
    /// as 100.
    /// </summary>
    private static void ReportProgress(IProgress<int>? progress, int value)
    {
        if (progress is not null)
        {
            progress.Report(Math.Max(0, Math.Min(100, value)));
        }
    }

    private static byte[] GetBytes(byte[] source, int offset, int count)
    {
        byte[] destination = new byte[count];
        Buffer.BlockCopy(source, offset, destination, 0, count);
        return destination;
    }

    /// <summary>
    /// Reads 4 bytes high byte first, the order the service frames use for 32-bit fields.
    /// </summary>
    private static uint GetUInt32(byte[] buffer, int index)
    {
        return (((uint)buffer[index]) << 24)
            | (((uint)buffer[index + 1]) << 16)
            | (((uint)buffer[index + 2]) << 8)
            | buffer[index + 3];
    }

    /// <summary>
    /// Reads 8 bytes high byte first, matching PutUInt64, so MACs written and compared by this
    /// class agree.
    /// </summary>
    private static ulong GetUInt64(byte[] buffer, int index)
    {
        ulong value = 0;
        for (int i = 0; i < 8; i++)
        {
            value = (value << 8) | buffer[index + i];
        }

        return value;
    }

    /// <summary>
    /// The word overload treats words[index] as the low half: words 5 and 1 give 0x00010005.
    /// </summary>
    private static uint GetUInt32(ushort[] words, int index)
    {
        return words[index] | (((uint)words[index + 1]) << 16);
    }

    private static void PutUInt16(byte[] buffer, int index, ushort value)
    {
        buffer[index] = GetHighByte(value);
        buffer[index + 1] = GetLowByte(value);
    }

    private static void PutUInt32(byte[] buffer, int index, uint value)
    {
        buffer[index] = unchecked((byte)(value >> 24));
        buffer[index + 1] = unchecked((byte)(value >> 16));
        buffer[index + 2] = unchecked((byte)(value >> 8));
        buffer[index + 3] = unchecked((byte)value);
    }

    private static void PutUInt64(byte[] buffer, int index, ulong value)
    {
        for (int i = 0; i < 8; i++)
        {
            buffer[index + i] = unchecked((byte)(value >> (56 - (i * 8))));
        }
    }

    /// <summary>
    /// Shared by FC03 and FC04: checks the address, a count of 1..125 and the range, then sends
    /// start and count high byte first and expects exactly twice the count in data bytes.
    /// </summary>
    private async Task<ushort[]> ReadRegistersAsync(
        byte slaveAddress,
        byte functionCode,
        ushort startAddress,
        ushort registerCount,
        string operation,
        CancellationToken cancellationToken = default)
    {
        EnsureSlaveAddress(slaveAddress, allowBroadcast: false);
        EnsureReadCount(registerCount);
        EnsureAddressRange(startAddress, registerCount);

        byte[] body =
        {
            GetHighByte(startAddress), GetLowByte(startAddress),
            GetHighByte(registerCount), GetLowByte(registerCount)
        };

        byte[] request = CreateFrame(slaveAddress, functionCode, body);
        byte[] response = await ExecuteRequestAsync(
                request,
                functionCode,
                isBroadcast: false,
                operation,
                cancellationToken)
            .ConfigureAwait(false);

        return ParseRegisterResponse(response, functionCode, registerCount);
    }

    /// <summary>
    /// The lock is awaited outside the try block, so a cancelled wait throws without a release or a
    /// trace event. Once acquired, the lock is released and a trace is raised for every outcome.
    /// </summary>
    private async Task<byte[]> ExecuteRequestAsync(
        byte[] request,
        byte expectedFunctionCode,
        bool isBroadcast,
        string operation,
        CancellationToken cancellationToken = default)
    {
        await _communicationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        Stopwatch stopwatch = Stopwatch.StartNew();
        byte[] response = Array.Empty<byte>();
        Exception? failure = null;
        SerialRtuBus bus = _bus;
        // Set only when the port was open and BeforeRequest returned, so Complete is called
        // exactly when BeforeRequest ran.
        bool exchangeAttempted = false;

        try
        {
            // The serial calls block, so they run on the thread pool; the token also cancels the
            // task if it has not started.
            response = await Task.Run(() =>
            {
                if (_port.IsOpen)
                {
                    bus.BeforeRequest(cancellationToken);
                    exchangeAttempted = true;
                }

                return ExchangeFrame(
                    request,
                    expectedFunctionCode,
                    isBroadcast,
                    cancellationToken);
            }, cancellationToken).ConfigureAwait(false);

            // A broadcast returns an empty array, so there is no envelope to check.
            if (!isBroadcast)
            {
                ValidateResponseEnvelope(response, request[0], expectedFunctionCode);
            }

            return response;
        }
        catch (Exception exception)
        {
            // Recording the exception before rethrowing lets the finally block pass a failure flag
            // to the bus object and the message to the trace.
            failure = exception;
            throw;
        }
        finally
        {
            if (exchangeAttempted)
            {
                // Envelope errors such as a bad CRC or a Modbus exception reply count as failures
                // here as well, because validation runs inside the try block.
                bus.Complete(failure is null, ResponseTimeoutMilliseconds);
            }

            stopwatch.Stop();
            // The lock is released before subscribers run, so time spent in trace handlers does
            // not hold up the next transaction.
            _communicationLock.Release();
            // After a failed exchange the trace carries an empty response; after a failed envelope
            // check it carries the bytes that were received.
            OnFrameTraced(new ModbusFrameTraceEventArgs(
                operation,
                request,
                response,
                stopwatch.Elapsed,
                isBroadcast,
                failure?.Message));
        }
    }

    /// <summary>
    /// Sends one request frame and reads the complete response using the
    /// ResponseTimeoutMilliseconds and WriteTimeoutMilliseconds settings.
    /// The port's original read and write timeouts are restored afterwards.
    /// </summary>
    private byte[] ExchangeFrame(
        byte[] request,
        byte expectedFunctionCode,
        bool isBroadcast,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Nullable, so the finally block restores only the timeouts that were actually read before
        // a failure.
        int? originalReadTimeout = null;
        int? originalWriteTimeout = null;

        try
        {
            if (!_port.IsOpen)
            {
                throw new ModbusCommunicationException(
                    "The serial port is not open.", "Connect the main application to the drive first.");
            }

            originalReadTimeout = _port.ReadTimeout;
            originalWriteTimeout = _port.WriteTimeout;
            _port.ReadTimeout = Math.Max(100, ResponseTimeoutMilliseconds);
            _port.WriteTimeout = Math.Max(100, WriteTimeoutMilliseconds);

            // Stale input is dropped before writing, so leftover bytes from an earlier frame
            // cannot be parsed as this reply.
            _port.DiscardInBuffer();
            cancellationToken.ThrowIfCancellationRequested();
            _port.Write(request, 0, request.Length);

            // A broadcast has no reply, so the method waits only until the port's output buffer is
            // empty.
            if (isBroadcast)
            {
                WaitForTransmitComplete();
                return Array.Empty<byte>();
            }

            return ReadResponse(expectedFunctionCode);
        }
        catch (TimeoutException exception) when (!FailurePolicy.IsFatal(exception))
        {
            // Covers a write timeout and the TimeoutException that ReadBytes throws when the reply
            // deadline passes or no byte arrives.
            throw new ModbusCommunicationException(
                "The drive response timed out.",
                "No response was received before the timeout. Check the slave address, baud rate, wiring and drive status.",
                exception);
        }
        catch (InvalidOperationException exception) when (!FailurePolicy.IsFatal(exception))
        {
            throw new ModbusCommunicationException(
                "The serial port is not available.",
                "The serial port is closed or disconnecting.",
                exception);
        }
        catch (ModbusCommunicationException)
        {
            // Exceptions already wrapped, such as the closed-port error or malformed-reply errors
            // from ReadResponse, pass through unchanged ahead of the later handlers.
            throw;
        }
        catch (OperationCanceledException exception)
            when (!cancellationToken.IsCancellationRequested && !FailurePolicy.IsFatal(exception))
        {
            // Only a cancellation that the caller did not request is treated as a driver abort; a
            // requested cancellation propagates as an OperationCanceledException.
            throw new ModbusCommunicationException(
                "The serial driver aborted the communication operation.",
                "Serial communication was interrupted. Check the USB/RS485 adapter and reconnect the port.",
                exception);
        }
        catch (IOException exception) when (!FailurePolicy.IsFatal(exception))
        {
            throw new ModbusCommunicationException(
                "An input/output error occurred on the serial port.",
                "Serial communication was interrupted during transmission or reception. Check the cable, USB/RS485 adapter and drive power.",
                exception);
        }
        catch (UnauthorizedAccessException exception) when (!FailurePolicy.IsFatal(exception))
        {
            throw new ModbusCommunicationException(
                "Access to the serial port was denied.",
                "The serial port is in use by another application or access to it was lost.",
                exception);
        }
        finally
        {
            // Clearing input again keeps late bytes out of the next transaction, and restoring the
            // timeouts undoes ReadBytes' per-byte changes. Errors here are logged rather than
            // thrown, so they do not replace the transaction's own result or exception.
            try
            {
                if (_port.IsOpen)
                {
                    try
                    {
                        _port.DiscardInBuffer();
                    }
                    catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
                    {
                        ApplicationErrorLog.WriteAndNotify(
                            exception,
                            "The serial receive buffer could not be cleared after the transaction. Check connection status.");
                    }

                    if (originalReadTimeout.HasValue)
                    {
                        _port.ReadTimeout = originalReadTimeout.Value;
                    }

                    if (originalWriteTimeout.HasValue)
                    {
                        _port.WriteTimeout = originalWriteTimeout.Value;
                    }
                }
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrorLog.WriteAndNotify(
                    exception,
                    "The port response timeout settings could not be restored. Check connection status.");
            }
        }
    }

    /// <summary>
    /// Reads the address and function first to choose how many more bytes to read. One deadline
    /// covers the whole reply rather than each byte.
    /// </summary>
    private byte[] ReadResponse(byte expectedFunctionCode)
    {
        List<byte> response = new(MaxAduLength);
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(
            Math.Max(100, ResponseTimeoutMilliseconds));

        ReadBytes(response, 2, deadline);
        byte functionCode = response[1];

        // An exception reply is 5 bytes: address, function with bit 7 set, exception code and CRC.
        // ValidateResponseEnvelope turns it into a ModbusProtocolException.
        if ((functionCode & 0x80) != 0)
        {
            ReadBytes(response, 3, deadline);
            return response.ToArray();
        }

        // A different function ends the read here, before the rest of the frame is consumed; the
        // finally block in ExchangeFrame then discards the leftover bytes.
        if (functionCode != expectedFunctionCode)
        {
            throw new ModbusCommunicationException(
                $"Unexpected function code 0x{functionCode:X2} was received.",
                "The received response does not match the expected function code. Check for overlapping frames or incorrect network settings.");
        }

        switch (functionCode)
        {
            case ReadHoldingRegistersFunction:
            case ReadInputRegistersFunction:
            case ReadWriteMultipleRegistersFunction:
            {
                // The byte count must be even and at most 250. For 10 registers the count is 20,
                // so 22 more bytes are read, data plus CRC, for 25 in all.
                ReadBytes(response, 1, deadline);
                int byteCount = response[2];
                if ((byteCount & 1) != 0 || byteCount > 250)
                {
                    throw CreateMalformedResponseException("The register response has an invalid byte count.");
                }

                ReadBytes(response, byteCount + 2, deadline);
                break;
            }
            case WriteSingleRegisterFunction:
            case DiagnosticsFunction:
            case WriteMultipleRegistersFunction:
                // These replies are always 8 bytes, so 6 more follow the address and function.
                ReadBytes(response, 6, deadline);
                break;
            case EncapsulatedInterfaceFunction:
                ReadDeviceIdentificationResponse(response, deadline);
                break;
            case ServiceDiagnosticsFunction:
            {
                // A service byte count of 2 is the short status reply; the upper limit of 250
                // keeps the frame within 255 bytes.
                ReadBytes(response, 1, deadline);
                int byteCount = response[2];
                if (byteCount < 2 || byteCount > 250)
                {
                    throw CreateMalformedResponseException("The private service response has an invalid byte count.");
                }

                ReadBytes(response, byteCount + 2, deadline);
                break;
            }
            default:
                throw CreateMalformedResponseException("The response function is not supported by Modbus Studio.");
        }

        // A register or service reply is at most 3 + 250 + 2 = 255 bytes, so this limit is checked
        // again after reading.
        if (response.Count > MaxAduLength)
        {
            throw CreateMalformedResponseException("The response exceeds the maximum Modbus RTU ADU length.");
        }

        return response.ToArray();
    }

    /// <summary>
    /// Reads the six header bytes at indices 2..7, then for each object its ID and length, then its
    /// data, and finally the CRC. The object count comes from index 7.
    /// </summary>
    private void ReadDeviceIdentificationResponse(List<byte> response, DateTime deadline)
    {
        ReadBytes(response, 6, deadline); // MEI, code, conformity, more, next, number

        if (response[2] != ReadDeviceIdentificationMei)
        {
            throw CreateMalformedResponseException("The MEI type in the FC43 response is not 0x0E.");
        }

        int numberOfObjects = response[7];
        for (int index = 0; index < numberOfObjects; index++)
        {
            ReadBytes(response, 2, deadline); // Id and length
            int objectLength = response[^1];
            // Checked before reading the object's data, reserving 2 bytes for the CRC, so an
            // oversized length fails without waiting for bytes that cannot fit.
            if (response.Count + objectLength + 2 > MaxAduLength)
            {
                throw CreateMalformedResponseException("A Device Identification object exceeds the RTU frame limit.");
            }

            ReadBytes(response, objectLength, deadline);
        }

        ReadBytes(response, 2, deadline); // CRC
    }

    /// <summary>
    /// Before each byte, the port read timeout is set to the time left before the deadline. For
    /// example, 300 ms remain when 700 of 1000 ms have passed, so the whole reply keeps one
    /// deadline.
    /// </summary>
    private void ReadBytes(List<byte> destination, int count, DateTime deadline)
    {
        for (int index = 0; index < count; index++)
        {
            double remainingMilliseconds = (deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remainingMilliseconds <= 0)
            {
                // Both timeout paths throw TimeoutException, which ExchangeFrame wraps as the
                // drive response timeout.
                throw new TimeoutException();
            }

            _port.ReadTimeout = Math.Max(1, (int)Math.Ceiling(remainingMilliseconds));
            int value = _port.ReadByte();
            if (value < 0)
            {
                throw new TimeoutException();
            }

            destination.Add((byte)value);
        }
    }

    /// <summary>
    /// Polls BytesToWrite every millisecond against the unclamped WriteTimeoutMilliseconds; the
    /// TimeoutException it throws is wrapped by ExchangeFrame.
    /// </summary>
    private void WaitForTransmitComplete()
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (_port.BytesToWrite > 0)
        {
            if (stopwatch.ElapsedMilliseconds > WriteTimeoutMilliseconds)
            {
                throw new TimeoutException(
                    "The broadcast frame could not be transmitted completely.");
            }

            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Checks in order: at least 5 bytes, CRC, slave address, exception flag and function. The CRC
    /// goes first, so a corrupted frame is reported as a CRC error rather than as a wrong address
    /// or function.
    /// </summary>
    private static void ValidateResponseEnvelope(
        byte[] response,
        byte expectedSlaveAddress,
        byte expectedFunctionCode)
    {
        if (response is null || response.Length < 5)
        {
            throw CreateMalformedResponseException("The Modbus RTU response is too short.");
        }

        // The CRC sits in the last two bytes, low byte first, the same order CreateFrame writes.
        ushort receivedCrc = (ushort)(
            response[^2] | (response[^1] << 8));
        ushort calculatedCrc = CalculateCrc(response, 0, response.Length - 2);
        if (receivedCrc != calculatedCrc)
        {
            throw new ModbusCommunicationException(
                $"CRC mismatch. Received 0x{receivedCrc:X4}, calculated 0x{calculatedCrc:X4}.",
                "The response CRC is invalid. Check line noise, grounding, shielding, termination and serial settings.");
        }

        if (response[0] != expectedSlaveAddress)
        {
            throw new ModbusCommunicationException(
                $"Unexpected slave address {response[0]} was received.",
                "The response came from another slave. Check network addressing and whether multiple devices are responding simultaneously.");
        }

        if ((response[1] & 0x80) != 0)
        {
            if ((response[1] & 0x7F) != expectedFunctionCode)
            {
                throw CreateMalformedResponseException(
                    "The exception response function does not match the request.");
            }

            // For an exception reply whose function matches, byte 2 holds the exception code,
            // which is passed to ModbusProtocolException.
            throw new ModbusProtocolException(expectedFunctionCode, response[2]);
        }

        if (response[1] != expectedFunctionCode)
        {
            throw CreateMalformedResponseException(
                "The response function does not match the request.");
        }
    }

    /// <summary>
    /// The reply must hold exactly the requested registers: for 2 registers, 9 bytes with a byte
    /// count of 4. Values are read high byte first from index 3.
    /// </summary>
    private static ushort[] ParseRegisterResponse(
        byte[] response,
        byte functionCode,
        ushort expectedRegisterCount)
    {
        int expectedByteCount = expectedRegisterCount * 2;
        if (response.Length != expectedByteCount + 5
            || response[1] != functionCode
            || response[2] != expectedByteCount)
        {
            throw CreateMalformedResponseException(
                "The register response length does not match the requested count.");
        }

        ushort[] registers = new ushort[expectedRegisterCount];
        for (int index = 0; index < expectedRegisterCount; index++)
        {
            registers[index] = GetUInt16(response, 3 + index * 2);
        }

        return registers;
    }

    /// <summary>
    /// Walks the object list again on the complete frame, decoding each value as ASCII. The header
    /// must echo MEI 0x0E and the requested code, and the objects must end exactly at the CRC.
    /// </summary>
    private static ModbusDeviceIdentification ParseDeviceIdentification(
        byte[] response,
        byte requestedReadDeviceIdCode)
    {
        // Ten bytes is the smallest valid reply: the 8 header bytes (address to object count) plus
        // the CRC.
        if (response.Length < 10
            || response[2] != ReadDeviceIdentificationMei
            || response[3] != requestedReadDeviceIdCode)
        {
            throw CreateMalformedResponseException(
                "The Device Identification response header is invalid.");
        }

        ModbusDeviceIdentification information = new()
        {
            ReadDeviceIdCode = response[3],
            ConformityLevel = response[4],
            MoreFollows = response[5] != 0,
            NextObjectId = response[6]
        };

        int numberOfObjects = response[7];
        int position = 8;
        for (int index = 0; index < numberOfObjects; index++)
        {
            // The object ID and length bytes must lie before the two CRC bytes.
            if (position + 2 > response.Length - 2)
            {
                throw CreateMalformedResponseException(
                    "A Device Identification object header is incomplete.");
            }

            byte objectId = response[position++];
            int objectLength = response[position++];
            if (position + objectLength > response.Length - 2)
            {
                throw CreateMalformedResponseException(
                    "A Device Identification object is incomplete.");
            }

            string value = System.Text.Encoding.ASCII.GetString(
                response,
                position,
                objectLength);
            information.Objects[objectId] = value;
            position += objectLength;
        }

        // Bytes left between the last object and the CRC make the reply invalid.
        if (position != response.Length - 2)
        {
            throw CreateMalformedResponseException(
                "Unexpected bytes follow the Device Identification objects.");
        }

        return information;
    }

    /// <summary>
    /// Compares the first echoedLength bytes of the request and reply; the reply must be
    /// echoedLength plus 2 CRC bytes long.
    /// </summary>
    private static void EnsureEchoResponse(
        byte[] request,
        byte[] response,
        int echoedLength)
    {
        if (response is null || response.Length != echoedLength + 2)
        {
            throw CreateMalformedResponseException(
                "The write echo response has an invalid length.");
        }

        for (int index = 0; index < echoedLength; index++)
        {
            if (request[index] != response[index])
            {
                throw CreateMalformedResponseException(
                    "The write echo response does not match the request.");
            }
        }
    }

    /// <summary>
    /// Frame = address, function, body, CRC low byte then high byte. A null or empty body gives a
    /// 4-byte frame; an FC03 body of 4 bytes gives 8.
    /// </summary>
    private static byte[] CreateFrame(
        byte slaveAddress,
        byte functionCode,
        byte[] body)
    {
        int bodyLength = body?.Length ?? 0;
        byte[] frame = new byte[bodyLength + 4];
        frame[0] = slaveAddress;
        frame[1] = functionCode;

        if (bodyLength > 0)
        {
            Buffer.BlockCopy(body!, 0, frame, 2, bodyLength);
        }

        ushort crc = CalculateCrc(frame, 0, frame.Length - 2);
        frame[^2] = GetLowByte(crc);
        frame[^1] = GetHighByte(crc);
        return frame;
    }

    /// <summary>
    /// Modbus CRC-16: initial value 0xFFFF, processed from the low bit with the reflected
    /// polynomial 0xA001. A null array or an out-of-range slice throws before any computation.
    /// </summary>
    public static ushort CalculateCrc(byte[] data, int offset, int count)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (offset < 0 || count < 0 || offset + count > data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        ushort crc = 0xFFFF;
        for (int index = offset; index < offset + count; index++)
        {
            crc ^= data[index];
            for (int bit = 0; bit < 8; bit++)
            {
                bool odd = (crc & 0x0001) != 0;
                crc >>= 1;
                if (odd)
                {
                    crc ^= 0xA001;
                }
            }
        }

        return crc;
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits separated by spaces, so {0x01, 0x03} becomes
    /// "01 03"; null or empty input gives an empty string.
    /// </summary>
    public static string FormatFrame(byte[] frame)
    {
        if (frame is null || frame.Length == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new(frame.Length * 3);
        for (int index = 0; index < frame.Length; index++)
        {
            if (index > 0)
            {
                builder.Append(' ');
            }

            builder.Append(frame[index].ToString("X2"));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Appends each value high byte first, the register order that Modbus requests use.
    /// </summary>
    private static void AddRegisterValues(
        ICollection<byte> destination,
        IList<ushort> values)
    {
        for (int index = 0; index < values.Count; index++)
        {
            destination.Add(GetHighByte(values[index]));
            destination.Add(GetLowByte(values[index]));
        }
    }

    /// <summary>
    /// Reads two bytes high byte first, the order of Modbus register data.
    /// </summary>
    private static ushort GetUInt16(byte[] buffer, int index)
    {
        return (ushort)((buffer[index] << 8) | buffer[index + 1]);
    }

    private static byte GetHighByte(ushort value)
    {
        return (byte)(value >> 8);
    }

    private static byte GetLowByte(ushort value)
    {
        return unchecked((byte)(value & 0xFF));
    }

    /// <summary>
    /// Address 0 passes only when allowBroadcast is true; 248 to 255 are always rejected.
    /// </summary>
    private static void EnsureSlaveAddress(byte slaveAddress, bool allowBroadcast)
    {
        if (slaveAddress == BroadcastAddress && allowBroadcast)
        {
            return;
        }

        if (slaveAddress < 1 || slaveAddress > 247)
        {
            throw new ArgumentOutOfRangeException(
                nameof(slaveAddress),
                "A normal Modbus slave address must be between 1 and 247.");
        }
    }

    private static void EnsureReadCount(ushort registerCount)
    {
        if (registerCount == 0 || registerCount > MaximumReadRegisterCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(registerCount),
                "A read request accepts between 1 and 125 registers.");
        }
    }

    /// <summary>
    /// The sum is computed as int, so it cannot wrap. Start 65535 with count 1 ends at 65535 and
    /// passes; with count 2 it reaches 65536 and throws.
    /// </summary>
    private static void EnsureAddressRange(ushort startAddress, int registerCount)
    {
        if (registerCount <= 0 || startAddress + registerCount - 1 > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(registerCount),
                "The requested register range exceeds 0xFFFF.");
        }
    }

    /// <summary>
    /// All structural errors share one hint that points to the TX/RX log.
    /// </summary>
    private static ModbusCommunicationException CreateMalformedResponseException(string message)
    {
        return new ModbusCommunicationException(
            message,
            "The Modbus response structure is invalid. Check the TX/RX log and communication settings.");
    }

    /// <summary>
    /// Subscribers are called one at a time, so one that throws a non-fatal exception is logged and
    /// the rest still run. The transaction result is unaffected.
    /// </summary>
    private void OnFrameTraced(ModbusFrameTraceEventArgs eventArgs)
    {
        EventHandler<ModbusFrameTraceEventArgs>? handler = FrameTraced;
        if (handler is null)
        {
            return;
        }

        foreach (EventHandler<ModbusFrameTraceEventArgs> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(this, eventArgs);
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                ApplicationErrorLog.WriteAndNotify(
                    exception,
                    "The Modbus transaction report could not be displayed; the communication command result is unchanged.");
            }
        }
    }

    /// <summary>
    /// Per-session state: the nonces and identity from HELLO, the session ID from AUTH, the derived
    /// keys, and the sequence number that each read or clear request advances.
    /// </summary>
    private sealed class ServiceSession
    {
        public uint ClientNonce;
        public uint DriveNonce;
        public uint DeviceId0;
        public uint DeviceId1;
        public uint DeviceId2;
        public uint BootCount;
        public uint SessionId;
        public ushort Capabilities;
        public ushort Sequence;
        public ulong SessionKey0;
        public ulong SessionKey1;
    }

    /// <summary>
    /// Carries the status byte and the generation word from a verified CLEAR or CLEAR STATUS reply.
    /// </summary>
    private sealed class ServiceClearReply
    {
        public byte Status;
        public uint Generation;
    }
}
