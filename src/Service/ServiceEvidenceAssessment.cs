/*
 * Result of one evaluation: summary text, badge, four flags, sorted group items and free-text
 * notes, filled by ServiceEvidenceEvaluator.Evaluate.
 */
using System.Collections.Generic;

namespace MelriDor.Service;

/// <summary>
/// Overall result of evaluating a diagnostic archive.
/// </summary>
public sealed class ServiceEvidenceAssessment
{
    public string Summary { get; set; }
    public string Badge { get; set; }
    public bool HasReportedFault { get; set; }
    public bool HasContextAtRead { get; set; }
    public bool HasReviewEvidence { get; set; }
    public bool HasIncompleteData { get; set; }
    public IList<ServiceEvidenceItem> Items { get; set; } = new List<ServiceEvidenceItem>();
    public IList<string> Notes { get; } = new List<string>();
}
