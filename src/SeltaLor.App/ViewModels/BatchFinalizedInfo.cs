namespace SeltaLor.App.ViewModels;

/// <summary>
/// 批处理流程结束后交给视图层的产物信息 —— 结果面板"压层后 N 份"总结、
/// reveal-in-shell 定位、成功 toast 格式的全部输入。
/// 压层/PDF 合成等合同语义写在这里(业务代码),视图层只消费,不得自行解读格式
/// (合同:视图层不含合同逻辑)。
/// </summary>
public sealed class BatchFinalizedInfo
{
    /// <summary>
    /// Immutable summary built once per batch; the view reads it only and must not reinterpret
    /// output formats.
    /// </summary>
    public BatchFinalizedInfo(string outputDirectory, int writtenCount, bool isPdf,
                              string firstDeliverablePath = null, bool wasCancelled = false)
    {
        OutputDirectory = outputDirectory;
        WrittenCount = writtenCount;
        IsPdf = isPdf;
        // Null when no deliverable was produced; OutputDirectory is then the only target for "open
        // folder".
        FirstDeliverablePath = firstDeliverablePath;
        WasCancelled = wasCancelled;
    }

    /// <summary>批的输出目录(toast"打开文件夹"的兜底目标,也是产物所在目录)。</summary>
    public string OutputDirectory { get; }

    /// <summary>压层/序列后交付的照片份数。</summary>
    public int WrittenCount { get; }

    /// <summary>是否 PDF 交付。</summary>
    public bool IsPdf { get; }

    /// <summary>首张可交付产物的绝对路径;全败 null(结果摘要"查看产物"用)。</summary>
    public string FirstDeliverablePath { get; }

    /// <summary>终态是否为协作取消。</summary>
    public bool WasCancelled { get; }
}
