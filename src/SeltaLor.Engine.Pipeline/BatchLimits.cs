using System;

namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Adaptive limits wired into <see cref="BatchProcessor.Process"/>.
  /// All members have safe defaults: an instance with
  /// <see cref="DiskPauseThresholdBytes"/>=0 is a "no-disk-gate" configuration
  /// (continuous streaming without back-pressure).
  /// </summary>
  public sealed class BatchLimits
  {
    /// <summary>
    /// Page total of the whole batch, computed (e.g. via
    /// <see cref="BatchProcessor.Estimate(string,Processing.BatchOptions)"/>) BEFORE
    /// the first page renders, so progress can expose <c>PagesTotal</c>. 0 = unknown.
    /// </summary>
    public int KnownTotalPages { get; set; } = 0;

    /// <summary>
    /// Below this much free space on the OUTPUT drive, the engine pauses and asks
    /// the host via <see cref="OnDiskLow"/>. 0 = no disk gate.
    /// </summary>
    public long DiskPauseThresholdBytes { get; set; } = 0L;

    /// <summary>
    /// Injectable free-space probe (bytes). When null, a <see cref="System.IO.DriveInfo"/>
    /// free-space query on the output directory is used; tests replace this to avoid
    /// real disk measurement.
    /// </summary>
    public Func<string, long> FreeSpaceProbe { get; set; }

    /// <summary>
    /// Hook the host (GUI keep-going dialog) into the disk-low decision. <c>true</c>
    /// = "retry"/"keep going", <c>false</c> = "cancel". When null, a low disk
    /// cancels the run.
    /// </summary>
    public Func<long, bool> OnDiskLow { get; set; }
  }
}
