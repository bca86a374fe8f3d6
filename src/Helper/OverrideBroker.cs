using System;
using System.Linq;
using ObriDex.Models;

namespace ObriDex.Helper
{
    /// <summary>
    /// Outcome of processing a grant request: the new in-memory state, the response to write back,
    /// and whether the desired state actually changed (so the worker rebuilds managed rules).
    /// </summary>
    public sealed class GrantOutcome
    {
        public OverrideState NewState { get; init; }
        public GrantResponse Response { get; init; }
        public bool Applied { get; init; }
    }

    /// <summary>
    /// Helper-side decision for a Librarian grant request without any IO:
    /// verifies the credential, validates the domain, clamps duration, replaces an existing
    /// record for the same domain or applies the count cap, and returns the updated state.
    /// </summary>
    public static class OverrideBroker
    {
        /// <summary>Recorded as the grantor of every override granted through the credential.</summary>
        public const string GrantedByLabel = "override-credential";

        private const int TotalCap = 64;

        public static GrantOutcome ProcessGrant(
            GrantRequest req,
            OverrideState currentState,
            OverrideConfig config,
            bool premiumActive,
            IOverrideCredentialVerifier verifier,
            DateTime utcNow,
            long monotonicMs,
            string bootId)
        {
            var state = currentState ?? new OverrideState();

            if (req == null) return Reject(state, "Malformed request.");

            // 1. Credential gate (rate-limited inside the verifier).
            var verify = verifier.Verify(req.Secret);
            if (verify.LockedOut)
            {
                return Reject(state, $"Too many attempts. Try again in about {Math.Max(1, verify.RetryAfterSeconds)} seconds.");
            }
            if (!verify.Ok)
            {
                return Reject(state, "That override code was not accepted.");
            }
            if (!premiumActive)
            {
                // Overrides are only available with an active paid filter.
                return Reject(state, "Local overrides require an active paid TelviRel filter on this device.");
            }

            // 2. Domain validation.
            var domainResult = OverrideDomainValidator.Validate(req.Domain);
            if (!domainResult.Ok) return Reject(state, domainResult.Reason);
            if (req.DurationMinutes <= 0) return Reject(state, "Choose a duration.");

            // 3. Clamp duration silently to the configured cap (> 0, defaulted if unset).
            int maxMinutes = (config?.MaxDurationMinutes is int m && m > 0) ? m : 120;
            int granted = Math.Min(req.DurationMinutes, maxMinutes);

            var expiresUtc = utcNow.AddMinutes(granted);
            var record = new OverrideRecord
            {
                Domain = domainResult.Canonical,
                GrantedByCredentialId = GrantedByLabel,
                GrantedAtUtc = utcNow,
                ExpiresAtUtc = expiresUtc,
                DurationMinutes = granted,
                BootId = bootId,
                MonotonicExpiryMs = monotonicMs + (long)granted * 60_000L,
                Mode = "librarian-timed",
                Version = 1
            };

            var records = state.Records;
            var existing = records.FirstOrDefault(r => string.Equals(r.Domain, domainResult.Canonical, StringComparison.Ordinal));
            if (existing != null)
            {
                records.Remove(existing);
                records.Add(record);
            }
            else
            {
                if (records.Count >= TotalCap)
                {
                    return Reject(state, "Too many active overrides on this machine. Let one expire first.");
                }
                records.Add(record);
            }

            return new GrantOutcome
            {
                NewState = state,
                Applied = true,
                Response = GrantResponse.Granted(expiresUtc)
            };
        }

        private static GrantOutcome Reject(OverrideState state, string reason)
        {
            return new GrantOutcome { NewState = state, Applied = false, Response = GrantResponse.Fail(reason) };
        }
    }
}
