using System;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.Licensing.Offline
{
    /// <summary>
    /// État d'ancrage anti-rollback : dates et séquence de revalidation
    /// les plus avancées déjà observées, et plancher de schéma le plus haut accepté.
    /// </summary>
    public sealed class AnchorState
    {
        public DateTime MaxDateSeen { get; }
        public DateTime MaxServerDateSeen { get; }
        public long MaxRevalSeqSeen { get; }
        /// <summary>Plancher de schéma le plus haut accepté (au moins 1).</summary>
        public long MaxMinSchemaSeen { get; }

        /// <summary>
        /// Without an explicit floor the schema floor starts at 1, the lowest value the type
        /// allows.
        /// </summary>
        public AnchorState(DateTime maxDateSeen, DateTime maxServerDateSeen, long maxRevalSeqSeen)
            : this(maxDateSeen, maxServerDateSeen, maxRevalSeqSeen, 1)
        {
        }

        /// <summary>
        /// Construit un ancrage. <paramref name="maxMinSchemaSeen"/> est borné à 1 au minimum ;
        /// les dates sont marquées UTC.
        /// </summary>
        public AnchorState(DateTime maxDateSeen, DateTime maxServerDateSeen, long maxRevalSeqSeen, long maxMinSchemaSeen)
        {
            // SpecifyKind relabels the value without converting it, so callers must already pass
            // UTC times.
            MaxDateSeen = DateTime.SpecifyKind(maxDateSeen, DateTimeKind.Utc);
            MaxServerDateSeen = DateTime.SpecifyKind(maxServerDateSeen, DateTimeKind.Utc);
            MaxRevalSeqSeen = maxRevalSeqSeen;
            // Values below 1, including 0 and negatives, are clamped to 1.
            MaxMinSchemaSeen = maxMinSchemaSeen < 1 ? 1 : maxMinSchemaSeen;
        }

        /// <summary>
        /// Fusion pessimiste de deux ancrages : on garde, champ par champ, la valeur
        /// la plus récente / la plus avancée des deux.
        /// </summary>
        public AnchorState MergeMax(AnchorState other)
        {
            // A null argument returns this instance unchanged, so folding over optional anchors
            // needs no null checks.
            if (other == null)
            {
                return this;
            }
            // Each field takes its own maximum, so the result can mix fields from both inputs;
            // e.g. dates from one anchor and seq 7 from the other.
            return new AnchorState(
                MaxDateSeen >= other.MaxDateSeen ? MaxDateSeen : other.MaxDateSeen,
                MaxServerDateSeen >= other.MaxServerDateSeen ? MaxServerDateSeen : other.MaxServerDateSeen,
                MaxRevalSeqSeen >= other.MaxRevalSeqSeen ? MaxRevalSeqSeen : other.MaxRevalSeqSeen,
                MaxMinSchemaSeen >= other.MaxMinSchemaSeen ? MaxMinSchemaSeen : other.MaxMinSchemaSeen);
        }

        /// <summary>
        /// Octets canoniques de l'état d'ancrage, pour le MAC (<see cref="LicenseHmac"/>) :
        /// ticks UTC plutôt que chaînes ISO (évite toute ambiguïté de format/fuseau).
        /// </summary>
        public byte[] ToCanonicalBytes()
        {
            // The dictionary uses ordinal ordering and omits "msc", so this v1 form does not cover
            // the schema floor.
            return CanonicalJson.Serialize(new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "mds", MaxDateSeen.Ticks },
                { "mss", MaxServerDateSeen.Ticks },
                { "seq", MaxRevalSeqSeen },
            });
        }

        /// <summary>Octets canoniques v2 (socle + <c>"msc"</c>).</summary>
        public byte[] ToCanonicalBytesV2()
        {
            // Keys are listed in ordinal order; mds, msc, mss, seq. Any change to keys or values
            // changes the bytes and invalidates stored MACs.
            return CanonicalJson.Serialize(new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "mds", MaxDateSeen.Ticks },
                { "msc", MaxMinSchemaSeen },
                { "mss", MaxServerDateSeen.Ticks },
                { "seq", MaxRevalSeqSeen },
            });
        }
    }

    /// <summary>
    /// Lecture d'<b>un</b> emplacement du coffre, déjà déchiffrée, avant de la passer à
    /// <see cref="AnchorReconciler"/>.
    /// </summary>
    public sealed class AnchorSlotReading
    {
        public string SlotId { get; }

        public bool Present { get; }
        public bool Valid { get; }
        public AnchorState? Value { get; }

        /// <summary>
        /// Value is forced to null unless the slot is both present and valid, so a corrupt slot can
        /// never carry a state.
        /// </summary>
        public AnchorSlotReading(string slotId, bool present, bool valid, AnchorState? value)
        {
            SlotId = slotId;
            Present = present;
            Valid = valid;
            Value = present && valid ? value : null;
        }

        /// <summary>
        /// Missing means absent; Corrupt means present but unreadable. Reconcile treats these
        /// differently when no slot is valid.
        /// </summary>
        public static AnchorSlotReading Missing(string slotId)
        {
            return new AnchorSlotReading(slotId, false, false, null);
        }

        public static AnchorSlotReading Corrupt(string slotId)
        {
            return new AnchorSlotReading(slotId, true, false, null);
        }

        public static AnchorSlotReading Of(string slotId, AnchorState value)
        {
            return new AnchorSlotReading(slotId, true, true, value);
        }
    }
}
