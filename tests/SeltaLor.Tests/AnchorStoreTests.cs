/*
 * Tests the file-backed licence anchor. FileAnchorStore writes one AnchorState into two slot files
 * and reads each slot back with a validity flag. AnchorReconciler.Reconcile, given a 48-hour
 * window, turns those slots into an integrity verdict and a state. The store's fourth argument may
 * differ between writer and reader without invalidating anything. A different licence id or an
 * edited slot file makes slots invalid, and the verdict becomes Diverged.
 */
using SeltaLor.App.Licensing;
using SeltaLor.Licensing.Offline;
using Xunit;

namespace SeltaLor.Tests;

public class AnchorStoreTests
{
    private static readonly byte[] Salt = { 1, 2, 3, 4 };
    /// <summary>
    /// Arguments in the order the first test reads them back: MaxDateSeen, then MaxServerDateSeen,
    /// then the counts 5 and 2 that return as MaxRevalSeqSeen and MaxMinSchemaSeen.
    /// </summary>
    private static readonly AnchorState Anchor = new(
        new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), 5, 2);

    [Fact]
    public void WrittenSlots_ReadBackConsistent_AfterTheLicenceServerTimeMoved()
    {
        var slots = NewSlots();
        new FileAnchorStore(slots, Salt, "LIC-1", "2026-01-01T00:00:00Z").WriteAll(Anchor);

        var read = new FileAnchorStore(slots, Salt, "LIC-1", "2026-03-01T00:00:00Z").ReadSlots();
        var reconciled = AnchorReconciler.Reconcile(read, TimeSpan.FromHours(48));

        Assert.Equal(AnchorIntegrity.Consistent, reconciled.Integrity);
        Assert.Equal((Anchor.MaxDateSeen, Anchor.MaxServerDateSeen, 5L, 2L),
            (reconciled.State!.MaxDateSeen, reconciled.State.MaxServerDateSeen, reconciled.State.MaxRevalSeqSeen, reconciled.State.MaxMinSchemaSeen));
    }

    [Theory]
    [InlineData("other licence", "LIC-2", false)]
    [InlineData("edited slot", "LIC-1", true)]
    public void SlotWhoseMacFails_ReadsCorrupt(string _, string readerLicenceId, bool editSlot)
    {
        var slots = NewSlots();
        new FileAnchorStore(slots, Salt, "LIC-1", "2026-01-01T00:00:00Z").WriteAll(Anchor);
        // The edit only works because slot 1's text contains that string. Changing it leaves slot
        // 0 as the only valid slot, which gives the true, false pattern below.
        if (editSlot)
            File.WriteAllText(slots[1], File.ReadAllText(slots[1]).Replace("2026-01-01", "2026-01-02"));

        var read = new FileAnchorStore(slots, Salt, readerLicenceId, "2026-01-01T00:00:00Z").ReadSlots();

        Assert.Equal(editSlot ? new[] { true, false } : new[] { false, false }, read.Select(s => s.Valid).ToArray());
        Assert.Equal(AnchorIntegrity.Diverged, AnchorReconciler.Reconcile(read, TimeSpan.FromHours(48)).Integrity);
    }

    /// <summary>
    /// The folder is only named here, not created, so WriteAll has to create it for these tests to
    /// pass.
    /// </summary>
    private static string[] NewSlots()
    {
        var dir = Path.Combine(Path.GetTempPath(), "seltalor-anchor-" + Guid.NewGuid().ToString("N"));
        return new[] { Path.Combine(dir, "anchor-a.dat"), Path.Combine(dir, "anchor-b.dat") };
    }
}
