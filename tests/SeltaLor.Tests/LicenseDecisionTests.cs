/*
 * Exercises the licensing pieces through their public entry points: the strict JSON parser, the
 * canonical serializer and the base64url codec under token parsing, the verifier's status for each
 * kind of bad envelope or payload, anchor reconciliation and revalidation, the anchor HMAC, the
 * machine fingerprint, the offline evaluator and the uptime anchor. Most verifier tests build a
 * payload with LicenseKit, change one field, wrap it as a token with a three-byte signature and
 * read the Status that comes back. Where the signature must really pass, a fresh 2048-bit RSA key
 * both signs the payload and backs the verifier. Every date is Day0 plus an offset in days, so
 * expectations compare as exact DateTime values.
 */
using System.Security.Cryptography;
using System.Text;
using SeltaLor.Licensing.Crypto;
using SeltaLor.Licensing.Fingerprint;
using SeltaLor.Licensing.Keys;
using SeltaLor.Licensing.Model;
using SeltaLor.Licensing.Offline;
using SeltaLor.Licensing.Verification;
using Xunit;

namespace SeltaLor.Tests;

/// <summary>The rules, rejections and tamper signals the licensing jobs rest on.</summary>
public class LicenseDecisionTests
{
    /// <summary>
    /// Shared base instant; each anchor, clock and expiry below is this plus a whole or fractional
    /// number of days.
    /// </summary>
    private static readonly DateTime Day0 = LicenseKit.Day0;

    /// <summary>
    /// Builds a verifier from the embedded public keys, the baseline revoked-kid list and the
    /// RSA-PSS verifier, as a fresh instance on each call.
    /// </summary>
    private static LicenseVerifier ProductVerifier() =>
        new(new EmbeddedPublicKeys(), new DefaultRevokedKids(EmbeddedRevokedKids.Baseline), new RsaPssVerifier());

    // ---- Parsing: every refusal of the strict parser is its own branch.

    [Theory]
    [InlineData("\u00EF\u00BB\u00BF{}")]           // BOM
    [InlineData("{\"a\":\"\u00FF\"}")]              // invalid UTF-8 byte
    [InlineData("{\"a\": 1}")]                      // whitespace
    [InlineData("{\"a\":1,\"a\":2}")]               // duplicate key
    [InlineData("{\"z\":1}")]                       // key not allowed
    [InlineData("{\"a\":01}")]                      // leading zero
    [InlineData("{\"a\":-0}")]                      // second spelling of zero
    [InlineData("{\"a\":1.0}")]                     // fraction
    [InlineData("{\"a\":true}")]                    // neither a string nor an integer
    [InlineData("{\"a\":\"x\ny\"}")]                // raw control character
    [InlineData("{\"a\":\"\\q\"}")]                 // unknown escape
    [InlineData("{\"a\":\"\\u00g0\"}")]             // bad \u sequence
    [InlineData("{\"a\":1}x")]                      // trailing content
    [InlineData("{\"a\":1")]                        // truncated
    [InlineData("{\"a\":99999999999999999999}")]    // beyond long
    [InlineData("[]")]                              // not an object
    public void StrictJson_RefusesNonCanonicalInput(string latin1)
    {
        var bytes = Encoding.Latin1.GetBytes(latin1);
        // The allowed keys are a and b, so the z row is refused by name; every row expects the
        // same exception type, whichever rule it breaks.
        Assert.Throws<StrictJsonException>(() => StrictJsonParser.Parse(bytes, new HashSet<string> { "a", "b" }));
    }

    [Fact]
    public void StrictJson_DecodesEscapesAndNegativeIntegers()
    {
        // The escapes must decode to é, a plain slash and a newline; -9223372036854775808 is
        // long.MinValue, whose magnitude is one more than long.MaxValue, so this row checks that
        // the negative edge is read without overflow.
        var d = StrictJsonParser.Parse(Encoding.UTF8.GetBytes("{\"a\":\"\\u00e9\\/\\n\",\"b\":-9223372036854775808}"),
            new HashSet<string> { "a", "b" });
        Assert.Equal("é/\n", d["a"]);
        Assert.Equal(long.MinValue, d["b"]);
    }

    /// <summary>
    /// The first two rows break only the key rule with a non-ASCII or empty key; the third keeps a
    /// plain key but passes 1.5, a double, which the serializer refuses as a value type.
    /// </summary>
    [Theory]
    [InlineData("é")]
    [InlineData("")]
    [InlineData("a", 1.5)]
    public void CanonicalJson_RefusesNonAsciiOrEmptyKeysAndUnsupportedValues(string key, object? value = null)
    {
        // A null value from a row becomes the string v, so only the key is at fault.
        var fields = new Dictionary<string, object> { [key] = value ?? "v" };
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Serialize(fields));
    }

    /// <summary>
    /// Base64url here is unpadded: a length of 1 mod 4 leaves a final group too short to hold a
    /// whole byte, so it is refused, and so are any = sign and any character outside A-Z, a-z, 0-9,
    /// - and _.
    /// </summary>
    [Theory]
    [InlineData("AAAAA")]  // length 1 mod 4
    [InlineData("AA==")]   // explicit padding
    [InlineData("A*")]     // outside the alphabet
    public void Base64Url_RefusesBadLengthPaddingAndForeignChars(string text)
    {
        Assert.Throws<FormatException>(() => Base64Url.Decode(text));
    }

    // ---- Token and payload rules, seen through the verifier as the program sees them.

    [Theory]
    [InlineData("YMHL2.{p}.{s}")]     // unknown envelope
    [InlineData("YMHL1.{p}.")]        // empty signature
    [InlineData("YMHL1.{p}=.{s}")]    // padded payload
    [InlineData("YMHL1.{j}.{s}")]     // payload whose number overflows
    public void Verifier_RefusesBrokenEnvelopesAsMalformed(string template)
    {
        // A well-formed payload; each template puts exactly one defect into the envelope, so the
        // refusal can be pinned to that part.
        var payload = Base64Url.Encode(LicenseKit.Bytes(LicenseKit.Payload()));
        // {s} is a three-byte signature and {j} a payload whose schema number has 21 digits,
        // beyond long, so the strict parse fails and the verifier must turn that into a Malformed
        // result rather than let the exception escape.
        var token = template.Replace("{p}", payload).Replace("{s}", Base64Url.Encode(new byte[] { 1, 2, 3 }))
            .Replace("{j}", Base64Url.Encode(Encoding.UTF8.GetBytes("{\"schema\":123456789012345678901}")));

        // Verify takes the token and the app's major version; only the returned Status is
        // compared.
        Assert.Equal(LicenseVerificationStatus.Malformed, ProductVerifier().Verify(token, 1).Status);
    }

    /// <summary>
    /// Each row sets one field on the default payload, plus schema 2 for rules that only exist from
    /// schema 2 on; an unknown higher schema gives its own status, SchemaUnsupported, while schema
    /// 0 is simply Malformed.
    /// </summary>
    [Theory]
    [InlineData(LicenseVerificationStatus.SchemaUnsupported, "schema", 3L)]
    [InlineData(LicenseVerificationStatus.Malformed, "schema", 0L)]
    [InlineData(LicenseVerificationStatus.Malformed, "expiresAt", "2026-03-01T00:00:00Z")]         // v2 field in schema 1
    [InlineData(LicenseVerificationStatus.Malformed, "kid", null)]                                 // required field missing
    [InlineData(LicenseVerificationStatus.Malformed, "seats", "3")]                                // string for an integer
    [InlineData(LicenseVerificationStatus.Malformed, "seats", 0L)]
    [InlineData(LicenseVerificationStatus.Malformed, "edition", "solo")]                           // tokens are case-sensitive
    [InlineData(LicenseVerificationStatus.Malformed, "revalidationSeq", -1L)]
    [InlineData(LicenseVerificationStatus.Malformed, "graceDays", -1L)]
    [InlineData(LicenseVerificationStatus.Malformed, "serverTimeUtc", "2026-01-01T00:00:00+00:00")] // not the one ISO form
    [InlineData(LicenseVerificationStatus.Malformed, "minSchema", 3L, "schema", 2L)]               // floor above own schema
    [InlineData(LicenseVerificationStatus.Malformed, "entitlements", "b;a", "schema", 2L)]         // unsorted
    [InlineData(LicenseVerificationStatus.Malformed, "entitlements", "a;A", "schema", 2L)]         // outside [a-z0-9_]
    [InlineData(LicenseVerificationStatus.Malformed, "entitlements", "a;", "schema", 2L)]          // empty token
    public void Verifier_RefusesPayloadsBreakingTheSchemaRules(LicenseVerificationStatus expected,
        string key, object? value, string? key2 = null, object? value2 = null)
    {
        // Copying the canonical dictionary lets a row replace or add a field; the kid row stores
        // null, which the test expects to read as the required field being absent.
        var fields = new Dictionary<string, object>(LicenseKit.Payload().ToCanonicalDictionary()) { [key] = value! };
        if (key2 != null) fields[key2] = value2!;
        // The dummy signature could not pass, yet each row expects a payload-level status, so
        // these schema rules must win over any signature failure.
        var token = LicenseKit.Token(CanonicalJson.Serialize(fields), new byte[] { 1, 2, 3 });

        var result = ProductVerifier().Verify(token, 1);

        Assert.Equal(expected, result.Status);
        // A refused token never hands back its payload, so callers cannot act on fields from a
        // token that failed.
        Assert.Null(result.Payload);
    }

    [Fact]
    public void Payload_KeepsLegacyDefaultsAndV2FieldsOnRead()
    {
        // Null values leave offlineDays and graceDays out so the reader falls back to its
        // defaults, while the schema-2 fields are set alongside them.
        var fields = new Dictionary<string, object>(LicenseKit.Payload().ToCanonicalDictionary())
        {
            ["offlineDays"] = null!, ["graceDays"] = null!, ["schema"] = 2L, ["minSchema"] = 2L,
            ["entitlements"] = "legal_mentions;ocr", ["expiresAt"] = "2026-02-01T00:00:00Z",
        };

        var p = LicensePayload.FromCanonicalBytes(CanonicalJson.Serialize(fields));

        // The missing fields read back as 30 offline days and 7 grace days, and minSchema is read
        // back as 2.
        Assert.Equal((30, 7, 2), (p.OfflineDays, p.GraceDays, p.MinSchemaValue));
        // Entitlements travel as one sorted, semicolon-joined string and split back into their
        // list.
        Assert.Equal(new[] { "legal_mentions", "ocr" }, LicensePayload.SplitEntitlements(p.Entitlements));
        // The ISO expiry string parses to a UTC value equal to Day0 plus 31 days.
        Assert.Equal(Day0.AddDays(31), p.ExpiresAtValue);
    }

    /// <summary>
    /// Major 0 against app major 1 is refused and major 2 against app major 1 passes, so only a
    /// licence older than the app is refused.
    /// </summary>
    [Theory]
    [InlineData(0, 1, LicenseVerificationStatus.MajorVersionTooOld)]
    [InlineData(2, 1, LicenseVerificationStatus.Valid)]   // a licence for a newer major still opens this one
    public void Verifier_ChecksTheMajorVersionAfterTheSignature(int licenceMajor, int appMajor, LicenseVerificationStatus expected)
    {
        // The same fresh key signs the payload and backs the verifier, so in the Valid row the
        // signature passes and the major-version check decides the status.
        using var rsa = RSA.Create(2048);
        var verifier = new LicenseVerifier(new LicenseKit.TestKeys("test-kid", rsa), new DefaultRevokedKids(),
            LicenseKit.PlatformVerifier());
        var payload = LicenseKit.Bytes(LicenseKit.Payload(major: licenceMajor));

        Assert.Equal(expected, verifier.Verify(LicenseKit.Token(payload, LicenseKit.Sign(rsa, payload)), appMajor).Status);
    }

    [Fact]
    public void Verifier_ReportsMissingCryptoApartFromAForgedToken()
    {
        using var rsa = RSA.Create(2048);
        // With NoCrypto the result must be CryptoUnavailable, a status apart from a
        // forged-signature refusal, and still not valid, so a machine without the algorithm is
        // never treated as licensed.
        var verifier = new LicenseVerifier(new LicenseKit.TestKeys("test-kid", rsa), new DefaultRevokedKids(), new NoCrypto());
        var payload = LicenseKit.Bytes(LicenseKit.Payload());

        var r = verifier.Verify(LicenseKit.Token(payload, new byte[] { 1 }), 1);

        Assert.Equal(LicenseVerificationStatus.CryptoUnavailable, r.Status);
        Assert.False(r.IsValid);
    }

    /// <summary>
    /// Stub that answers CryptoUnavailable for any payload, signature and key.
    /// </summary>
    private sealed class NoCrypto : ISignatureVerifier
    {
        public VerifyResult VerifyPss(byte[] p, byte[] s, RSAParameters k) => VerifyResult.CryptoUnavailable;
    }

    [Fact]
    public void MutableRevokedKids_NeverRevokesTheActiveKid_AndStopsAtItsCap()
    {
        // The mutable list starts from the embedded baseline.
        var kids = new MutableRevokedKids(EmbeddedRevokedKids.Baseline);

        // The call returns true because old-kid is newly stored, while active-kid, passed as
        // protectKid, must not become revoked.
        Assert.True(kids.AddRange(new[] { "old-kid", "active-kid", "" }, protectKid: "active-kid"));
        // Adding old-kid again returns false, so the result reports whether the list changed, not
        // whether the call ran.
        Assert.False(kids.AddRange(new[] { "old-kid" }));
        Assert.Equal((true, false), (kids.IsRevoked("old-kid"), kids.IsRevoked("active-kid")));

        // Six hundred more kids overflow the list, and the snapshot is expected to stop at 512
        // entries in all.
        kids.AddRange(Enumerable.Range(0, 600).Select(i => "k" + i));
        Assert.Equal(512, kids.Snapshot().Length);
    }

    // ---- Anchors: reconciliation, revalidation and MAC.

    [Theory]
    [InlineData("missing,missing", AnchorIntegrity.AllMissing, false)]
    [InlineData("corrupt,missing", AnchorIntegrity.Diverged, false)]
    [InlineData("valid,missing", AnchorIntegrity.Diverged, true)]
    [InlineData("valid,null", AnchorIntegrity.Diverged, true)]
    [InlineData("valid,12h-behind", AnchorIntegrity.Consistent, true)]  // within the one-day tolerance
    [InlineData("valid,2d-behind", AnchorIntegrity.Diverged, true)]
    [InlineData("valid,server-2d-behind", AnchorIntegrity.Diverged, true)]
    [InlineData("valid,seq-behind", AnchorIntegrity.Diverged, true)]
    [InlineData("valid,schema-behind", AnchorIntegrity.Diverged, true)]
    public void AnchorReconciler_FlagsMissingCorruptOrLaggingSlots(string slots, AnchorIntegrity expected, bool hasState)
    {
        // The best reading: local date Day0+10, server date Day0+5, seq 4, schema floor 2; in
        // every row but the first two it fills slot 0, and slot 1 holds the variant under test.
        var best = new AnchorState(Day0.AddDays(10), Day0.AddDays(5), 4, 2);
        // Maps a row token to a slot reading; null stands for a slot with no reading object at
        // all, and each lagging variant lowers one field of the best reading.
        AnchorSlotReading? Read(string s, int i) => s switch
        {
            "missing" => AnchorSlotReading.Missing("s" + i),
            "corrupt" => AnchorSlotReading.Corrupt("s" + i),
            "null" => null,
            "valid" => AnchorSlotReading.Of("s" + i, best),
            "12h-behind" => AnchorSlotReading.Of("s" + i, new AnchorState(Day0.AddDays(9.5), Day0.AddDays(5), 4, 2)),
            "2d-behind" => AnchorSlotReading.Of("s" + i, new AnchorState(Day0.AddDays(8), Day0.AddDays(5), 4, 2)),
            "server-2d-behind" => AnchorSlotReading.Of("s" + i, new AnchorState(Day0.AddDays(10), Day0.AddDays(3), 4, 2)),
            "seq-behind" => AnchorSlotReading.Of("s" + i, new AnchorState(Day0.AddDays(10), Day0.AddDays(5), 3, 2)),
            "schema-behind" => AnchorSlotReading.Of("s" + i, new AnchorState(Day0.AddDays(10), Day0.AddDays(5), 4, 1)),
            _ => throw new ArgumentException(s),
        };
        // Two readings per row, named s0 and s1 by their index.
        var readings = slots.Split(',').Select(Read).ToList();

        // With a one-day tolerance, a local date 12 hours behind still counts as consistent while
        // 2 days behind diverges; a server date 2 days behind, a lower seq or a lower schema floor
        // also diverges, yet any valid slot still yields a state.
        var r = AnchorReconciler.Reconcile(readings!, TimeSpan.FromDays(1));

        Assert.Equal(expected, r.Integrity);
        Assert.Equal(hasState, r.State != null);
        // The reconciled state carries the best slot's highest values, so a lagging slot never
        // pulls it back.
        if (hasState) Assert.Equal((best.MaxDateSeen, best.MaxRevalSeqSeen, 2L), (r.State!.MaxDateSeen, r.State.MaxRevalSeqSeen, r.State.MaxMinSchemaSeen));
    }

    [Theory]
    [InlineData(-1, 1, ApplyOutcome.StaleSeq)]
    [InlineData(-1, -1, ApplyOutcome.StaleSeq)]        // seq is judged before the server time
    [InlineData(0, -1, ApplyOutcome.StaleServerTime)]
    [InlineData(0, 0, ApplyOutcome.Accepted)]           // the same seq and time are replayable
    public void RevalidationApplier_RefusesAckBehindTheAnchor_AndKeepsItIntact(int seqDelta, int dayDelta, ApplyOutcome expected)
    {
        // The anchor holds seq 5 and server day 10; each row offsets the acknowledgement's seq and
        // server day from those values.
        var current = new AnchorState(Day0.AddDays(15), Day0.AddDays(10), 5, 2);

        var r = RevalidationApplier.ApplyRevalidation(current, LicenseKit.Payload(seq: 5 + seqDelta, serverDay: 10 + dayDelta));

        // Seq is judged first: seq 4 is StaleSeq even with a later server time, seq 5 on day 9 is
        // StaleServerTime, and seq 5 on day 10 is Accepted as a replay.
        Assert.Equal(expected, r.Outcome);
        // Whether refused or accepted, nothing moves backwards: local date, seq and schema floor stay.
        Assert.Equal((current.MaxDateSeen, current.MaxServerDateSeen, 5L, 2L),
            (r.NewAnchor!.MaxDateSeen, r.NewAnchor.MaxServerDateSeen, r.NewAnchor.MaxRevalSeqSeen, r.NewAnchor.MaxMinSchemaSeen));
    }

    [Theory]
    [InlineData("anchor-schema-floor")]
    [InlineData("licence")]
    [InlineData("server-time")]
    [InlineData("salt")]
    [InlineData("short-tag")]
    public void LicenseHmac_RefusesATagForAnotherAnchorLicenceOrKey(string change)
    {
        // The reference tag covers the V2 bytes of the anchor together with the salt, the licence
        // id and the server time; each row then changes one of these at verification.
        var salt = new byte[16];
        var anchor = new AnchorState(Day0.AddDays(3), Day0, 4, 2);
        var time = LicenseKit.Iso(Day0);
        var tag = LicenseHmac.ComputeForAnchorV2(anchor, salt, "LIC-TEST-1", time);

        // Only the schema floor differs in this message, so the V2 bytes must include
        // MaxMinSchemaSeen for the tag to fail.
        var message = change switch
        {
            "anchor-schema-floor" => new AnchorState(Day0.AddDays(3), Day0, 4, 1).ToCanonicalBytesV2(),
            _ => anchor.ToCanonicalBytesV2(),
        };
        // tag[..31] drops one byte, so a shortened tag must be refused rather than compared on its
        // prefix; a server time one second later must also fail.
        var ok = LicenseHmac.Verify(message, change == "short-tag" ? tag[..31] : tag,
            change == "salt" ? new byte[] { 1 } : salt,
            change == "licence" ? "LIC-TEST-2" : "LIC-TEST-1",
            change == "server-time" ? LicenseKit.Iso(Day0.AddSeconds(1)) : time);

        Assert.False(ok);
    }

    // ---- Machine fingerprint.

    [Theory]
    [InlineData("no-guid")]
    [InlineData("generic-bios")]
    [InlineData("product-id-case")]
    public void Fingerprint_DegradesWithoutGuid_DropsPlaceholderBios_AndKeepsProductIdCase(string variant)
    {
        // Fixed salt, so every difference between ids comes from the machine fields alone; the
        // baseline uses the default machine.
        var salt = new byte[] { 7, 7, 7 };
        var baseline = MachineFingerprintComputer.Compute(new LicenseKit.Machine(), salt);

        switch (variant)
        {
            case "no-guid":
                // A GUID of only braces and spaces counts as missing, which gives a degraded id
                // that differs from the baseline.
                var a = MachineFingerprintComputer.Compute(new LicenseKit.Machine { MachineGuid = " {} " }, salt);
                // This machine also lacks a GUID but has a different volume serial; the ids must
                // still differ, so the degraded id draws on other fields.
                var b = MachineFingerprintComputer.Compute(new LicenseKit.Machine { MachineGuid = "", SystemVolumeSerial = "FFFF-0000" }, salt);
                Assert.True(a.Degraded);
                Assert.NotEqual(baseline.PrimaryId, a.PrimaryId);
                Assert.NotEqual(a.PrimaryId, b.PrimaryId);   // the degraded id still tells machines apart
                break;
            case "generic-bios":
                // A padded placeholder BIOS serial is dropped: three components remain, none
                // rendered with a bios: prefix, and the composite id matches a machine that has no
                // BIOS serial at all.
                var generic = MachineFingerprintComputer.Compute(new LicenseKit.Machine { BiosSerial = " To Be Filled By O.E.M. " }, salt);
                var none = MachineFingerprintComputer.Compute(new LicenseKit.Machine { BiosSerial = null! }, salt);
                Assert.Equal(3, generic.Components.Count);
                Assert.DoesNotContain("bios:", generic.RenderComponents());
                Assert.Equal(none.CompositeId, generic.CompositeId);
                break;
            case "product-id-case":
                // A lower-case product id leaves the primary id unchanged but changes the
                // composite, so case reaches only the composite.
                var lower = MachineFingerprintComputer.Compute(new LicenseKit.Machine { ProductId = "00330-80000-00000-aa123" }, salt);
                Assert.Equal(baseline.PrimaryId, lower.PrimaryId);
                Assert.NotEqual(baseline.CompositeId, lower.CompositeId);
                break;
        }
    }

    // ---- Offline decisions beyond the self-test's phase boundaries and clock cases.

    [Theory]
    [InlineData("revoked", LicenseState.Revoked, "Lic.State.Revoked")]
    [InlineData("server-time-replay", LicenseState.TamperSuspected, "Lic.Banner.Tamper")]
    [InlineData("schema-downgrade", LicenseState.TamperSuspected, "Lic.Banner.Tamper")]
    [InlineData("tight-tolerance", LicenseState.TamperSuspected, "Lic.Banner.Tamper")]
    public void OfflineEvaluator_TerminalStatesBlockAndLeaveTheAnchorAsItWas(string kind, LicenseState state, string key)
    {
        // Anchor: last local date Day0+12, last server date Day0+2, seq 1; the downgrade row
        // raises the schema floor to 2, above the schema the test expects the default payload to
        // carry.
        var anchor = new AnchorState(Day0.AddDays(12), Day0.AddDays(2), 1, kind == "schema-downgrade" ? 2 : 1);
        // The clock reads Day0+11, one day under the last date seen: 48 hours of tolerance allows
        // that, 12 hours flags it; the replay row gives a server time of day 1, behind the
        // anchor's day 2.
        var input = new OfflineEvaluationInput
        {
            Payload = LicenseKit.Payload(serverDay: kind == "server-time-replay" ? 1 : 2),
            Anchor = anchor, UtcNow = Day0.AddDays(11), Revoked = kind == "revoked", Integrity = AnchorIntegrity.Consistent,
            Settings = new OfflineSettings { ClockSkewToleranceHours = kind == "tight-tolerance" ? 12 : 48 },
        };

        var d = OfflineEvaluator.Evaluate(input);

        // Every terminal state reports no phase, cannot process, and carries the message key of
        // its row.
        Assert.Equal((state, OfflinePhase.None, false, key), (d.State, d.Phase, d.CanProcess, d.MessageKey));
        // Same instance: a terminal decision hands back the anchor it received and records no new
        // date, seq or floor.
        Assert.Same(anchor, d.NextAnchor);
    }

    [Theory]
    [InlineData(9.8, 9.8, LicenseState.Active, 1)]         // 0.1 day left shows as one day
    [InlineData(9.9, 9.9, LicenseState.TrialExpired, 0)]   // the expiry instant is already expired
    [InlineData(9.5, 9.9, LicenseState.TrialExpired, 0)]   // clock set back under the last date seen: still expired
    public void OfflineEvaluator_TrialExpiresOnTheLaterOfClockAndLastDateSeen(double nowDay, double lastSeenDay,
        LicenseState expected, int daysLeft)
    {
        var payload = LicenseKit.Payload();
        // Schema 2 with an expiry at Day0+9.9 turns the default payload into a trial.
        payload.Schema = 2;
        payload.ExpiresAt = LicenseKit.Iso(Day0.AddDays(9.9));

        // Expiry is judged on the later of clock and last date seen: at 9.8 there is 0.1 day left,
        // shown as one; at 9.9 the instant itself counts as expired; a clock at 9.5 after 9.9 was
        // seen still uses 9.9.
        var d = OfflineEvaluator.Evaluate(new OfflineEvaluationInput
        {
            Payload = payload, UtcNow = Day0.AddDays(nowDay), Anchor = new AnchorState(Day0.AddDays(lastSeenDay), Day0, 1),
        });

        Assert.Equal((expected, daysLeft), (d.State, d.TrialDaysLeft));
        // An expired trial blocks processing, recommends revalidation and keeps the last date
        // seen, never lowering it to a clock set back.
        if (expected == LicenseState.TrialExpired)
        {
            Assert.False(d.CanProcess);
            Assert.Equal(RevalidationUrgency.Recommended, d.Revalidation);
            Assert.Equal(Day0.AddDays(lastSeenDay), d.NextAnchor!.MaxDateSeen);
        }
    }

    /// <summary>
    /// The rows fit a block at Day0+37 with partial days rounded up: 37 - 20.9 = 16.1 shows 17, 37
    /// - 21 = 16, and 37 - 33.5 = 3.5 shows 4; the alert message starts at day 21, before the Alert
    /// phase.
    /// </summary>
    [Theory]
    [InlineData(20.9, OfflinePhase.Normal, "Lic.State.Active", 17)]
    [InlineData(21, OfflinePhase.Normal, "Lic.Banner.Alert", 16)]     // soft reminder before the alert phase
    [InlineData(33.5, OfflinePhase.Alert, "Lic.Banner.Alert", 4)]
    [InlineData(40, OfflinePhase.Blocked, "Lic.Banner.Blocked", 0)]
    public void OfflineEvaluator_NudgesThenCountsDownToTheBlock(double day, OfflinePhase phase, string key, int daysUntilBlock)
    {
        // No anchor is passed, so the evaluator must work from the payload and the clock alone.
        var d = OfflineEvaluator.Evaluate(new OfflineEvaluationInput { Payload = LicenseKit.Payload(), UtcNow = Day0.AddDays(day) });

        Assert.Equal((phase, key, daysUntilBlock), (d.Phase, d.MessageKey, d.DaysUntilBlock));
        // Even a blocked evaluation remembers the date seen, so setting the clock back cannot reopen days.
        Assert.Equal(Day0.AddDays(day), d.NextAnchor!.MaxDateSeen);
    }

    [Theory]
    [InlineData(39, 0, false, true)]        // the 40th launch reaches the inclusive launch threshold
    [InlineData(38, 239.9, false, false)]
    [InlineData(0, 240, false, true)]       // uptime threshold is inclusive
    [InlineData(39, 240, true, false)]      // clock already past the server time: nothing to force
    public void UptimeAnchor_ForcesRevalidationAtEitherThreshold(int launchesBefore, double hoursBefore, bool clockBeyond, bool expected)
    {
        // A negative session adds no time but still counts the launch.
        var after = UptimeAnchor.Accumulate(new UptimeAnchorState(TimeSpan.FromHours(hoursBefore).Ticks, launchesBefore), -5);

        // The launch is counted even though the negative session adds no hours.
        Assert.Equal(launchesBefore + 1, after.LaunchCountSinceReval);
        // Thresholds: 39 + 1 = 40 launches or 240 hours forces revalidation, 39 launches and 239.9
        // hours do not, and a clock already past the server time forces nothing.
        Assert.Equal(expected, UptimeAnchor.ShouldForceRevalidation(after, clockBeyond, null));
    }
}
