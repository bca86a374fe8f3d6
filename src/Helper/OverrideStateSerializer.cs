using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObriDex.Models;

namespace ObriDex.Helper;

/// <summary>
/// Serializes the override state with a MAC envelope so a tampered
/// state file is detected.
///
/// Pure: no I/O. Callers read/write the file and pass the key in.
/// </summary>
public static class OverrideStateSerializer
{
    /// <summary>Upper bound on the content the verifier will even parse, so an
    /// oversized state file cannot balloon memory.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>Cap on retained records; anything above this is rejected.</summary>
    public const int MaxRecords = 64;

    private sealed class Envelope
    {
        public string? Payload { get; set; }   // the JSON-serialized OverrideState
        public string? Hmac { get; set; }      // hex HMAC-SHA256 over Payload
    }

    /// <summary>Serialize + wrap with a MAC keyed by <paramref name="hmacKey"/>.</summary>
    public static string Serialize(OverrideState state, byte[] hmacKey)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (hmacKey == null || hmacKey.Length == 0) throw new ArgumentException("HMAC key required.", nameof(hmacKey));

        string payload = JsonSerializer.Serialize(state);
        var envelope = new Envelope
        {
            Payload = payload,
            Hmac = Convert.ToHexString(ComputeMac(payload, hmacKey)),
        };
        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>
    /// Verify and unwrap. Returns null when the content is absent, malformed,
    /// or the MAC does not match.
    /// </summary>
    public static OverrideState? DeserializeVerified(string? content, byte[] hmacKey)
    {
        if (string.IsNullOrEmpty(content)) return null;
        if (hmacKey == null || hmacKey.Length == 0) return null;
        if (Encoding.UTF8.GetByteCount(content) > MaxBytes) return null;

        try
        {
            Envelope? envelope = JsonSerializer.Deserialize<Envelope>(content);
            if (envelope?.Payload == null || string.IsNullOrEmpty(envelope.Hmac)) return null;

            byte[] expected;
            try { expected = Convert.FromHexString(envelope.Hmac); }
            catch { return null; }

            byte[] actual = ComputeMac(envelope.Payload, hmacKey);
            if (!CryptographicOperations.FixedTimeEquals(expected, actual)) return null;

            OverrideState? state = JsonSerializer.Deserialize<OverrideState>(envelope.Payload);
            if (state?.Records == null) return null;

            // Defensive shape caps — see MaxBytes/MaxRecords.
            if (state.Records.Count > MaxRecords) return null;

            return state;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] ComputeMac(string payload, byte[] key)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
    }
}
