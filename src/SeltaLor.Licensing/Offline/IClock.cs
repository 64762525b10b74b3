using System;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Abstraction horloge pour la logique offline.</summary>
    public interface IClock
    {
        /// <summary>
        /// Injected so offline time checks can be tested with a fixed clock.
        /// </summary>
        DateTime UtcNow { get; }
    }
}
