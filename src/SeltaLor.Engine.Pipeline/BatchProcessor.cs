using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SeltaLor.Engine.Imaging;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Processing;
using UglyToad.PdfPig;

namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Orchestrates an end-to-end batch run: discover input files, stamp every
  /// page of each document, encode each rendered page to an image on disk, and
  /// apply the output naming template / preserved tree, overwrite policy, and
  /// per-document error isolation. Progress is reported per page.
  /// </summary>
  public sealed class BatchProcessor
  {
    private readonly StampEngine _engine;
    private readonly IImageCodec _codec;

    public BatchProcessor(StampEngine engine, IImageCodec codec)
    {
      // Both dependencies are required up front, so a run never fails partway through on a missing
      // engine or codec.
      _engine = engine ?? throw new ArgumentNullException("engine");
      _codec  = codec  ?? throw new ArgumentNullException("codec");
    }

    /// <summary>
    /// Batch entry point. <paramref name="limits"/>, when non-null, supplies the
    /// known page total and the disk guard.
    /// </summary>
    public BatchReport Process(string path, StampJob job, BatchOptions options, IProgress<BatchProgress> progress = null, CancellationToken cancellationToken = default, BatchLimits limits = null)
    {
      // An empty path is rejected the same way as null.
      if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
      if (job == null) throw new ArgumentNullException("job");
      if (options == null) throw new ArgumentNullException("options");

      var report = new BatchReport();
      var fileSkip = new SkipTally();
      var files = CollectWork(path, options, fileSkip);
      // The skip count is recorded before any page is stamped, so a cancelled or disk-halted run
      // still reports it.
      report.MarkSkipped(fileSkip.Count);
      int total = files.Count;
      // This counts documents that succeeded, or that failed and were recorded under
      // ContinueOnError. A cancelled document is not counted.
      int filesDone = 0;

      // Page total: precomputed by the caller (GUI estimate) or 0 = unknown.
      // When 0 the UI shows an indeterminate bar; otherwise a real percentage.
      int knownTotalPages = limits?.KnownTotalPages ?? 0;
      // This state advances only when a document succeeds. A failed document adds nothing to later
      // page offsets or document indices.
      var numState = new BatchNumberingState();

      foreach (var w in files)
      {
        if (cancellationToken.IsCancellationRequested)
        {
          // Cancellation is checked at each document boundary and reported with the cancelled flag
          // set. Documents already finished stay in the report.
          if (progress != null) progress.Report(new BatchProgress(filesDone, total, string.Empty, true, numState.PagesSoFar, knownTotalPages));
          return report;
        }

        // Disk guard: document boundaries are the back-pressure points.
        if (!EnsureDiskSpace(options, limits))
        {
          // A cancel answer from the disk guard is reported exactly like a user cancel.
          if (progress != null) progress.Report(new BatchProgress(filesDone, total, string.Empty, true, numState.PagesSoFar, knownTotalPages));
          return report;
        }

        // Report the file BEFORE encoding so the status line names the current
        // item while a multi-page document is still being processed.
        if (progress != null) progress.Report(new BatchProgress(filesDone, total, w.File, false, numState.PagesSoFar, knownTotalPages));

        // This returns false only on user cancellation. Any other exception propagates out of
        // Process unless ContinueOnError is set.
        if (ProcessOne(w.File, w.Root, job, options, report, numState, total, progress, filesDone, knownTotalPages, cancellationToken))
          filesDone++;
      }

      // The final report is flagged cancelled if cancellation arrived during the last document,
      // which returns false without throwing.
      if (progress != null) progress.Report(new BatchProgress(filesDone, total, string.Empty, cancellationToken.IsCancellationRequested, numState.PagesSoFar, knownTotalPages));
      return report;
    }

    /// <summary>
    /// Computes - WITHOUT rendering any page - the pre-flight signals:
    /// number of documents, TOTAL pages, and the LARGEST document's page count
    /// (the worst-case window input for the adaptive RAM estimate). Pure
    /// discovery + cheap open; no <see cref="StampEngine"/> / codec involvement.
    /// Skipped / unsupported files are not counted, mirroring
    /// <see cref="Process"/> exactly.
    /// </summary>
    public static BatchEstimate Estimate(string path, BatchOptions options)
    {
      if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
      if (options == null) throw new ArgumentNullException("options");

      // No tally is passed, so unsupported files are neither counted nor opened. A missing path
      // throws FileNotFoundException, as it does in Process.
      var files = CollectWork(path, options);
      int totalPages = 0;
      int maxPages = 0;
      foreach (var w in files)
      {
        int p = CountPages(w.File);
        totalPages += p;
        if (p > maxPages) maxPages = p;
      }
      return new BatchEstimate(files.Count, totalPages, maxPages);
    }

    /// <summary>Page count of one input for the estimate. PDF → PdfPig count;
    /// raster image → 1. An open failure counts as 1 (the per-document error path
    /// still reports it later — the estimate must never throw).</summary>
    private static int CountPages(string file)
    {
      try
      {
        // Only PDFs are opened. Every other routed kind counts as 1, and a zero-page PDF is also
        // counted as 1.
        if (InputRouting.FromPath(file) == InputKind.Pdf)
          using (var doc = PdfDocument.Open(file))
            return Math.Max(1, doc.NumberOfPages);
      }
      catch { /* unknown input — count as a single page for the estimate */ }
      return 1;
    }

    /// <summary>
    /// Disk guard: gated at every document boundary. Below
    /// <see cref="BatchLimits.DiskPauseThresholdBytes"/> the engine pauses and asks
    /// the host via <see cref="BatchLimits.OnDiskLow"/>; documents are NEVER
    /// silently dropped on <c>true</c>. Returns <c>false</c> only if the host
    /// answers cancel (or, with no hook, missing space — there must be no silent
    /// drop).
    /// </summary>
    private static bool EnsureDiskSpace(BatchOptions options, BatchLimits limits)
    {
      if (limits == null || limits.DiskPauseThresholdBytes <= 0) return true;     // gate disabled

      string dir = options.OutputDirectory;          // null ⇒ sibling output ⇒ source dir
      // With sibling output there is no single target drive to probe, so the gate is bypassed.
      if (string.IsNullOrEmpty(dir)) return true;    // cannot probe safely → no false pause

      // Each keep-going answer leads to a fresh probe, so the run proceeds only once free space
      // reaches the threshold. A host that keeps answering true is asked again on every pass.
      while (true)
      {
        long free = ProbeFreeSpace(dir, limits.FreeSpaceProbe);
        if (free == AdaptiveLimits.Unknown) return true;                          // unknown probe → no pause, no false positive
        if (free >= limits.DiskPauseThresholdBytes) return true;                 // sufficient → continue
        var onLow = limits.OnDiskLow;
        // With no hook, low space always stops the run.
        bool keep = onLow != null && onLow(free);                                // true = retry/keep-going
        if (!keep) return false;                                                  // host cancelled
      }
    }

    /// <summary>Free space (bytes) on <paramref name="dir"/>'s drive; -1 if it cannot
    /// be determined (caller then skips the gate rather than false-pausing).</summary>
    private static long ProbeFreeSpace(string dir, Func<string, long> probe)
    {
      if (probe != null)
      {
        // A throwing injected probe counts as Unknown, so the gate passes instead of aborting the
        // run.
        try { return probe(dir); } catch { return AdaptiveLimits.Unknown; }
      }

      try
      {
        // A relative directory is resolved against the current directory before its drive root is
        // taken.
        string root = Path.GetPathRoot(Path.GetFullPath(dir));
        if (string.IsNullOrEmpty(root)) return AdaptiveLimits.Unknown;
        return new DriveInfo(root).AvailableFreeSpace;
      }
      catch { return AdaptiveLimits.Unknown; }
    }

    /// <summary>
    /// A single-file input → its path; a directory →
    /// every supported file under it (per <see cref="BatchOptions"/>), tagged
    /// with the directory root so PreserveTree can compute relative paths.
    /// <paramref name="tally"/>, when non-null, counts files that
    /// could not be stamped because they are not supported input. This is the
    /// SAME enumeration that routes every stamped file, so the reported count can
    /// never disagree with what ran. Optional — <see cref="Estimate"/>
    /// passes null (pre-flight only discovers).
    /// </summary>
    private static List<WorkItem> CollectWork(string path, BatchOptions options, SkipTally tally = null)
    {
      var list = new List<WorkItem>();
      if (Directory.Exists(path))
      {
        string root = Path.GetFullPath(path);
        // Skip anything under the OUTPUT directory so a batch whose output
        // dir lives inside the scanned input tree never re-ingests its own prior outputs.
        string excludeDir = string.IsNullOrEmpty(options.OutputDirectory) ? null : Path.GetFullPath(options.OutputDirectory);
        foreach (var f in EnumerateSupported(root, options.Recursive, excludeDir, tally))
          list.Add(new WorkItem(f, root));
      }
      else if (File.Exists(path))
      {
        // A single file outside any batch: no relative tree to preserve,
        // the root is the file's own directory.
        string root = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        list.Add(new WorkItem(Path.GetFullPath(path), root));
      }
      else
      {
        // This exception type and message are thrown by both Process and Estimate.
        throw new FileNotFoundException("Chemin introuvable.", path);
      }
      return list;
    }

    private static IEnumerable<string> EnumerateSupported(string root, bool recursive, string excludeDir, SkipTally tally = null)
    {
      SearchOption opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
      // The trailing separator stops "C:\data\out" from also excluding a sibling folder such as
      // "C:\data\outbox".
      string exclude = string.IsNullOrEmpty(excludeDir) ? null : AppendSeparator(excludeDir);
      // Deterministic document list: ordinal order, identical on Windows and Linux.
      // The Directory.EnumerateFiles order is a native-FS artifact (NTFS vs ext4);
      // sorting removes that platform dependence.
      var files = new List<string>(Directory.EnumerateFiles(root, "*", opt));
      files.Sort(StringComparer.Ordinal);
      foreach (var f in files)
      {
        // The comparison is ordinal, which makes it case-sensitive, so a differently cased output
        // path is not excluded.
        if (exclude != null && Path.GetFullPath(f).StartsWith(exclude, StringComparison.Ordinal)) continue;

        // ROUTING: only INPUT CONTENT is batchable.
        if (!InputRouting.IsSupported(f))
        {
          // Only a file that aspires to be DOCUMENT INPUT and fails to qualify
          // is counted. A Thumbs.db / desktop.ini / extensionless metadata file
          // is housekeeping, not input — `IsBatchNoise` owns that definition.
          if (tally != null && !IsBatchNoise(f)) tally.Count++;
          continue;
        }

        yield return f;
      }
    }

    /// <summary>
    /// True when <paramref name="path"/> is not document input and batching is
    /// right to leave it behind silently: an extensionless file or a well-known
    /// metadata file (Thumbs.db, desktop.ini, .DS_Store). Everything else
    /// unrouted is document input that failed to qualify.
    /// </summary>
    private static bool IsBatchNoise(string path)
    {
      // Any file with no extension is noise, whatever its name.
      if (string.IsNullOrEmpty(Path.GetExtension(path))) return true;

      var name = Path.GetFileName(path);
      return string.Equals(name, "Thumbs.db", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, ".DS_Store", StringComparison.OrdinalIgnoreCase);
    }

    private bool ProcessOne(string file, string root, StampJob job, BatchOptions options, BatchReport report, BatchNumberingState numState, int docCount, IProgress<BatchProgress> progress, int filesDone, int knownTotalPages, CancellationToken cancellationToken = default)
    {
      string outDir;
      int pageOffset;
      // Track output paths written so far so a cancellation mid-document can
      // clean up the partial outputs — the next run regenerates the full
      // document instead of trusting a half-baked set.
      var written = new List<string>();
      // Per-page results accumulated inside the streaming visitor; folded
      // into the BatchReport once streaming returns.
      var pageResults = new List<PageResult>();

      try
      {
        // The batch-wide page total is passed as 0 here, meaning unknown to the engine, even when
        // the caller knows it.
        BatchNumberingContext batchCtx = new BatchNumberingContext(numState.DocsSoFar, docCount, numState.PagesSoFar, 0);
        // The offset is captured before streaming. numState only advances after the whole document
        // succeeds.
        pageOffset = numState.PagesSoFar;
        outDir = ResolveOutputDirectory(file, root, options);

        // Always go through the streaming visitor: pages are consumed
        // sequentially, so peak memory stays bounded by the render window
        // regardless of the output format.
        _engine.ProcessFileStreaming(file, job, batchCtx,
          (StampedPage sp, int pageCount) =>
          {
            // Observe cancellation between pages. Partially-baked output is
            // deleted before the cancellation propagates — a cancelled batch
            // must not leave its last-rendered page behind.
            cancellationToken.ThrowIfCancellationRequested();

            string encodedPath = null;
            // A page with no image still yields a PageResult, with a null output path.
            if (sp.Image != null)
            {
              // The directory is created lazily, so a document with no rendered pages creates no
              // folder.
              Directory.CreateDirectory(outDir);
              string fn = OutputNaming.ResolveFileName(options.NamingTemplate, file, sp.PageIndex, pageCount, sp.Status, job.OutputFormat, job.Profile?.Name);
              string wanted = Path.Combine(outDir, fn);
              encodedPath = ResolveCollision(wanted, options.Overwrite);
              _codec.Encode(sp.Image, encodedPath);
              // A path is recorded only after Encode returns. Only recorded paths are removed on
              // cancel or failure.
              written.Add(encodedPath);
            }
            pageResults.Add(sp.ToPageResult(encodedPath));

            if (progress != null)
              progress.Report(new BatchProgress(filesDone, docCount, file, false, pageOffset + sp.PageIndex + 1, knownTotalPages));
          }, cancellationToken);

        // The document enters the report only after every page has streamed.
        report.Add(new DocumentResult(file, pageResults, null));
        // Every visited page advances the offset, including pages with no image.
        numState.Advance(pageResults.Count);
        return true;
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        // User cancel: do NOT commit a half-recorded document into the report
        // (it would otherwise live there as a partial success) and do NOT
        // leave half-baked output files on disk.
        foreach (var p in written)
        {
          // Deletion is best-effort. A file that cannot be removed is left in place without an
          // error.
          try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
        return false;
      }
      catch (Exception ex)
      {
        // Clean up partial outputs also on document-level failure, per the same
        // reasoning — a failed document on resume must regenerate from scratch.
        foreach (var p in written)
        {
          try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
        if (options.ContinueOnError)
        {
          // A failed document returns true, so filesDone counts it. numState is not advanced, so
          // the next document reuses this index and page offset.
          report.Add(DocumentResult.Failed(file, ex.Message));
          return true;
        }
        // Without ContinueOnError, one bad document ends the whole batch and the report built so
        // far is not returned.
        throw;
      }
    }

    /// <summary>
    /// Directory an output goes into: sibling of the source by default; the output
    /// directory itself, OR — when a tree is preserved — the source's subtree path
    /// (relative to the batch root) re-created under the output directory.
    /// </summary>
    public static string ResolveOutputDirectory(string file, string root, BatchOptions options)
    {
      // Path.GetDirectoryName returns null for a drive root, so the batch root is used instead.
      string srcDir = Path.GetDirectoryName(file) ?? root;
      if (string.IsNullOrEmpty(options.OutputDirectory)) return srcDir;
      // Flat output can bring same-named files from different subfolders together. They are then
      // handled by ResolveCollision's suffix or overwrite rule.
      if (!options.PreserveTree) return options.OutputDirectory;
      // When the source directory lies outside the batch root (a single
      // file whose own dir is the root, or an odd path), do NOT re-create the
      // source's absolute subtree under the output dir — fall back to the output dir.
      string rel = GetRelativePath(root, srcDir);
      // With root C:\in, source C:\in\a\b and output D:\out, files go to D:\out\a\b. A source
      // directory equal to the root gives an empty rel and the output directory itself.
      return rel.Length > 0 ? Path.Combine(options.OutputDirectory, rel) : options.OutputDirectory;
    }

    /// <summary>
    /// Overwrite policy: when false, append an increasing suffix at the COLLISION
    /// step only, so the original stem (the deliverable identity) is never inflated.
    /// </summary>
    private static string ResolveCollision(string desiredPath, bool overwrite)
    {
      // With overwrite on, an existing file at the path is simply replaced.
      if (overwrite || !File.Exists(desiredPath)) return desiredPath;
      string dir = Path.GetDirectoryName(desiredPath) ?? ".";
      string name = Path.GetFileNameWithoutExtension(desiredPath);
      string ext = Path.GetExtension(desiredPath);
      for (int i = 1; i < int.MaxValue; i++)
      {
        // For example, "scan.png" becomes "scan-1.png", then "scan-2.png", taking the first free
        // name.
        string candidate = Path.Combine(dir, string.Format("{0}-{1}{2}", name, i, ext));
        if (!File.Exists(candidate)) return candidate;
      }
      return desiredPath;
    }

    /// <summary>
    /// If <paramref name="basePath"/> is a prefix of <paramref name="path"/>, returns
    /// the remainder; otherwise returns the empty string, which
    /// makes PreserveTree fall back to the output directory.
    /// </summary>
    private static string GetRelativePath(string basePath, string path)
    {
      string baseFull = AppendSeparator(Path.GetFullPath(basePath));
      string full = Path.GetFullPath(path);
      // The comparison is ordinal, so a root that differs only in letter case counts as outside
      // and falls back to the output directory.
      if (full.StartsWith(baseFull, StringComparison.Ordinal))
        return full.Substring(baseFull.Length);
      return string.Empty;
    }

    private static string AppendSeparator(string dir)
      => dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
        ? dir
        : dir + Path.DirectorySeparatorChar;

    private readonly struct WorkItem
    {
      public readonly string File;
      public readonly string Root;
      public WorkItem(string file, string root) { File = file; Root = root; }
    }

    /// <summary>
    /// A reference type lets the iterator update the count, since iterator methods cannot take ref
    /// parameters.
    /// </summary>
    private sealed class SkipTally { public int Count; }

    /// <summary>
    /// One instance is shared across every ProcessOne call of a run. It only advances after a
    /// document fully succeeds.
    /// </summary>
    private sealed class BatchNumberingState
    {
      public int PagesSoFar;
      public int DocsSoFar;

      public void Advance(int pages)
      {
        PagesSoFar += pages;
        DocsSoFar++;
      }
    }
  }
}
