/*
 * Two editions with explicit values; default(Edition) is Solo, value 0.
 */
namespace SeltaLor.Licensing.Model
{
    public enum Edition
    {
        Solo = 0,
        Cabinet = 1
    }
}
