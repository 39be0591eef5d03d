using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Accumulates evidence per ordered PoP pair across target snapshots and builds <see cref="AtlasPopMatrixCell"/> rows from the accumulators.
/// </summary>
internal static class AtlasPopMatrixPopAggregation
{
    /// <summary>Probe aggregate; adds sample-weighted RTT and counts while leaving path-trace RTT unchanged.</summary>
    internal static void MergeProbeAggregate(
        Dictionary<(Guid SourcePop, Guid TargetPop), PopCellAccumulator> popCells,
        Guid sourcePop,
        Guid targetPop,
        double? avgRtt,
        int samples,
        int failures)
    {
        // The diagonal, where source equals target, is never stored. Every merge ignores it, so
        // ToCells emits no self cells.
        if (sourcePop == targetPop)
        {
            return;
        }

        var k = (sourcePop, targetPop);
        if (!popCells.TryGetValue(k, out var acc))
        {
            acc = new PopCellAccumulator();
        }

        // Only positive averages with samples feed the weighted mean. For example, 10 ms over 4
        // samples plus 20 ms over 1 gives 90 / 5 = 18 ms. The sample and failure totals below
        // still count samples that had no RTT.
        if (avgRtt is > 0 && samples > 0)
        {
            acc.RttSum += avgRtt.Value * samples;
            acc.RttSamples += samples;
        }

        acc.Samples += samples;
        acc.Failures += failures;
        // The write-back is needed when the accumulator was newly created. For an existing entry
        // it is the same reference.
        popCells[k] = acc;
    }

    /// <summary>Path trace latency evidence: merge maximum milliseconds across snapshots per PoP pair.</summary>
    internal static void MergePathTraceRtt(
        Dictionary<(Guid SourcePop, Guid TargetPop), PopCellAccumulator> popCells,
        Guid sourcePop,
        Guid targetPop,
        double? latestRttMs)
    {
        if (sourcePop == targetPop || latestRttMs is null or <= 0d)
        {
            return;
        }

        var k = (sourcePop, targetPop);
        if (!popCells.TryGetValue(k, out var acc))
        {
            acc = new PopCellAccumulator();
        }

        // A stored value of zero or less is treated as absent, so the first positive value
        // replaces it instead of being compared with it.
        acc.PathTraceRttMs = acc.PathTraceRttMs is null or <= 0d
            ? latestRttMs
            : Math.Max(acc.PathTraceRttMs.Value, latestRttMs.Value);

        popCells[k] = acc;
    }

    /// <summary>Path-trace traceroute packet-loss percentage: merge maximum across snapshots per ordered PoP pair.</summary>
    internal static void MergePathTraceLoss(
        Dictionary<(Guid SourcePop, Guid TargetPop), PopCellAccumulator> popCells,
        Guid sourcePop,
        Guid targetPop,
        double? latestLossPercent)
    {
        // Unlike the RTT merges, a loss of 0 is accepted and kept, because 0 % is a real
        // measurement.
        if (sourcePop == targetPop || latestLossPercent is null)
        {
            return;
        }

        var k = (sourcePop, targetPop);
        if (!popCells.TryGetValue(k, out var acc))
        {
            acc = new PopCellAccumulator();
        }

        acc.PathTraceLossPercent = acc.PathTraceLossPercent is null
            ? latestLossPercent
            : Math.Max(acc.PathTraceLossPercent.Value, latestLossPercent.Value);

        popCells[k] = acc;
    }

    /// <summary>
    /// Latest ICMP/TCP RTT into <see cref="AtlasPopMatrixCell.LatestIcmpTcpRttMs"/>, keeping the maximum across snapshot merges.
    /// </summary>
    internal static void MergeLatestIcmpTcpRtt(
        Dictionary<(Guid SourcePop, Guid TargetPop), PopCellAccumulator> popCells,
        Guid sourcePop,
        Guid targetPop,
        double? latestRttMs)
    {
        if (sourcePop == targetPop || latestRttMs is null or <= 0d)
        {
            return;
        }

        var k = (sourcePop, targetPop);
        if (!popCells.TryGetValue(k, out var acc))
        {
            acc = new PopCellAccumulator();
        }

        acc.LatestIcmpTcpRttMs = acc.LatestIcmpTcpRttMs is null or <= 0d
            ? latestRttMs
            : Math.Max(acc.LatestIcmpTcpRttMs.Value, latestRttMs.Value);

        popCells[k] = acc;
    }

    /// <summary>
    /// AvgRttMs is null when no positive RTT was ever merged, so it is never reported as zero.
    /// SampleCount may still be positive in that case.
    /// </summary>
    internal static IReadOnlyList<AtlasPopMatrixCell> ToCells(Dictionary<(Guid SourcePop, Guid TargetPop), PopCellAccumulator> popCells)
        => popCells.Select(kv => new AtlasPopMatrixCell
        {
            SourcePopId = kv.Key.SourcePop,
            TargetPopId = kv.Key.TargetPop,
            AvgRttMs = kv.Value.RttSamples > 0 ? kv.Value.RttSum / kv.Value.RttSamples : null,
            PathTraceRttMs = kv.Value.PathTraceRttMs,
            PathTraceLossPercent = kv.Value.PathTraceLossPercent,
            LatestIcmpTcpRttMs = kv.Value.LatestIcmpTcpRttMs,
            SampleCount = kv.Value.Samples,
            FailureCount = kv.Value.Failures
        }).ToList();

    /// <summary>
    /// This is a mutable class held by reference in the dictionary. RttSum and RttSamples cover
    /// only the weighted RTT inputs, while Samples and Failures count every probe aggregate.
    /// </summary>
    internal sealed class PopCellAccumulator
    {
        public double RttSum;
        public int RttSamples;
        public int Samples;
        public int Failures;

        /// <summary>Path-trace RTT; maximum across snapshots for this ordered pair.</summary>
        public double? PathTraceRttMs;

        /// <summary>Traceroute percentage loss; maximum across snapshots for this ordered pair.</summary>
        public double? PathTraceLossPercent;

        /// <summary>Latest ICMP/TCP RTT; maximum across snapshots for this ordered pair.</summary>
        public double? LatestIcmpTcpRttMs;
    }
}
