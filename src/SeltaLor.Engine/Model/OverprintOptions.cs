namespace SeltaLor.Engine.Model;

/// <summary>
/// User knobs for the last-resort overlay: photographs, scanned receipts.
/// </summary>
public sealed class OverprintOptions
{
    /// <summary>Overlay layout.</summary>
    public OverprintLayout Layout { get; set; } = OverprintLayout.Diagonal;

    /// <summary>Explicit rotation angle in degrees, for the diagonal layout. 0 takes the page diagonal.</summary>
    public double AngleDegrees { get; set; }

    /// <summary>Overlay size as a fraction of the page, in (0, 1].</summary>
    public double ScaleToPage { get; set; } = 0.7;

    /// <summary>Overlay opacity, in [0, 1]. Kept low so the content under it stays readable.</summary>
    public double Opacity { get; set; } = 0.35;

    /// <summary>
    /// Each access returns a new instance.
    /// </summary>
    public static OverprintOptions Default => new();

    public OverprintOptions Clone() => new()
    {
        Layout = Layout,
        AngleDegrees = AngleDegrees,
        ScaleToPage = ScaleToPage,
        Opacity = Opacity
    };
}
