/*
 * Immutable value and timestamp pair set once in the constructor; the value is not checked, so NaN
 * or infinity pass through.
 */
using System;

namespace MelriDor.Recording;

/// <summary>
/// One polled variable value and the time it was sampled.
/// </summary>
public sealed class CsvVariableSample
{
    public CsvVariableSample(double value, DateTimeOffset sampledAt)
    {
        Value = value;
        SampledAt = sampledAt;
    }

    public double Value { get; }
    public DateTimeOffset SampledAt { get; }
}
