/*
 * Service hub job: ServiceEvidenceEvaluator turns a diagnostic archive into an assessment; a live
 * fault is reported first, a stopped-drive undervoltage is context, and an incomplete archive is
 * refused.
 */
using MelriDor.Service;
using Xunit;

namespace MelriDor.Tests;

public class ServiceTests
{
    private static ServiceDiagnosticArchive Archive(ushort liveFault, ushort status = 0) => new()
    {
        Capabilities = 128,
        Lifetime = new ServiceLifetimeSummary { PowerSeconds = 100, RunSeconds = 50, FaultCounts = new ushort[18] },
        Live = new ServiceLiveSummary { FaultCode = liveFault, StatusWord = status, ArchiveGeneration = 1 },
        Faults = new List<ServiceFaultRecord>()
    };

    [Fact]
    public void Live_fault_code_is_reported_at_read_under_its_group()
    {
        ServiceEvidenceAssessment assessment = ServiceEvidenceEvaluator.Evaluate(Archive(0xA002));

        Assert.Equal("FAULT CODE REPORTED AT READ", assessment.Summary);
        Assert.Equal("CHECK", assessment.Badge);
        Assert.Equal("Current protection", assessment.Items[0].Title);
        Assert.Equal("REPORTED AT READ", assessment.Items[0].StatusText);
    }

    [Fact]
    public void Stopped_undervoltage_is_context_and_a_clean_archive_flags_nothing()
    {
        ServiceEvidenceAssessment context = ServiceEvidenceEvaluator.Evaluate(Archive(0xA004));
        Assert.Equal("CONTEXT CODE REPORTED AT READ", context.Summary);
        Assert.Equal("Command / stopped-drive context", context.Items[0].Title);

        ServiceEvidenceAssessment clean = ServiceEvidenceEvaluator.Evaluate(Archive(0));
        Assert.Equal("NO FLAGGED EVIDENCE IN ARCHIVE", clean.Summary);
        Assert.Equal("READ", clean.Badge);

        Assert.Throws<ArgumentException>(() => ServiceEvidenceEvaluator.Evaluate(new ServiceDiagnosticArchive()));
    }
}
