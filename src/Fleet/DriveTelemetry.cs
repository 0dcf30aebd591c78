/*
 * Decodes one fixed 14-register telemetry frame from a drive into scaled, read-only values.
 * FromRegisters checks the address range and the register count, then the private constructor maps
 * each register by its position. Most registers are tenths of a unit. Two are offset by 100 before
 * scaling, and two are scaled against the already-decoded DC bus voltage. HasFault and
 * ReportedRunning both interpret the single FaultCode register.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using MelriDor.Diagnostics;

namespace MelriDor.Fleet;

/// <summary>
/// Immutable decoded process data from one general telemetry holding-register frame.
/// </summary>
public sealed class DriveTelemetry
{
    private DriveTelemetry(byte address, ushort[] registers, DateTimeOffset sampledAt)
    {
        Address = address;
        SampledAt = sampledAt;
        TargetFrequency = registers[0] / 10.0;
        CommandSource = registers[1];
        AccelerationTime = registers[2] / 10.0;
        DecelerationTime = registers[3] / 10.0;
        Current = registers[4] / 10.0;
        Frequency = registers[5] / 10.0;
        OutputVoltage = registers[6] / 10.0;
        DcBusVoltage = registers[7] / 10.0;
        Temperature = registers[8] / 10.0;
        // Registers 9 and 10 carry an offset of 100 tenths: raw 100 decodes as 0.0, raw 150 as
        // 5.0, and raw 0 as -10.0.
        Iq = (registers[9] - 100) / 10.0;
        Id = (registers[10] - 100) / 10.0;
        // Reads DcBusVoltage, so this must stay after the assignment that sets it. Raw 0 gives
        // -DcBusVoltage, and raw 26214 gives almost zero (-4/262144 of the bus voltage).
        Vq = (registers[11] * 10.0 - 262144.0) * DcBusVoltage / 262144.0;
        Vd = (registers[12] * 10.0 - 262144.0) * DcBusVoltage / 262144.0;
        FaultCode = registers[13];
    }

    public byte Address { get; }
    public DateTimeOffset SampledAt { get; }
    public double TargetFrequency { get; }
    public ushort CommandSource { get; }
    public double AccelerationTime { get; }
    public double DecelerationTime { get; }
    public double Current { get; }
    public double Frequency { get; }
    public double OutputVoltage { get; }
    public double DcBusVoltage { get; }
    public double Temperature { get; }
    public double Iq { get; }
    public double Id { get; }
    public double Vq { get; }
    public double Vd { get; }
    public ushort FaultCode { get; }
    /// <summary>
    /// Codes 0, 0xA000 and 0xA001 are the only values that do not count as a fault.
    /// </summary>
    public bool HasFault => FaultCode != 0 && FaultCode != 0xa000 && FaultCode != 0xa001;
    /// <summary>
    /// 0xA000 means running and 0 means unknown. Every other code, including 0xA001 and real
    /// faults, reads as not running.
    /// </summary>
    public bool? ReportedRunning => FaultCode switch
    {
        0xA000 => true,
        0 => null,
        _ => false
    };

    /// <summary>
    /// The constructor indexes registers 0 to 13 without checks, so all validation has to happen
    /// here first.
    /// </summary>
    public static DriveTelemetry FromRegisters(byte address, ushort[] registers, DateTimeOffset sampledAt)
    {
        if (address is < 1 or > 247)
            throw new ArgumentOutOfRangeException(nameof(address), "A drive address must be between 1 and 247.");
        if (registers is null) throw new ArgumentNullException(nameof(registers));
        if (registers.Length != 14) throw new ArgumentException("The general telemetry response must contain exactly 14 holding registers.", nameof(registers));
        return new DriveTelemetry(address, registers, sampledAt);
    }
}
