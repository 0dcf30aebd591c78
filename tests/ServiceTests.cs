/*
 * Service hub job: DriveModbusRtuClient reads and clears the drive's protected service archive
 * (function 0x45) from the drive stand-in; ServiceEvidenceEvaluator turns an archive into an
 * assessment; a live fault is reported first, a stopped-drive undervoltage is context, and an
 * incomplete archive is refused.
 */
using DriveStandIn;
using MelriDor.Service;
using Xunit;

namespace MelriDor.Tests;

public class ServiceTests
{
    /// <summary>
    /// Builds an archive with every part filled, since a bare archive is refused; only the live
    /// fault code and status word vary.
    /// </summary>
    private static ServiceDiagnosticArchive Archive(ushort liveFault, ushort status = 0) => new()
    {
        Capabilities = 128,
        Lifetime = new ServiceLifetimeSummary { PowerSeconds = 100, RunSeconds = 50, FaultCounts = new ushort[18] },
        Live = new ServiceLiveSummary { FaultCode = liveFault, StatusWord = status, ArchiveGeneration = 1 },
        Faults = new List<ServiceFaultRecord>()
    };

    [Fact]
    public async Task Service_archive_is_read_verified_and_cleared_through_the_private_function()
    {
        var drive = new SimulatedDrive(3);
        var client = new DriveModbusRtuClient(new StandInLine(drive), new SemaphoreSlim(1, 1));
        // Register 8 at 5400 is expected to show as DcBus 540 in the fault record.
        drive[8] = 5400;
        // After these two writes the archive is expected to show one start, one fault, live code
        // 0x2310 and one record with sequence 1.
        await client.WriteSingleRegisterAsync(3, CfLinkRegisters.RunStop, 0);
        await client.WriteSingleRegisterAsync(3, 14, 0x2310);

        ServiceDiagnosticArchive archive = await client.ReadServiceDiagnosticArchiveAsync(3, null);
        Assert.Equal(1u, archive.Lifetime!.StartCount);
        Assert.Equal(1u, archive.Lifetime.FaultTotal);
        Assert.Equal(0x2310, archive.Live!.FaultCode);
        ServiceFaultRecord fault = Assert.Single(archive.Faults);
        Assert.Equal((0x2310, 540, 1u), (fault.FaultCode, fault.DcBus, fault.Sequence));
        Assert.NotNull(ServiceEvidenceEvaluator.Evaluate(archive));

        // Clearing returns 1 here; the next read has no fault records, yet ArchiveGeneration still
        // reads 1.
        Assert.Equal(1u, await client.ClearServiceDiagnosticArchiveAsync(3, null));
        archive = await client.ReadServiceDiagnosticArchiveAsync(3, null);
        Assert.Empty(archive.Faults);
        Assert.Equal(1u, archive.Live!.ArchiveGeneration);
    }

    [Fact]
    public void Live_fault_code_is_reported_at_read_under_its_group()
    {
        // A live code is reported first, as Items[0], with the CHECK badge.
        ServiceEvidenceAssessment assessment = ServiceEvidenceEvaluator.Evaluate(Archive(0xA002));

        Assert.Equal("FAULT CODE REPORTED AT READ", assessment.Summary);
        Assert.Equal("CHECK", assessment.Badge);
        Assert.Equal("Current protection", assessment.Items[0].Title);
        Assert.Equal("REPORTED AT READ", assessment.Items[0].StatusText);
    }

    [Fact]
    public void Stopped_undervoltage_is_context_and_a_clean_archive_flags_nothing()
    {
        // With a status word of 0, code 0xA004 is classed as context, not as a fault.
        ServiceEvidenceAssessment context = ServiceEvidenceEvaluator.Evaluate(Archive(0xA004));
        Assert.Equal("CONTEXT CODE REPORTED AT READ", context.Summary);
        Assert.Equal("Command / stopped-drive context", context.Items[0].Title);

        // Code 0 with no records yields the READ badge and nothing flagged.
        ServiceEvidenceAssessment clean = ServiceEvidenceEvaluator.Evaluate(Archive(0));
        Assert.Equal("NO FLAGGED EVIDENCE IN ARCHIVE", clean.Summary);
        Assert.Equal("READ", clean.Badge);

        // A default archive with nothing set is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ServiceEvidenceEvaluator.Evaluate(new ServiceDiagnosticArchive()));
    }
}
