namespace SeltaLor.Engine.Model;

/// <summary>
/// Placement settings of a profession: margins, preferred anchor, search
/// step and scoring weights.
/// </summary>
public sealed class BusinessProfile
{
    /// <summary>
    /// Name only labels the profile. Placement never reads it.
    /// </summary>
    public string Name { get; set; } = "default";

    /// <summary>
    /// Free area required around the stamp, counted in pixels.
    /// </summary>
    public int SafetyMarginPx { get; set; } = 12;

    /// <summary>
    /// Margin from the page edge: the stamp never lands within
    /// <c>EdgeMarginPx</c> of the edge.
    /// </summary>
    public int EdgeMarginPx { get; set; } = 24;

    /// <summary>
    /// Preferred placement anchor when free space allows:
    /// by default the bottom right.
    /// </summary>
    public PreferredAnchor PreferredAnchor { get; set; } = PreferredAnchor.BottomRight;

    /// <summary>
    /// Candidate grid step in pixels. The placement engine walks this grid
    /// and prefers the free zone nearest
    /// <see cref="PreferredAnchor"/>. 1 = every pixel (slowest path);
    /// larger = faster but coarser.
    /// </summary>
    public int SearchStep { get; set; } = 1;

    /// <summary>Cost factor for distance between candidate zone and <see cref="PreferredAnchor"/>.</summary>
    public long CornerWeight { get; set; } = 1;

    /// <summary>
    /// Cost factor for candidate zone distance from previous placement,
    /// so consecutive stamps do not teleport from one corner to the other.
    /// </summary>
    public long ConsistencyWeight { get; set; } = 4;

    /// <summary>Standard profile: free area all around, the bottom right preferred when space allows.</summary>
    public static BusinessProfile Default => new();

    /// <summary>A legal profile. Best free zone, anchored bottom right when available.</summary>
    public static BusinessProfile Legal => new()
    {
        Name = "juridique",
        PreferredAnchor = PreferredAnchor.BottomRight
    };
}
