/*
 * Names the two layouts an overprint stamp may use: centered or diagonal.
 */
namespace SeltaLor.Engine.Model
{
    public enum OverprintLayout
    {
        Centered,
        Diagonal
    }
}
