using System;

namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Adaptive ceilings for the batch pipeline, grounded on the measured C#
  /// pipeline figures.
  ///
  /// What is grounded in shipped machinery:
  ///  - the peak working set is bounded by the RENDER window, never by the
  ///    accumulated output;
  ///  - the DOP is bounded by BOTH cores−1 and RAM / per-worker budget, because
  ///    concurrent docs each hold their own rasters.
  /// </summary>
  public static class AdaptiveLimits
  {
    /// <summary>Estimated working set for one worst-case page.</summary>
    public const long EstimatedBytesPerPage = 18L * 1024 * 1024;

    /// <summary>Sliding render window: only this many pages are ever held
    /// rasterised, so the peak is CONSTANT and independent of page count or of
    /// the number of outputs.</summary>
    public const int StreamWindowPages = 3;

    /// <summary>RAM budget one concurrent worker is allowed.</summary>
    public const long BytesPerWorkerBudget = 6L * EstimatedBytesPerPage;

    /// <summary>RAM floor. Below this, no autotune: the run is serialised and
    /// the operator informed.</summary>
    public const long MinRamFloorBytes = 1L * 1024 * 1024 * 1024; // 1 GiB

    /// <summary>Hard cap on concurrency regardless of hardware.</summary>
    public const int MaxDegreeCap = 4;

    /// <summary>Disk guard: pause below this margin before the next document
    /// lands. Documents are never silently dropped.</summary>
    public const long DiskGuardMarginBytes = 500L * 1024 * 1024;   // 500 MiB

    /// <summary>Estimated size of one output page on disk, used for the
    /// pre-bind deliverable estimate (<see cref="EstimateOutputBytes"/>).</summary>
    public const long EstimatedDeliverableBytesPerPage = 2L * 1024 * 1024; // 2 MiB

    public const long DiskPauseThresholdBytes = 300L * 1024 * 1024;

    /// <summary>Marker for an unknown hardware fact (probe failed) — callers
    /// treat it as "no constraint" rather than guessing.</summary>
    public const long Unknown = -1;

    /// <summary>Safe DOP: min( cores − 1 , RAM / per-worker-budget ), at least 1.</summary>
    public static int DegreeOfParallelism(int cpuCores, long ramAvailableBytes)
    {
      // One core is left free for the host, so 8 cores gives 7 workers. Zero or negative cores
      // means the probe failed and yields 1. A single core gives 0, which is lifted to 1 below.
      int byCores = cpuCores > 0 ? cpuCores - 1 : 1;
      // The per-worker budget is 6 × 18 MiB = 108 MiB, so 4 GiB allows 37 workers and 1 GiB allows
      // 9. Math.Min keeps the int cast from overflowing on very large RAM values.
      int byRam   = ramAvailableBytes > 0
        ? (int)Math.Min(int.MaxValue, ramAvailableBytes / BytesPerWorkerBudget)
        : int.MaxValue;          // RAM unknown → no memory voice, cores decide

      // For example, 8 cores with 4 GiB gives min(7, 37) = 7, which the cap cuts to 4. With 100
      // MiB free, byRam is 0 and the floor makes it 1.
      int p = Math.Min(byCores, byRam);
      if (p < 1) p = 1;                       // never parallelise below 1
      if (p > MaxDegreeCap) p = MaxDegreeCap; // hard cap
      return p;
    }

    /// <summary>True when the calibrated serial floor must apply:
    /// an old / low-core box or a near-exhausted RAM. Unknown hardware is NOT
    /// a floor (too cautious would serialise fast machines for no reason).</summary>
    public static bool IsLowEndCpuRam(int cpuCores, long ramAvailableBytes)
    {
      // Zero or negative values mean the probe failed and never trigger the floor. Exactly 1 or 2
      // cores does.
      bool lowCpu = cpuCores > 0 && cpuCores <= 2;
      bool lowRam = ramAvailableBytes > 0 && ramAvailableBytes < MinRamFloorBytes;
      return lowCpu || lowRam;
    }

    /// <summary>Pre-bind peak estimate: bounded by the render window (the largest
    /// document that will be parallel-rendered), independent of total pages.</summary>
    public static long EstimatePeakMemoryBytes(int maxPagesPerDoc)
    {
      // A non-positive page count yields Unknown (-1) rather than 0, so callers can tell a missing
      // estimate from a tiny one.
      if (maxPagesPerDoc <= 0) return Unknown;
      // A 1-page document gives 18 MiB. A 200-page document still gives only 3 × 18 = 54 MiB.
      int rendered = Math.Min(maxPagesPerDoc, StreamWindowPages);
      return (long)rendered * EstimatedBytesPerPage;
    }

    /// <summary>Pre-bind estimate of the final deliverable payload for a planned
    /// batch. This is NOT peak RAM — local-file output still streams through the
    /// 3-page window — but it is the signal for disk exhaustion: image output can
    /// dominate even when the raster working set stays constant.</summary>
    public static long EstimateOutputBytes(int totalPages)
    {
      // Here 100 pages gives 200 MiB. The long cast keeps large totals from overflowing.
      if (totalPages <= 0) return 0;
      return (long)totalPages * EstimatedDeliverableBytesPerPage;
    }
  }
}
