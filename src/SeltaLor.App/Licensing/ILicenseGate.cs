using System;
using SeltaLor.Licensing.Model;
using SeltaLor.Licensing.Offline;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// Read-only licence gate for the UI and the write paths. Members are read inside CanExecute,
    /// so they return cached values.
    /// </summary>
    public interface ILicenseGate
    {
        LicenseState State { get; }
        bool CanProcess { get; }
        /// <summary>A trial is a flag on top of Active: the licence carries an expiry date.</summary>
        bool IsTrial { get; }
        string? MessageKey { get; }
        int TrialDaysLeft { get; }
        Edition Edition { get; }
        /// <summary>Seat count; int.MaxValue for a Solo licence (no seat limit).</summary>
        int Seats { get; }
        DateTime? SupportValidUntilUtc { get; }
        /// <summary>Decides whether an output may be written now, with the rights it needs.</summary>
        WriteAuthorization AuthorizeWrite(WriteRequirements requirements);
    }
}
