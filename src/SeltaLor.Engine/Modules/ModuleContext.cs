using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Modules;

/// <summary>
/// Read-only page context handed to every module: page geometry + the
/// rectangle of the stamp just placed (if any), so a module can react to the
/// stamp's position instead of re-detecting it.
///
/// <see cref="PageIndex"/>/<see cref="PageCount"/> stay LOCAL to the current
/// document; the <c>Document*</c>/<c>GlobalPage*</c> members place the page
/// within a batch of several documents.
/// </summary>
public readonly struct ModuleContext
{
    /// <summary>
    /// PageIndex is 0-based within the current document.
    /// </summary>
    public int PageIndex { get; }
    public int PageCount { get; }
    public int PageWidth { get; }
    public int PageHeight { get; }
    public int Dpi { get; }

    /// <summary>Rectangle where the stamp landed, or null if none was placed (e.g. Manual).</summary>
    public IntRect? StampRect { get; }

    /// <summary>0-based index of the current document within the batch.</summary>
    public int DocumentIndex { get; }

    /// <summary>Number of documents (1 for single-document mode).</summary>
    public int DocumentCount { get; }

    /// <summary>0-based index of the page across all documents (== <see cref="PageIndex"/> in single mode).</summary>
    public int GlobalPageIndex { get; }

    /// <summary>Number of pages across all documents (== <see cref="PageCount"/> in single mode).</summary>
    public int GlobalPageCount { get; }

    public ModuleContext(int pageIndex, int pageCount, int pageWidth, int pageHeight,
        int dpi, IntRect? stampRect,
        int documentIndex, int documentCount, int globalPageIndex, int globalPageCount)
    {
        PageIndex = pageIndex;
        PageCount = pageCount;
        // Page size is in pixels, the same units as StampRect.
        PageWidth = pageWidth;
        PageHeight = pageHeight;
        Dpi = dpi;
        StampRect = stampRect;
        DocumentIndex = documentIndex;
        DocumentCount = documentCount;
        GlobalPageIndex = globalPageIndex;
        GlobalPageCount = globalPageCount;
    }

    /// <summary>
    /// Convenient constructor for the single-document mode: the "global"
    /// values are copied from the local ones, and the document index is set to
    /// 0, since a single document is document 0.
    /// </summary>
    public ModuleContext(int pageIndex, int pageCount, int pageWidth, int pageHeight,
        int dpi, IntRect? stampRect)
        : this(pageIndex, pageCount, pageWidth, pageHeight, dpi, stampRect,
               documentIndex: 0, documentCount: 1,
               globalPageIndex: pageIndex, globalPageCount: pageCount)
    {
    }

    /// <summary>1-based page number (page index + 1), for human-readable indicators.</summary>
    public int PageNumber => PageIndex + 1;
}
