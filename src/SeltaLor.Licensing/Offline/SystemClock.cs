/*
 * Implements IClock by returning DateTime.UtcNow on each read, shared through one static instance.
 */
using System;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>Horloge système (UTC).</summary>
    public sealed class SystemClock : IClock
    {
        public static readonly SystemClock Instance = new SystemClock();

        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
