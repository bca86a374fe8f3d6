using System;
using System.Collections.Generic;
using System.Text;
using ObriDex.Models;

namespace ObriDex.Helper
{
    /// <summary>
    /// Pure conversion from structured, expiring active state to managed dnscrypt forwarding rules.
    /// </summary>
    public static class OverrideRulesGenerator
    {
        /// <summary>
        /// Emits the sanctioned-upstream-bypass forwarding lines for every non-expired, valid record.
        /// Also returns the subset that was actually emitted so the caller can persist state that
        /// matches exactly what the managed file now contains (expired/invalid records are dropped).
        /// </summary>
        public static string Generate(OverrideState state, DateTime utcNow, long monotonicMs, string currentBootId, out List<OverrideRecord> active)
        {
            active = new List<OverrideRecord>();
            if (state?.Records == null) return string.Empty;

            var sb = new StringBuilder();
            foreach (var rec in state.Records)
            {
                if (rec == null) continue;
                if (IsExpired(rec, utcNow, monotonicMs, currentBootId)) continue;
                var result = OverrideDomainValidator.Validate(rec.Domain);
                if (!result.Ok) continue;
                sb.Append(OverrideDomainValidator.BuildForwardingLine(result.Canonical));
                active.Add(rec);
            }
            return sb.ToString();
        }

        public static bool IsExpired(OverrideRecord rec, DateTime utcNow, long monotonicMs, string currentBootId)
        {
            if (rec.ExpiresAtUtc == null) return false; // records without a deadline never expire
            if (!string.IsNullOrEmpty(rec.BootId) && rec.BootId == currentBootId && rec.MonotonicExpiryMs != null)
            {
                // Same boot: the monotonic deadline is authoritative.
                return monotonicMs >= rec.MonotonicExpiryMs.Value;
            }
            // Unknown-boot / no-anchor case: use the wall-clock deadline.
            return utcNow >= rec.ExpiresAtUtc.Value;
        }
    }
}
