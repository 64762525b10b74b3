/*
 * Declares reading anchor slot readings as a list and writing an AnchorState.
 */
using System.Collections.Generic;

namespace SeltaLor.Licensing.Offline
{
    public interface IAnchorStore
    {
        IReadOnlyList<AnchorSlotReading> ReadSlots();
        void WriteAll(AnchorState state);
    }
}
