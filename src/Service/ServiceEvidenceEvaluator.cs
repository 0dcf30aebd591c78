/*
 * Turns a drive's diagnostic archive into an assessment. First it checks the lifetime and live
 * sections, drops null fault records and adds general caution notes. Add then builds one item per
 * fault group by testing the live code, retained records and lifetime counters against the group's
 * counter indices, where index i matches fault code 0xA002 + i. A fixed item for command and
 * stopped-drive context follows. Last, it derives the summary, badge and flags, and sorts the
 * items so the highest SortOrder comes first. Codes 0, 0xA000 and 0xA001 are not faults; 0xA009,
 * and 0xA004 with status bit 0 clear, are context events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelriDor.Service;

/// <summary>
/// Converts the retained diagnostic dataset into conservative evidence.
/// </summary>
public static class ServiceEvidenceEvaluator
{
    public static ServiceEvidenceAssessment Evaluate(ServiceDiagnosticArchive archive)
    {
        // Lifetime and Live must both exist; a null Faults list is allowed and treated as empty,
        // but it later marks the data as incomplete.
        if (archive?.Lifetime == null || archive.Live == null)
        {
            throw new ArgumentException("A complete lifetime and live dataset is required.", nameof(archive));
        }

        ServiceLifetimeSummary lifetime = archive.Lifetime;
        ServiceLiveSummary live = archive.Live;
        List<ServiceFaultRecord> records = (archive.Faults ?? new List<ServiceFaultRecord>())
            .Where(record => record != null)
            .ToList();
        // The filtered-counter policy is assumed only when capability bit 128 is set and the live
        // archive generation is non-zero. Otherwise the LVt counter (index 2) may include
        // STOP-state events.
        bool trustedFilteredCounters = (archive.Capabilities & 128) != 0 &&
            live.ArchiveGeneration != 0;

        ServiceEvidenceAssessment result = new ServiceEvidenceAssessment();
        bool faultAtRead = IsFaultCode(live.FaultCode);
        bool contextAtRead = IsContextEvent(live.FaultCode, live.StatusWord);
        // At least 18 counters are required because the highest group index used is 17.
        bool knownCounters = lifetime.FaultCounts != null && lifetime.FaultCounts.Length >= 18;
        result.Notes.Add("Read-time observations are a snapshot, not continuous monitoring. Historical counters and maximum values do not prove that conditions occurred together or identify a root cause.");
        result.Notes.Add(string.Format(
            CultureInfo.InvariantCulture,
            "Drive total: {0:N0}; retained event records: {1}/8; records with pre-fault samples: {2}. The limited event ring is not a complete lifetime history.",
            lifetime.FaultTotal,
            records.Count,
            records.Count(record => record.Snapshots != null && record.Snapshots.Count > 0)));
        if (!trustedFilteredCounters)
        {
            result.Notes.Add("Legacy/mixed counter policy: the raw total is shown unchanged. STOP-state LVt and EST may be included; a filtered lifetime total cannot be reconstructed from the retained event ring.");
        }
        if (archive.Faults == null || lifetime.FaultCounts == null || lifetime.FaultCounts.Length < 18)
        {
            result.Notes.Add("One or more evidence collections are missing. No completeness or health conclusion can be drawn.");
        }
        if (lifetime.RunSeconds == 0)
        {
            result.Notes.Add("No RUN duration is recorded in this archive. An empty or recently cleared archive does not demonstrate good health.");
        }
        if (lifetime.RunSeconds > lifetime.PowerSeconds)
        {
            result.Notes.Add("RUN time exceeds power time. Check the archive/counter consistency before interpreting exposure ratios.");
        }
        if (records.Any(record => record.Snapshots == null || record.Snapshots.Count == 0))
        {
            result.Notes.Add("Some events have no pre-fault samples. Their sequence of electrical conditions cannot be assessed from this archive.");
        }

        // Indices {0, 8} cover codes 0xA002 and 0xA00A. The exposure flag only matters when no
        // code or counter for the group is found.
        Add(result, archive, records, "Current protection", new[] { 0, 8 },
            lifetime.Current150Seconds != 0 || lifetime.Current180Seconds != 0 || live.NearOverCurrentEvents != 0,
            string.Format(CultureInfo.InvariantCulture, "OCt/OC2 counters={0}; exposure ≥150%={1}s, ≥180%={2}s; last-run near-OC events={3}.",
                Count(lifetime, 0, 8), lifetime.Current150Seconds, lifetime.Current180Seconds, live.NearOverCurrentEvents),
            "Inspect the selected event's current samples, the motor/cable and the load at that event. These indicators alone do not distinguish a short circuit from a load transient.");
        Add(result, archive, records, "Load and stall protection", new[] { 1, 9, 17 },
            lifetime.Current107Seconds != 0 || lifetime.LowFrequencyHighLoadSeconds != 0,
            string.Format(CultureInfo.InvariantCulture, "OLt/IOL/StL counters={0}; ≥107% current={1}s; recorded low-frequency/high-load exposure={2}s.",
                Count(lifetime, 1, 9, 17), lifetime.Current107Seconds, lifetime.LowFrequencyHighLoadSeconds),
            "Check the motor rating/settings, acceleration and mechanical load against the event. Nested exposure counters overlap and are not added as independent evidence.");
        // 40964 is 0xA004, the code for index 2 (LVt). Index 2 joins the group only under the
        // filtered policy. Otherwise RUN-state LVt records still count through extraRecord, and a
        // live 0xA004 outside stopped context counts through extraReported.
        ServiceEvidenceItem dcItem = Add(result, archive, records, "DC link and supply", trustedFilteredCounters ? new[] { 2, 5, 13 } : new[] { 5, 13 },
            lifetime.BusSagSeconds != 0 || lifetime.BusRippleSeconds != 0 || lifetime.RegenerationStressSeconds != 0,
            string.Format(CultureInfo.InvariantCulture, "OVt/PVt counters={0}; LVt counter={1} ({2}); retained RUN-state LVt={3}; sag/ripple/regeneration={4}/{5}/{6}s.",
                Count(lifetime, 5, 13), Count(lifetime, 2), trustedFilteredCounters ? "filtered firmware policy" : "RUN/STOP context unavailable in counter",
                records.Count(record => record.FaultCode == 40964 && !IsContextEvent(record.FaultCode, record.StatusWord)),
                lifetime.BusSagSeconds, lifetime.BusRippleSeconds, lifetime.RegenerationStressSeconds),
            "Compare DC-link samples within one event with the drive's documented limits. Aggregate sag, ripple and regeneration can be separate incidents; no supply-failure diagnosis is inferred.",
            record => record.FaultCode == 40964 && !IsContextEvent(record.FaultCode, record.StatusWord),
            live.FaultCode == 40964 && !contextAtRead);
        // With unfiltered counters and a non-zero LVt counter, an item that would sort below 2 is
        // raised to 2 with an unknown-context status. Items already reported or holding history
        // keep their own status.
        if (!trustedFilteredCounters && Count(lifetime, 2) != 0 && dcItem.SortOrder < 2)
        {
            dcItem.StatusText = "COUNTER CONTEXT UNKNOWN";
            dcItem.SortOrder = 2;
        }
        Add(result, archive, records, "Temperature and sensor", new[] { 3, 10 },
            lifetime.Hot70Seconds != 0 || lifetime.Hot85Seconds != 0,
            string.Format(CultureInfo.InvariantCulture, "OHt/ntC counters={0}; recorded exposure above 70°C/85°C={1}/{2}s.",
                Count(lifetime, 3, 10), lifetime.Hot70Seconds, lifetime.Hot85Seconds),
            "Use the specific OHt or ntC event to distinguish a temperature trip from a sensor report. Check cooling and the sensor circuit as applicable; a historical temperature maximum alone is not a diagnosis.");
        // This group has no exposure counter, so only its codes and counters can flag it.
        Add(result, archive, records, "Motor, sensing and setup", new[] { 6, 11, 14, 15, 16 },
            false,
            string.Format(CultureInfo.InvariantCulture, "POF/CSE/OAs/CAs/AtE counters={0}.",
                Count(lifetime, 6, 11, 14, 15, 16)),
            "Read the individual fault code and its samples before checking the motor connections, sensing or setup. A near-overcurrent counter does not establish a motor or sensor defect.");
        Add(result, archive, records, "Control and memory", new[] { 4, 12 },
            lifetime.WatchdogResetCount != 0,
            string.Format(CultureInfo.InvariantCulture, "HWE/EEP counters={0}; watchdog resets={1}; combined power/brownout resets={2}; boots={3}.",
                Count(lifetime, 4, 12), lifetime.WatchdogResetCount, lifetime.BrownoutOrPowerResetCount, lifetime.BootCount),
            "Review HWE/EEP records or watchdog resets if present. The combined power/brownout counter includes ordinary power cycles and is not treated as evidence of a defective supply.");
        // Counts retained EST (0xA009) and STOP-state LVt records. The item sorts at 3 only when
        // context is live at read time; recorded context alone sorts at 0, below every flagged
        // group.
        int contextRecords = records.Count(record => IsContextEvent(record.FaultCode, record.StatusWord));
        result.Items.Add(new ServiceEvidenceItem
        {
            Title = "Command / stopped-drive context",
            StatusText = contextAtRead ? "REPORTED AT READ" : contextRecords > 0 ? "CONTEXT RECORDED" : "NO RETAINED CONTEXT",
            Evidence = string.Format(CultureInfo.InvariantCulture, "Retained EST or STOP-state LVt events={0}; EST counter={1}. These records remain visible in event history.",
                contextRecords, Count(lifetime, 7)),
            Recommendation = "Check the command and operating state for these events. They are not automatically classified as equipment damage.",
            SortOrder = contextAtRead ? 3 : 0
        });

        // Any non-zero counter counts, including EST at index 7. Retained records, by contrast,
        // count only when they are faults and not context events.
        bool hasCounts = lifetime.FaultTotal != 0 || (lifetime.FaultCounts?.Any(count => count != 0) ?? false);
        bool hasHistory = hasCounts || records.Any(record => IsFaultCode(record.FaultCode) && !IsContextEvent(record.FaultCode, record.StatusWord));
        // Only items whose sole finding is exposure sit at SortOrder 1. Items at 2 or 3 are
        // already covered by history or by the live fault.
        bool hasExposure = result.Items.Any(item => item.SortOrder == 1);
        // A zero RunSeconds is left out here so the summary can report it separately. It is added
        // back into the HasIncompleteData flag.
        bool hasIncompleteData = !knownCounters || archive.Faults == null || lifetime.RunSeconds > lifetime.PowerSeconds;

        result.HasReportedFault = faultAtRead;
        result.HasContextAtRead = contextAtRead;
        result.HasReviewEvidence = hasHistory || hasExposure;
        result.HasIncompleteData = hasIncompleteData || lifetime.RunSeconds == 0;
        // Precedence: live code, then incomplete data, then recorded evidence, then missing run
        // time. For example, complete counters with no history and RunSeconds 0 yield
        // "INSUFFICIENT RUN HISTORY", while RunSeconds above PowerSeconds yields "CHECK DATA
        // COMPLETENESS".
        result.Summary = faultAtRead ? (contextAtRead ? "CONTEXT CODE REPORTED AT READ" : "FAULT CODE REPORTED AT READ")
            : hasIncompleteData ? "CHECK DATA COMPLETENESS"
            : hasHistory || hasExposure ? "REVIEW RECORDED EVIDENCE"
            : lifetime.RunSeconds == 0 ? "INSUFFICIENT RUN HISTORY"
            : "NO FLAGGED EVIDENCE IN ARCHIVE";
        result.Badge = faultAtRead ? "CHECK" : hasHistory || hasExposure ? "REVIEW" : "READ";
        // LINQ ordering is stable, so items with equal SortOrder keep the order in which they were
        // added.
        result.Items = result.Items.OrderByDescending(item => item.SortOrder).ToList();
        return result;
    }

    /// <summary>
    /// Builds one group item and appends it to result. In the live test, extraReported is ORed with
    /// the whole code-and-not-context condition. Status and SortOrder follow the same order: 3
    /// reported at read, 2 retained record or non-zero counter, 1 exposure only, 0 none. With
    /// unknown counters the evidence gets a warning prefix, because zero counts then mean nothing.
    /// Example: a live code 0xA003 with status bit 0 set reports index 1, the load group.
    /// </summary>
    private static ServiceEvidenceItem Add(
        ServiceEvidenceAssessment result,
        ServiceDiagnosticArchive archive,
        IList<ServiceFaultRecord> records,
        string title,
        int[] indices,
        bool exposure,
        string evidence,
        string recommendation,
        Func<ServiceFaultRecord, bool>? extraRecord = null,
        bool extraReported = false)
    {
        bool reported = extraReported || indices.Any(index => archive.Live.FaultCode == 0xA002 + index) &&
            !IsContextEvent(archive.Live.FaultCode, archive.Live.StatusWord);
        bool historical = records.Any(record => indices.Any(index => record.FaultCode == 0xA002 + index) &&
            !IsContextEvent(record.FaultCode, record.StatusWord) || (extraRecord?.Invoke(record) ?? false));
        bool recordedCount = indices.Any(index => Count(archive.Lifetime, index) != 0);
        bool knownCounters = archive.Lifetime.FaultCounts != null && archive.Lifetime.FaultCounts.Length >= 18;

        ServiceEvidenceItem item = new ServiceEvidenceItem
        {
            Title = title,
            StatusText = reported ? "REPORTED AT READ" : historical || recordedCount ? "HISTORY RECORDED" : exposure ? "EXPOSURE RECORDED" : knownCounters ? "NO FLAGGED EVIDENCE" : "COUNTERS UNAVAILABLE",
            Evidence = knownCounters ? evidence : "Fault counters unavailable; zero counter placeholders below must not be interpreted as no events. " + evidence,
            Recommendation = recommendation,
            SortOrder = reported ? 3 : historical || recordedCount ? 2 : exposure ? 1 : 0
        };
        result.Items.Add(item);
        return item;
    }

    /// <summary>
    /// True for every code except 0 and the two codes 0xA000 and 0xA001, so context codes also
    /// count as fault codes here.
    /// </summary>
    public static bool IsFaultCode(ushort code) =>
        code is not 0 and not 0xA000 and not 0xA001;

    /// <summary>
    /// 0xA004 with status bit 0 clear is what the evaluator's texts call STOP-state LVt; with bit 0
    /// set it stays an ordinary fault.
    /// </summary>
    public static bool IsContextEvent(ushort code, ushort statusWord) =>
        code == 0xA009 || (code == 0xA004 && (statusWord & 0x0001) == 0);

    /// <summary>
    /// Sums the named counters. A missing array or an index past its end adds 0, so {2, 30} on 18
    /// counters returns counts[2].
    /// </summary>
    private static uint Count(ServiceLifetimeSummary lifetime, params int[] indices) =>
        indices.Aggregate(0u, (sum, index) =>
            sum + (lifetime.FaultCounts is { } counts && index < counts.Length ? counts[index] : 0u));
}
