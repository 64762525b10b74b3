namespace SeltaLor.Engine.Pipeline
{
  /// <summary>Pre-flight estimate of a batch run, computed WITHOUT rendering any
  /// page. Immutable value.</summary>
  public readonly struct BatchEstimate
  {
    /// <summary>Number of input documents discovered.</summary>
    public readonly int FileCount;

    /// <summary>Total pages across all documents (1 for a raster image input).</summary>
    public readonly int TotalPages;

    /// <summary>Page count of the LARGEST single document — the worst-case window
    /// input for the adaptive RAM estimate.</summary>
    public readonly int MaxPagesPerDoc;

    /// <summary>
    /// Values are stored unchecked. Estimate only ever supplies non-negative counts.
    /// </summary>
    public BatchEstimate(int fileCount, int totalPages, int maxPagesPerDoc)
    {
      FileCount = fileCount; TotalPages = totalPages; MaxPagesPerDoc = maxPagesPerDoc;
    }

    /// <summary>
    /// MaxPagesPerDoc 0 makes EstimatePeakMemoryBytes return Unknown rather than a size.
    /// </summary>
    public static BatchEstimate Empty { get { return new BatchEstimate(0, 0, 0); } }
  }
}
