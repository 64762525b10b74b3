namespace SeltaLor.Engine.Model
{
    /// <summary>
    /// Normal placement searches for space; Overprint stamps over content.
    /// </summary>
    public enum StampMode
    {
        Normal,
        Overprint
    }
}
