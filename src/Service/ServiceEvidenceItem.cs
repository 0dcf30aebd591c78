/*
 * One group row: title, status text, evidence, recommendation, and SortOrder 0–3 that ranks the
 * items.
 */
namespace MelriDor.Service;

/// <summary>
/// One evidence group within an assessment.
/// </summary>
public sealed class ServiceEvidenceItem
{
    public string Title { get; set; }
    public string StatusText { get; set; }
    public string Evidence { get; set; }
    public string Recommendation { get; set; }
    public int SortOrder { get; set; }
}
