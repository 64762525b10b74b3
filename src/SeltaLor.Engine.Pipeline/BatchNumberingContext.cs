namespace SeltaLor.Engine.Pipeline
{
  /// <summary>
  /// Batch context in which a single document's pages are stamped. Lets the
  /// engine embed DOCUMENT_INDEX (index of the current document within the
  /// batch) and PAGE_NUM_GLOBAL (cumulative page count from the start of the
  /// batch) alongside the intra-document PAGE_NUMBER / PAGE_COUNT tokens.
  /// </summary>
  public readonly struct BatchNumberingContext
  {
    /// <summary>0-based index of this document within the batch.</summary>
    public readonly int DocumentIndex;

    /// <summary>Total number of documents in the batch. 1 = single-doc run.</summary>
    public readonly int DocumentCount;

    /// <summary>Cumulative page count (across all preceding documents) at the
    /// start of this document. Add to a page's 0-based PageIndex to get its
    /// global 1-based page number.</summary>
    public readonly int PageOffset;

    /// <summary>Total pages across the ENTIRE batch. 0 = unknown / not yet
    /// pre-scanned.</summary>
    public readonly int GlobalPageCount;

    /// <summary>
    /// No validation. For example, the third document after documents of 5 and 3 pages gets index 2
    /// and offset 8, so its first page (PageIndex 0) is global page 9.
    /// </summary>
    public BatchNumberingContext(int documentIndex, int documentCount, int pageOffset, int globalPageCount)
    {
      DocumentIndex   = documentIndex;
      DocumentCount   = documentCount;
      PageOffset      = pageOffset;
      GlobalPageCount = globalPageCount;
    }

    /// <summary>
    /// Null object — single-document context. Yields DOCUMENT_INDEX=0 and
    /// DOCUMENT_COUNT=1.
    /// </summary>
    public static BatchNumberingContext Single { get { return new BatchNumberingContext(0, 1, 0, 0); } }
  }
}
