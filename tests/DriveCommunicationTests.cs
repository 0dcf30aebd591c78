/*
 * Connect, dashboard, motor control, drive parameters, Modbus studio and diagnostics jobs,
 * through DriveModbusRtuClient, the NModbus master over TracingStreamResource and
 * StartupPortDiscovery, talking to the drive stand-in; then the error paths they rest on.
 */
using DriveStandIn;
using MelriDor.Diagnostics;
using MelriDor.Fleet;
using MelriDor.Infrastructure;
using NModbus;
using Xunit;

namespace MelriDor.Tests;

public class DriveCommunicationTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts from a stopped drive.
    /// </summary>
    private readonly SimulatedDrive _drive = new(1);
    private readonly StandInLine _line;

    public DriveCommunicationTests() => _line = new StandInLine(_drive);

    /// <summary>
    /// The 200 ms reply timeout keeps the unanswered slave-9 request short.
    /// </summary>
    private DriveModbusRtuClient Client() => new(_line, new SemaphoreSlim(1, 1)) { ResponseTimeoutMilliseconds = 200 };

    [Fact]
    public async Task Port_discovery_returns_the_port_whose_probe_reads_the_drive()
    {
        // The indexer bypasses the write handling, so register 2 reads 1 instead of 3 and nothing
        // starts.
        _drive[2] = 1;
        // Discovery skips the null answer and returns COM7, although the third probe, waiting on
        // its token, would throw.
        var probes = new List<Func<CancellationToken, Task<string>>>
        {
            _ => Task.FromResult<string>(null!),
            async _ => (await Client().ReadHoldingRegistersAsync(1, 1, 14)).Length == 14 ? "COM7" : null!,
            async token => { await Task.Delay(-1, token).ContinueWith(_ => { }); throw new IOException("The port was closed."); }
        };

        Assert.Equal("COM7", await StartupPortDiscovery.FindFirstAsync(probes, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Port_discovery_ends_with_null_on_timeout_and_rethrows_a_faulted_probe()
    {
        // This probe finishes only on cancellation, so discovery ends with null after 50 ms.
        var silent = new List<Func<CancellationToken, Task<string>>> { token => Task.Delay(-1, token).ContinueWith(_ => (string)null!) };
        Assert.Null(await StartupPortDiscovery.FindFirstAsync(silent, TimeSpan.FromMilliseconds(50)));

        var faulted = new List<Func<CancellationToken, Task<string>>> { _ => throw new UnauthorizedAccessException() };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => StartupPortDiscovery.FindFirstAsync(faulted, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Dashboard_poll_reads_telemetry_through_the_traced_monitor_stream()
    {
        // The target (1) becomes 100 and the output frequency (6) 105, which read as 10.0 and
        // 10.5.
        for (ushort index = 0; index < 14; index++)
            _drive[(ushort)(1 + index)] = (ushort)(100 + index);
        _drive[14] = 0xA000;
        var stream = new TracingStreamResource(_line);
        IModbusSerialMaster master = new ModbusFactory().CreateRtuMaster(stream);

        stream.BeginCapture(500);
        DriveTelemetry telemetry = DriveTelemetry.FromRegisters(1, master.ReadHoldingRegisters(1, 1, 14), DateTimeOffset.UtcNow);
        CommunicationCapture capture = stream.EndCapture();

        Assert.Equal(10.0, telemetry.TargetFrequency);
        Assert.Equal(10.5, telemetry.Frequency);
        Assert.True(telemetry.ReportedRunning);
        Assert.Equal("OK", CommunicationTraceClassifier.Classify(null, capture.Tx, capture.Rx));
        // Slave, function, byte count, 28 data bytes and a 2-byte CRC make 33.
        Assert.Equal(33, capture.Rx.Length);
    }

    private async Task<DriveTelemetry> TelemetryAsync(DriveModbusRtuClient client) =>
        DriveTelemetry.FromRegisters(1, await client.ReadHoldingRegistersAsync(1, 1, 14), DateTimeOffset.UtcNow);

    [Fact]
    public async Task Motor_start_and_stop_as_the_start_button_writes_them_show_in_the_telemetry()
    {
        var client = Client();
        // Register 1 written while stopped does not reach register 6; the run command 4 copies 500
        // into it.
        foreach (var (address, value) in new (ushort, ushort)[] { (3, 50), (4, 70), (1, 500), (2, 4), (1, 500) })
            await client.WriteSingleRegisterAsync(1, address, value);

        DriveTelemetry running = await TelemetryAsync(client);
        // Register 2 reads back 3 after any write; 500 shows as 50.0 and the 50 in register 3 as
        // 5.0.
        Assert.Equal(((ushort)3, (bool?)true, 50.0, 5.0), (running.CommandSource, running.ReportedRunning, running.Frequency, running.AccelerationTime));

        await client.WriteSingleRegisterAsync(1, CfLinkRegisters.RunStop, 1);
        DriveTelemetry stopped = await TelemetryAsync(client);
        Assert.Equal(((ushort)3, (bool?)false, 0.0), (stopped.CommandSource, stopped.ReportedRunning, stopped.Frequency));
    }

    [Fact]
    public async Task Configurable_settings_and_motor_catalog_are_read_and_a_command_runs_through_register_300()
    {
        var client = Client();
        async Task<ConfigurablePmsmSettings> ReadAsync() => ConfigurablePmsmSettings.FromRegisters(
            await client.ReadHoldingRegistersAsync(1, ConfigurablePmsmSettings.BaseRegister, ConfigurablePmsmSettings.RegisterCount));
        ConfigurablePmsmSettings settings = await ReadAsync();
        ushort[] catalog = await client.ReadHoldingRegistersAsync(1, ConfigurablePmsmSettings.CatalogBaseRegister,
            (ushort)(settings.MotorCount * ConfigurablePmsmSettings.CatalogRecordWordCount));
        settings.ValidateCatalog(ConfigurablePmsmMotorCatalog.FromRegisters(catalog, settings.MotorCount));

        await client.WriteSingleRegisterAsync(1, ConfigurablePmsmSettings.CommandRegister, 2);
        Assert.Equal(1, (await ReadAsync()).State);
        Assert.True((await TelemetryAsync(client)).ReportedRunning);
    }

    [Fact]
    public async Task Pmsm_settings_are_read_from_the_drive_and_an_unknown_interface_is_refused()
    {
        // Mode 2, random frequency on, carrier limits 4000 and 8000, current 6000.
        ushort[] block = { PmsmSettings.Signature, PmsmSettings.InterfaceVersion, 2, 1, 4000, 8000, 6000 };
        await Client().WriteMultipleRegistersAsync(1, PmsmSettings.BaseRegister, block);

        var settings = PmsmSettings.FromRegisters(await Client().ReadHoldingRegistersAsync(1, PmsmSettings.BaseRegister, PmsmSettings.RegisterCount));
        Assert.Equal(2, settings.Mode);
        Assert.True(settings.RandomFrequency);

        block[0] = 0;
        Assert.Throws<NotSupportedException>(() => PmsmSettings.FromRegisters(block));
        block[0] = PmsmSettings.Signature;
        // A 3000 maximum under the 4000 minimum no longer parses.
        block[5] = 3000;
        Assert.Throws<FormatException>(() => PmsmSettings.FromRegisters(block));
    }

    [Fact]
    public async Task Studio_read_write_exchange_and_device_identification_reach_the_drive()
    {
        var client = Client();
        // FC23 writes 7, 8, 9 at 0x40 before reading two words there, so the read returns 7, 8 and
        // the 9 lands at 0x42.
        Assert.Equal(new ushort[] { 7, 8 }, await client.ReadWriteMultipleRegistersAsync(1, 0x40, 2, 0x40, new ushort[] { 7, 8, 9 }));
        Assert.Equal(9, _drive[0x42]);

        // Level 1 from object 0 streams all three objects, vendor name first.
        ModbusDeviceIdentification identification = await client.ReadDeviceIdentificationAsync(1, 1, 0);
        Assert.Equal("Drive stand-in", identification.VendorName);
        Assert.Equal(3, identification.Objects.Count);
    }

    [Fact]
    public async Task Studio_request_the_drive_refuses_becomes_a_protocol_exception()
    {
        // Level 4 asks for one object; 0x7F is past the three, so the drive answers exception 02.
        var error = await Assert.ThrowsAsync<ModbusProtocolException>(
            () => Client().ReadDeviceIdentificationAsync(1, 4, 0x7F));
        Assert.Equal(0x02, error.ExceptionCode);

        // Two words from 0xFFFF pass the end of the 65536-word table; the client rejects this
        // itself, since the drive would answer exception 02.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Client().ReadHoldingRegistersAsync(1, 0xFFFF, 2));
    }

    [Fact]
    public async Task Corrupt_or_missing_replies_fail_the_transaction()
    {
        _line.CorruptReplies = true;
        var crc = await Assert.ThrowsAsync<ModbusCommunicationException>(() => Client().ReadHoldingRegistersAsync(1, 0, 1));
        Assert.Contains("CRC", crc.Message);

        _line.CorruptReplies = false;
        var timeout = await Assert.ThrowsAsync<ModbusCommunicationException>(() => Client().ReadHoldingRegistersAsync(9, 0, 1));
        Assert.Contains("timed out", timeout.Message);
    }

    [Fact]
    public void Diagnostics_classify_failed_monitor_reads_and_export_them()
    {
        var stream = new TracingStreamResource(_line);
        IModbusSerialMaster master = new ModbusFactory().CreateRtuMaster(stream);
        stream.BeginCapture(500);
        // The master sends the same read; the reply 01 83 02 plus CRC becomes a SlaveException.
        var error = Assert.Throws<SlaveException>(() => master.ReadHoldingRegisters(1, 0xFFFF, 2));
        CommunicationCapture capture = stream.EndCapture();

        // Holding two entries, the buffer drops the oldest on the third addition.
        var buffer = new CommunicationTraceBuffer(2);
        foreach (ushort start in new ushort[] { 1, 2, 3 })
            buffer.Add(new CommunicationTraceEntry
            {
                Slave = 1, StartAddress = start, Tx = capture.Tx, Rx = capture.Rx,
                ErrorClass = CommunicationTraceClassifier.Classify(error, capture.Tx, capture.Rx)
            });
        CommunicationTraceEntry[] entries = buffer.Snapshot();

        Assert.Equal(new ushort[] { 2, 3 }, entries.Select(entry => entry.StartAddress));
        Assert.Equal("SlaveException", entries[0].ErrorClass);
        Assert.Contains("\"0183", CommunicationTraceBuffer.ToCsv(entries));
        // A timeout after only two received bytes counts as a partial reply.
        Assert.Equal("TimeoutPartialResponse", CommunicationTraceClassifier.Classify(new TimeoutException(), capture.Tx, capture.Rx[..2]));
    }

    [Fact]
    public async Task Failed_connection_work_runs_its_cleanup_and_frees_the_gate()
    {
        var gate = new SemaphoreSlim(1, 1);
        bool cleaned = false;

        // The work throws at once; the cleanup must still run and the gate must be released.
        await Assert.ThrowsAsync<IOException>(() => ConnectionWork.RunAsync(gate, _ => throw new IOException(), () => cleaned = true));

        Assert.True(cleaned);
        Assert.Equal(1, gate.CurrentCount);
    }
}
