using System;
using System.Globalization;
using System.Linq;

namespace ObriDex.Helper
{
    /// <summary>
    /// Result of validating a site-override domain. Ok carries the canonical lower-case ASCII host
    /// (IDNA A-label form for any Unicode input) suitable for the managed rules file.
    /// </summary>
    public sealed class OverrideDomainResult
    {
        public bool Ok { get; init; }
        public string Reason { get; init; } = string.Empty;
        /// <summary>Canonical lower-case ASCII (punycode) host. Only set when Ok is true.</summary>
        public string Canonical { get; init; }

        public static OverrideDomainResult Fail(string reason) => new OverrideDomainResult { Ok = false, Reason = reason };
        public static OverrideDomainResult Pass(string canonical) => new OverrideDomainResult { Ok = true, Canonical = canonical };
    }

    /// <summary>
    /// Validation gates for a site override. Fast character checks run first, then the IDNA
    /// conversion to ASCII and the per-label RFC checks.
    /// </summary>
    public static class OverrideDomainValidator
    {
        public const int MaxLength = 253;
        public const int MaxLabel = 63;

        // Overriding these would relax filtering for an entire service/infrastructure,
        // not one site - e.g. *.googlevideo.com catches all YouTube video delivery. Refuse
        // them outright; the caller should enter a more specific host (e.g. an individual
        // storage/cdn subdomain) if it's really what they mean. Intentionally not exhaustive.
        private static readonly string[] BroadInfraDenylist = new[]
        {
            "google.com", "googlevideo.com", "gstatic.com", "googleusercontent.com", "googleapis.com", "translate.goog",
            "youtube.com", "ytimg.com",
            "blogspot.com", "wordpress.com", "wp.com", "tumblr.com",
            "cloudfront.net", "akamaihd.net", "akamai.net", "fastly.net", "cloudflare.net", "amazonaws.com", "azureedge.net",
            "github.io", "herokuapp.com", "web.app", "firebaseapp.com", "netlify.app", "pages.dev", "workers.dev",
            "co.uk", "com.au", "co.jp", "co.nz"
        };

        private static readonly char[] ForbiddenChars =
        {
            '/', '\\', ':', '@', '?', '#', ',', ';', '=', '"', '\'', '(', ')', '[', ']', '<', '>', '|', '%', '&', '!', '$', '^', '`', '~', '{', '}', '+'
        };

        public static OverrideDomainResult Validate(string input)
        {
            if (string.IsNullOrEmpty(input)) return OverrideDomainResult.Fail("Enter a domain.");
            foreach (var ch in input)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return OverrideDomainResult.Fail("The domain must not contain spaces or line breaks.");
            }
            if (input.IndexOf('*') >= 0) return OverrideDomainResult.Fail("Wildcards are not allowed. Enter one exact domain.");
            if (input.IndexOfAny(ForbiddenChars) >= 0) return OverrideDomainResult.Fail("Enter just the domain (for example, example.com), with no scheme, path, or port.");
            if (input.StartsWith(".") || input.EndsWith(".")) return OverrideDomainResult.Fail("The domain must not start or end with a dot.");
            if (input.Contains("..")) return OverrideDomainResult.Fail("The domain has an empty part.");

            // IDNA conversion to ASCII. This normalizes/validates Unicode input and also
            // normalizes case for ASCII input.
            string ascii;
            try
            {
                var idn = new IdnMapping { AllowUnassigned = false, UseStd3AsciiRules = true };
                ascii = idn.GetAscii(input.ToLowerInvariant());
            }
            catch (ArgumentException)
            {
                return OverrideDomainResult.Fail("That is not a valid domain name.");
            }

            ascii = ascii.ToLowerInvariant();
            if (ascii.Length > MaxLength) return OverrideDomainResult.Fail("That domain is too long.");

            var labels = ascii.Split('.');
            if (labels.Length < 2) return OverrideDomainResult.Fail("Enter a full domain (for example, example.com), not a single name.");

            foreach (var label in labels)
            {
                if (label.Length == 0 || label.Length > MaxLabel) return OverrideDomainResult.Fail("A part of the domain is empty or too long.");
                if (label[0] == '-' || label[label.Length - 1] == '-') return OverrideDomainResult.Fail("A part of the domain starts or ends with a hyphen.");
                foreach (var ch in label)
                {
                    bool ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-';
                    if (!ok) return OverrideDomainResult.Fail("The domain contains an invalid character.");
                }
            }

            var tld = labels[labels.Length - 1];
            bool tldAllLetters = tld.Length >= 2 && tld.All(c => c >= 'a' && c <= 'z');
            if (!tldAllLetters) return OverrideDomainResult.Fail("The domain does not end in a valid top-level domain.");

            // Known-broad infrastructure is refused even with a valid-looking host.
            if (BroadInfraDenylist.Contains(ascii)) return OverrideDomainResult.Fail("That domain is too broad to override; it would relax filtering for a whole service. Enter a more specific site.");

            return OverrideDomainResult.Pass(ascii);
        }

        /// <summary>
        /// Builds exactly one forwarding line. The host is re-validated here so reconciliation cannot
        /// emit a malformed or multi-line target.
        /// </summary>
        public static string BuildForwardingLine(string canonicalHost)
        {
            var v = Validate(canonicalHost);
            if (!v.Ok || !string.Equals(v.Canonical, canonicalHost, StringComparison.Ordinal))
            {
                throw new ArgumentException("BuildForwardingLine requires an already-canonical, validated host.", nameof(canonicalHost));
            }
            return canonicalHost + " 185.228.168.9\n";
        }
    }
}
