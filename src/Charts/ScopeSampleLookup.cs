/*
 * Binary searches over points, which must be sorted ascending by X. TryFindNearestSample returns
 * the X nearest a target within [minimum, maximum]. TryGetValueAtSample returns Y at an exact X
 * match, using the last match when X values repeat. Both return false with NaN on null, empty or
 * non-finite input.
 */
using System;
using System.Collections.Generic;
using OxyPlot;

namespace MelriDor.Charts;

internal static class ScopeSampleLookup
{
    public static bool TryFindNearestSample(
        IReadOnlyList<DataPoint>? points,
        double target,
        double minimum,
        double maximum,
        out double sample)
    {
        sample = double.NaN;
        if (points == null || points.Count == 0 ||
            !IsFinite(target) || !IsFinite(minimum) || !IsFinite(maximum) || minimum > maximum)
        {
            return false;
        }

        // first is the first index with X at or above minimum, and end is the last index with X at
        // or below maximum.
        int first = LowerBound(points, minimum);
        int end = UpperBound(points, maximum) - 1;
        if (first > end || first >= points.Count || end < 0)
        {
            return false;
        }

        // For X = 0,1,2,3 with range [0.5,2.5] and target 2.4: first=1, end=2, LowerBound gives 3
        // and is clamped to 2, so lower=1. Since 0.4 < 1.4 the result is 2. Ties go to the lower
        // index.
        int upper = Math.Max(first, Math.Min(end, LowerBound(points, target)));
        int lower = Math.Max(first, upper - 1);
        int index = Math.Abs(points[lower].X - target) <= Math.Abs(points[upper].X - target) ? lower : upper;
        sample = points[index].X;
        return IsFinite(sample);
    }

    public static bool TryGetValueAtSample(IReadOnlyList<DataPoint>? points, double sample, out double value)
    {
        value = double.NaN;
        if (points == null || points.Count == 0 || !IsFinite(sample))
        {
            return false;
        }

        // This is the last index with X at or below sample, so among repeated X values the last
        // one is read.
        int index = UpperBound(points, sample) - 1;
        if (index < 0 || points[index].X != sample)
        {
            return false;
        }

        value = points[index].Y;
        return IsFinite(value);
    }

    public static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Returns the first index whose X is at or above sample, or Count if there is none.
    /// </summary>
    private static int LowerBound(IReadOnlyList<DataPoint> points, double sample)
    {
        int first = 0;
        int count = points.Count;
        while (first < count)
        {
            int step = first + ((count - first) / 2);
            if (points[step].X < sample)
            {
                first = step + 1;
            }
            else
            {
                count = step;
            }
        }

        return first;
    }

    /// <summary>
    /// Returns the first index whose X is above sample, or Count if there is none.
    /// </summary>
    private static int UpperBound(IReadOnlyList<DataPoint> points, double sample)
    {
        int first = 0;
        int count = points.Count;
        while (first < count)
        {
            int step = first + ((count - first) / 2);
            if (points[step].X <= sample)
            {
                first = step + 1;
            }
            else
            {
                count = step;
            }
        }

        return first;
    }
}
