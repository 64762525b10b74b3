/*
 * Holds the process's licence state and answers the ILicenseGate questions from the latest
 * OfflineEvaluator decision. The constructor loads the stored token, the revoked marker and the
 * anchor slots, then evaluates them. Server operations (activate, revalidate, release) change the
 * stored files and fields under _lock and then evaluate again; each evaluation may advance the
 * anchor and persist it. Gate properties read the cached fields without locking, while
 * AuthorizeWrite first re-evaluates at the clock's current time. StateChanged is raised outside
 * the lock after a successful server operation, after a revocation is marked, or when an
 * AuthorizeWrite evaluation changed the answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SeltaLor.App.Services;
using SeltaLor.Licensing.Fingerprint;
using SeltaLor.Licensing.Keys;
using SeltaLor.Licensing.Model;
using SeltaLor.Licensing.Offline;
using SeltaLor.Licensing.Verification;
using SeltaLor.Licensing.Crypto;

namespace SeltaLor.App.Licensing
{
    /// <summary>
    /// The app's licence: the stored token verified by the licensing library, the anti-rollback
    /// anchors, the offline decision the gate answers from, and the exchanges with the licence
    /// server (activate, revalidate, release, diagnose, update check). Until the stored licence
    /// has been evaluated the state is Uninitialized and nothing may be written.
    /// </summary>
    public sealed class LicenseService : ILicenseGate
    {
        /// <summary>Licences of an older major version than the app's are refused.</summary>
        private const int AppMajorVersion = 1;
        /// <summary>
        /// Passed to the Windows machine identity source by the default constructor.
        /// </summary>
        private const string AppVersion = "1.0.3";
        private static readonly byte[] FingerprintSalt = Encoding.UTF8.GetBytes("SeltaLor.MachineFingerprint.v1");

        /// <summary>
        /// Guards the licence fields below and the anchor and token files. Evaluation and every
        /// change of state happen while it is held.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _dataDir;
        private readonly IClock _clock;
        private readonly LicenseServerClient _server;
        private readonly Func<IMachineIdentitySource> _identity;
        /// <summary>
        /// Starts from the embedded revocation baseline, and revalidation replies add key ids to
        /// it. The verifier is built with this same instance.
        /// </summary>
        private readonly MutableRevokedKids _revokedKids = new MutableRevokedKids(EmbeddedRevokedKids.Baseline);
        private readonly LicenseVerifier _verifier;
        /// <summary>
        /// Computed on first use and then kept for the life of the service.
        /// </summary>
        private MachineFingerprintModel? _fingerprint;

        /// <summary>
        /// Token and payload are set together by SetLicenseLocked. A token is kept only when it
        /// verified.
        /// </summary>
        private string? _token;
        private LicensePayload? _payload;
        private bool _revoked;
        private EntitlementCenter _entitlements = EntitlementCenter.Empty;
        /// <summary>
        /// Anchor and integrity come from reconciling the slots at load, or from the applier after
        /// a server reply. A release resets both.
        /// </summary>
        private AnchorState? _anchor;
        private AnchorIntegrity _integrity = AnchorIntegrity.AllMissing;
        /// <summary>
        /// Null before the first evaluation or after a load failure; then State is Uninitialized
        /// and CanProcess is false.
        /// </summary>
        private OfflineDecision? _decision;

        /// <summary>Raised when the gate's answers change; may be raised off the UI thread.</summary>
        public event Action? StateChanged;

        /// <summary>
        /// Default wiring: the app data folder, the system clock, the server URL from settings and
        /// the Windows machine identity.
        /// </summary>
        public LicenseService()
            : this(PreferencesService.AppDataDir, SystemClock.Instance, LicenseServerClient.FromSettings(),
                   () => new WindowsMachineIdentity(AppVersion))
        {
        }

        public LicenseService(string dataDir, IClock clock, LicenseServerClient server, Func<IMachineIdentitySource> identity)
        {
            _dataDir = dataDir ?? throw new ArgumentNullException(nameof(dataDir));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _verifier = new LicenseVerifier(new EmbeddedPublicKeys(), _revokedKids, new RsaPssVerifier());
            // Loading in the constructor means the gate answers from the stored files as soon as
            // the service exists.
            Load();
        }

        private string TokenPath => Path.Combine(_dataDir, "license.token");
        private string RevokedPath => Path.Combine(_dataDir, "license.revoked");

        // ------------------------------------------------------------------ gate

        public LicenseState State => _decision?.State ?? LicenseState.Uninitialized;
        public bool CanProcess => _decision?.CanProcess ?? false;
        /// <summary>
        /// Trial depends only on the payload carrying an expiry, not on whether the licence is
        /// still active.
        /// </summary>
        public bool IsTrial => _payload?.ExpiresAt != null;
        public string? MessageKey => _decision?.MessageKey;
        public int TrialDaysLeft => _decision?.TrialDaysLeft ?? 0;
        public Edition Edition => _payload?.Edition ?? Edition.Solo;
        /// <summary>
        /// Reports 0 with no licence and int.MaxValue for Solo; otherwise it reports the payload's
        /// seat count, so a non-Solo payload with 5 seats reports 5.
        /// </summary>
        public int Seats => _payload == null ? 0 : _payload.Edition == Edition.Solo ? int.MaxValue : _payload.Seats;
        public DateTime? SupportValidUntilUtc => _payload?.SupportValidUntilValue;

        /// <summary>
        /// Re-evaluates the licence at the current time before answering, so a licence that ran out
        /// during the session stops writes at once.
        /// </summary>
        public WriteAuthorization AuthorizeWrite(WriteRequirements requirements)
        {
            OfflineDecision? decision;
            EntitlementCenter entitlements;
            bool changed = false;
            lock (_lock)
            {
                // With no decision yet nothing is re-evaluated, so after a failed load writes stay
                // denied.
                if (_decision != null) changed = EvaluateLocked();
                decision = _decision;
                entitlements = _entitlements;
            }
            // Raised only when the answers changed, and only after the lock is released.
            if (changed) RaiseStateChanged();

            // An expired trial gets its own banner key and any other refusal gets the generic one.
            // Entitlements are checked only once processing is allowed.
            if (decision == null || !decision.CanProcess)
                return WriteAuthorization.Denied(decision?.State == LicenseState.TrialExpired ? "Lic.Banner.TrialExpired" : "Lic.Gate.Denied");
            // Empty requirements skip the entitlement check. Otherwise the payload must list the
            // required entitlement, such as legal_mentions.
            if (requirements != null && !requirements.IsEmpty && !entitlements.HasEntitlement(requirements.Entitlement!))
                return WriteAuthorization.Denied("Lic.Gate.FeatureDenied");
            return WriteAuthorization.Allowed;
        }

        // ------------------------------------------------------------------ server operations

        public async Task<LicenseOpResult> ActivateAsync(string key, string machineName)
        {
            // Each request carries the machine fingerprint fields, plus the key and machine name;
            // a null value is sent as an empty string.
            var fields = FingerprintFields();
            fields["licenseKey"] = key ?? "";
            fields["machineName"] = machineName ?? "";
            var exchange = await _server.PostAsync("activate", fields).ConfigureAwait(false);
            return ApplyTokenReply(exchange, activation: true);
        }

        public async Task<LicenseOpResult> RevalidateAsync()
        {
            var token = _token;
            // Without a stored, verified licence there is nothing to revalidate, and the server is
            // not contacted.
            if (token == null || _payload == null) return LicenseOpResult.Failed(TransportClass.Ok, OfflineMessageKey.NotActivated);
            var fields = FingerprintFields();
            fields[LicenseServerClient.KeyToken] = token;
            var exchange = await _server.PostAsync("revalidate", fields).ConfigureAwait(false);
            return ApplyTokenReply(exchange, activation: false);
        }

        public async Task<LicenseOpResult> ReleaseSelfAsync()
        {
            var token = _token;
            if (token == null) return LicenseOpResult.Failed(TransportClass.Ok, OfflineMessageKey.NotActivated);
            var fields = FingerprintFields();
            fields[LicenseServerClient.KeyToken] = token;
            var exchange = await _server.PostAsync("release", fields).ConfigureAwait(false);
            // Any refusal, including a revoked code (which marks the licence revoked), leaves the
            // stored token in place.
            var refused = Refusal(exchange, revocable: true);
            if (refused != null) return refused;

            // Once the server confirms the release, the token file, the revoked marker and the
            // in-memory licence are cleared. The anchor slot files stay on disk and are only
            // forgotten in memory.
            lock (_lock)
            {
                DeleteFile(TokenPath);
                DeleteFile(RevokedPath);
                SetLicenseLocked(null, null);
                _anchor = null;
                _integrity = AnchorIntegrity.AllMissing;
                EvaluateLocked();
            }
            RaiseStateChanged();
            return LicenseOpResult.Ok();
        }

        public async Task<TransportClass> DiagnoseAsync()
        {
            // The transport is Ok only when the server returns a readable JSON reply with a status
            // below 500.
            var exchange = await _server.GetAsync("ping").ConfigureAwait(false);
            return exchange.Transport;
        }

        public Task<ServerExchange> CheckUpdateAsync(string appVersion)
        {
            var fields = new Dictionary<string, object>(StringComparer.Ordinal) { { "appVersion", appVersion ?? "" } };
            var token = _token;
            // The token is added only when one is stored, so an install without a licence can
            // still check for updates.
            if (token != null) fields[LicenseServerClient.KeyToken] = token;
            return _server.PostAsync("update-check", fields);
        }

        // ------------------------------------------------------------------ internals

        /// <summary>Reads the stored token and anchors and evaluates them; on failure the state stays Uninitialized.</summary>
        private void Load()
        {
            // Catches any failure from reading, verifying or reconciling.
            try
            {
                lock (_lock)
                {
                    var token = ReadFile(TokenPath);
                    LicensePayload? payload = null;
                    if (token != null)
                    {
                        var verified = _verifier.Verify(token, AppMajorVersion);
                        // A token that fails verification is treated as absent. No anchors are
                        // then read, and the evaluation runs with no payload.
                        if (verified.IsValid) payload = verified.Payload;
                    }
                    SetLicenseLocked(payload != null ? token : null, payload);
                    // The revoked marker counts only when it holds this licence's id, so a marker
                    // naming another licence is ignored.
                    _revoked = payload != null && ReadFile(RevokedPath) == payload.LicenseId;
                    if (payload != null)
                    {
                        // Reconciles all slots into one anchor and integrity result, tolerating
                        // date differences up to the configured clock-skew hours.
                        var reconciled = AnchorReconciler.Reconcile(AnchorStoreFor(payload).ReadSlots(), AnchorDateTolerance);
                        _anchor = reconciled.State;
                        _integrity = reconciled.Integrity;
                    }
                    EvaluateLocked();
                }
            }
            catch (Exception)
            {
                // Whatever went wrong, the gate stays closed rather than the app failing to start.
                lock (_lock) { _decision = null; }
            }
        }

        private static TimeSpan AnchorDateTolerance => TimeSpan.FromHours(OfflineSettings.Default.ClockSkewToleranceHours);

        /// <summary>
        /// Evaluates the licence now and persists the advanced anchor. Returns true when what the
        /// gate answers changed.
        /// </summary>
        private bool EvaluateLocked()
        {
            // The input is the whole current state plus the clock's current time.
            var decision = OfflineEvaluator.Evaluate(new OfflineEvaluationInput
            {
                Payload = _payload,
                Revoked = _revoked,
                Anchor = _anchor,
                UtcNow = _clock.UtcNow,
                Integrity = _integrity,
            });
            // The anchor moves only when a licence is loaded and the decision proposes a different
            // anchor. A failed slot write is ignored, and the in-memory anchor advances anyway.
            if (_payload != null && decision.NextAnchor != null && !SameAnchor(decision.NextAnchor, _anchor))
            {
                _anchor = decision.NextAnchor;
                try { AnchorStoreFor(_payload).WriteAll(decision.NextAnchor); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
            var previous = _decision;
            _decision = decision;
            // A change is a difference in any of the four fields the gate reports. The first
            // decision always counts as a change.
            return previous == null || previous.State != decision.State || previous.CanProcess != decision.CanProcess
                || previous.MessageKey != decision.MessageKey || previous.TrialDaysLeft != decision.TrialDaysLeft;
        }

        /// <summary>Activation or revalidation reply: verify the token, apply it to the anchor, then store both.</summary>
        private LicenseOpResult ApplyTokenReply(ServerExchange exchange, bool activation)
        {
            // Activation refusals never mark the licence revoked; a revalidation refusal with the
            // code revoked does.
            var refused = Refusal(exchange, revocable: !activation);
            if (refused != null) return refused;
            var token = exchange.Str(LicenseServerClient.KeyToken);
            // A successful reply that carries no token is reported as a server error.
            if (token == null) return LicenseOpResult.Failed(TransportClass.HttpError, "Lic.Conn.ServerError");

            var revokedKids = exchange.Str(LicenseServerClient.KeyRevokedKids);
            // Revoked key ids from the reply are added before the new token is verified.
            if (revokedKids != null) _revokedKids.AddRange(LicensePayload.SplitEntitlements(revokedKids), _payload?.Kid!);
            var verified = _verifier.Verify(token, AppMajorVersion);
            if (!verified.IsValid || verified.Payload == null)
                return LicenseOpResult.Failed(TransportClass.Ok, "Lic.Verify." + verified.Status);
            var payload = verified.Payload;

            try
            {
                lock (_lock)
                {
                    // Activation builds a fresh anchor from the payload. A revalidation must be
                    // accepted against the current anchor, and a rejected one is reported as a
                    // replay.
                    var applied = activation
                        ? RevalidationApplier.ApplyActivation(payload)
                        : RevalidationApplier.ApplyRevalidation(_anchor, payload);
                    if (!applied.Accepted || applied.NewAnchor == null)
                        return LicenseOpResult.Failed(TransportClass.Ok, OfflineMessageKey.ReplayDetected);

                    // Files are written in this order: anchors, then the token, then removal of
                    // the revoked marker. An IO failure part way leaves the earlier files written,
                    // and the in-memory licence unchanged, because SetLicenseLocked runs only
                    // after the writes.
                    AnchorStoreFor(payload).WriteAll(applied.NewAnchor);
                    Directory.CreateDirectory(_dataDir);
                    File.WriteAllText(TokenPath, token, Encoding.ASCII);
                    DeleteFile(RevokedPath);
                    SetLicenseLocked(token, payload);
                    _revoked = false;
                    _anchor = applied.NewAnchor;
                    _integrity = AnchorIntegrity.Consistent;
                    EvaluateLocked();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A file failure is reported as a generic error, and no StateChanged is raised.
                return LicenseOpResult.Failed(TransportClass.Ok, "Lic.Err.Unknown");
            }
            RaiseStateChanged();
            return LicenseOpResult.Ok();
        }

        /// <summary>
        /// The failed result for a reply that is not a success, or null for a success. A server
        /// that reports the licence revoked moves the gate to Revoked.
        /// </summary>
        private LicenseOpResult? Refusal(ServerExchange exchange, bool revocable)
        {
            // A transport failure maps to its connection message key.
            if (exchange.Transport != TransportClass.Ok)
                return LicenseOpResult.Failed(exchange.Transport, LicenseServerClient.MessageKeyFor(exchange.Transport));
            if (exchange.Success) return null;
            var code = exchange.ErrorCode;
            // A non-2xx reply without an error code is treated as a server error.
            if (code == null) return LicenseOpResult.Failed(TransportClass.HttpError, "Lic.Conn.ServerError");
            if (revocable && code == "revoked") MarkRevoked();
            // The server's code becomes a key such as Lic.Err.revoked and is also passed on in
            // ErrorCode.
            return LicenseOpResult.Failed(TransportClass.Ok, "Lic.Err." + code, code);
        }

        private void MarkRevoked()
        {
            lock (_lock)
            {
                // With no loaded licence, nothing is marked and the method returns before raising
                // StateChanged.
                if (_payload == null) return;
                try
                {
                    Directory.CreateDirectory(_dataDir);
                    // The marker holds the licence id, which Load compares with the payload. If
                    // writing it fails, the licence is still revoked in memory for this session.
                    File.WriteAllText(RevokedPath, _payload.LicenseId, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                _revoked = true;
                EvaluateLocked();
            }
            RaiseStateChanged();
        }

        private void SetLicenseLocked(string? token, LicensePayload? payload)
        {
            _token = token;
            _payload = payload;
            _entitlements = new EntitlementCenter(payload);
            // Clearing the licence also clears the revoked flag. Setting a payload leaves the flag
            // for the caller to set.
            if (payload == null) _revoked = false;
        }

        private FileAnchorStore AnchorStoreFor(LicensePayload payload)
        {
            // Two fixed slot files in the data folder.
            var slots = new[] { Path.Combine(_dataDir, "anchor-a.dat"), Path.Combine(_dataDir, "anchor-b.dat") };
            // The per-licence MAC salt is this machine's primary id, so anchors do not move between machines.
            return new FileAnchorStore(slots, Encoding.UTF8.GetBytes(Fingerprint().PrimaryId), payload.LicenseId, payload.ServerTimeUtc);
        }

        private MachineFingerprintModel Fingerprint()
            => _fingerprint ??= MachineFingerprintComputer.Compute(_identity(), FingerprintSalt);

        private Dictionary<string, object> FingerprintFields()
        {
            var fields = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var kv in Fingerprint().ToWireFields()) fields[kv.Key] = kv.Value;
            return fields;
        }

        /// <summary>
        /// Compares the anchors field by field; a null current anchor never equals a proposed one.
        /// </summary>
        private static bool SameAnchor(AnchorState a, AnchorState? b)
            => b != null && a.MaxDateSeen == b.MaxDateSeen && a.MaxServerDateSeen == b.MaxServerDateSeen
               && a.MaxRevalSeqSeen == b.MaxRevalSeqSeen && a.MaxMinSchemaSeen == b.MaxMinSchemaSeen;

        private static string? ReadFile(string path)
        {
            if (!File.Exists(path)) return null;
            // An empty or whitespace-only file reads as absent.
            var text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }

        private static void DeleteFile(string path)
        {
            // Delete failures from IO or access errors are ignored.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private void RaiseStateChanged() => StateChanged?.Invoke();
    }
}
