/*
 * Keeps the licence's anti-rollback anchor in several slot files at once and reads each slot back
 * as Missing, Corrupt or a verified AnchorState. WriteAll serialises one state and tags it with
 * LicenseHmac under the store's salt, licence id and server time. It then writes the same text to
 * every slot. ReadSlots returns one reading per slot path, in the order given, and leaves the
 * choice between disagreeing slots to the caller. A slot tagged under a different server time can
 * still verify, because Decode checks the tag against the time recorded in the slot, not against
 * the store's own time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SeltaLor.Licensing.Crypto;
using SeltaLor.Licensing.Offline;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// Anti-rollback anchor slots as files under the app data folder. Each slot holds
    /// <c>serverTimeUtc.canonical.mac</c>: the anchor's canonical v2 bytes and their LicenseHmac
    /// tag, keyed by the per-licence salt, the licence id and the server time it was written
    /// under. A slot whose tag does not verify reads as corrupt.
    /// </summary>
    public sealed class FileAnchorStore : IAnchorStore
    {
        /// <summary>
        /// Exactly these four keys must appear in a slot's canonical JSON. StrictJsonParser
        /// receives this set as the allowed keys, and Decode then compares counts to reject a slot
        /// missing any of them.
        /// </summary>
        private static readonly HashSet<string> AnchorKeys = new HashSet<string>(StringComparer.Ordinal) { "mds", "msc", "mss", "seq" };

        private readonly string[] _slotPaths;
        private readonly byte[] _perLicenseSalt;
        private readonly string _licenseId;
        private readonly string _serverTimeUtc;

        /// <param name="serverTimeUtc">Server time of the licence in force; new tags are keyed with it.</param>
        public FileAnchorStore(IReadOnlyList<string> slotPaths, byte[] perLicenseSalt, string licenseId, string serverTimeUtc)
        {
            // The path list is copied into an array, so later changes to the caller's list do not
            // change which slots are read or written.
            _slotPaths = new List<string>(slotPaths ?? throw new ArgumentNullException(nameof(slotPaths))).ToArray();
            _perLicenseSalt = perLicenseSalt ?? throw new ArgumentNullException(nameof(perLicenseSalt));
            _licenseId = licenseId ?? throw new ArgumentNullException(nameof(licenseId));
            _serverTimeUtc = serverTimeUtc ?? throw new ArgumentNullException(nameof(serverTimeUtc));
        }

        public IReadOnlyList<AnchorSlotReading> ReadSlots()
        {
            var readings = new List<AnchorSlotReading>(_slotPaths.Length);
            foreach (var path in _slotPaths)
            {
                // The slot id in each reading is only the file name, such as anchor-a.dat, not the
                // full path.
                string slotId = Path.GetFileName(path);
                string text;
                try
                {
                    // A missing file is kept apart from an unreadable one: absence reads as
                    // Missing, while an IO or access error reads as Corrupt.
                    if (!File.Exists(path)) { readings.Add(AnchorSlotReading.Missing(slotId)); continue; }
                    text = File.ReadAllText(path, Encoding.ASCII).Trim();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    readings.Add(AnchorSlotReading.Corrupt(slotId));
                    continue;
                }
                var state = Decode(text);
                readings.Add(state == null ? AnchorSlotReading.Corrupt(slotId) : AnchorSlotReading.Of(slotId, state));
            }
            return readings;
        }

        public void WriteAll(AnchorState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            byte[] canonical = state.ToCanonicalBytesV2();
            byte[] tag = LicenseHmac.ComputeForAnchorV2(state, _perLicenseSalt, _licenseId, _serverTimeUtc);
            // The stored text is the server time, a dot, the base64url canonical bytes, a dot and
            // the base64url tag. Decode splits on dots and expects exactly three parts.
            string text = _serverTimeUtc + "." + Base64Url.Encode(canonical) + "." + Base64Url.Encode(tag);
            foreach (var path in _slotPaths)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Every slot gets identical text. An IO failure on one slot propagates to the
                // caller, and slots written before it keep the new state.
                File.WriteAllText(path, text, Encoding.ASCII);
            }
        }

        private AnchorState? Decode(string text)
        {
            var parts = text.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                byte[] canonical = Base64Url.Decode(parts[1]);
                byte[] tag = Base64Url.Decode(parts[2]);
                // The tag is checked before the JSON is parsed, so bytes that fail the MAC are
                // rejected without being interpreted.
                if (!LicenseHmac.Verify(canonical, tag, _perLicenseSalt, _licenseId, parts[0])) return null;
                var fields = StrictJsonParser.Parse(canonical, AnchorKeys);
                // Because the parser allows only AnchorKeys, equal counts means all four keys are
                // present.
                if (fields.Count != AnchorKeys.Count) return null;
                // mds and mss are tick counts turned into UTC DateTimes. A tick value outside
                // DateTime's range throws ArgumentOutOfRangeException, and a field that is not an
                // integer throws InvalidCastException; both are caught below.
                return new AnchorState(
                    new DateTime((long)fields["mds"], DateTimeKind.Utc),
                    new DateTime((long)fields["mss"], DateTimeKind.Utc),
                    (long)fields["seq"],
                    (long)fields["msc"]);
            }
            catch (Exception ex) when (ex is FormatException || ex is StrictJsonException || ex is InvalidCastException
                                       || ex is ArgumentOutOfRangeException || ex is OverflowException)
            {
                // Every decode failure reads as Corrupt, so ReadSlots does not throw for bad slot
                // content.
                return null;
            }
        }
    }
}
