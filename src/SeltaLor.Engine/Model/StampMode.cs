namespace SeltaLor.Engine.Model
{
    /// <summary>
    /// Normal placement searches for space; Overprint stamps over content.
    /// </summary>
    public enum StampMode
    {
        Normal,
        Overprint,
        /// <summary>Normal placement with the primary stamp only: additional stamp layers are not stacked.</summary>
        Replace
    }
}
