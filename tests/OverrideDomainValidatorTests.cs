/*
 * Tests OverrideDomainValidator. Validate lowercases a domain and turns Unicode labels into their
 * xn-- form. It refuses malformed or disallowed names with a non-empty reason. BuildForwardingLine
 * accepts only a host that is already canonical.
 */
using ObriDex.Helper;
using Xunit;

namespace ObriDex.Tests
{
    public class OverrideDomainValidatorTests
    {
        [Theory]
        [InlineData("Example.COM", "example.com")]
        [InlineData("bücher.example", "xn--bcher-kva.example")]
        public void A_valid_domain_passes_in_canonical_form(string input, string canonical)
        {
            var result = OverrideDomainValidator.Validate(input);

            Assert.True(result.Ok);
            Assert.Equal(canonical, result.Canonical);
        }

        /// <summary>
        /// The cases cover empty input, a space, a wildcard, a URL, empty labels, a single-label
        /// name, a leading hyphen, a digit in the last label, and a well-formed name that is still
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("exa mple.com")]
        [InlineData("*.example.com")]
        [InlineData("https://example.com/path")]
        [InlineData(".example.com")]
        [InlineData("example..com")]
        [InlineData("localhost")]
        [InlineData("-bad.example.com")]
        [InlineData("example.c0m")]
        [InlineData("googlevideo.com")]
        public void Each_kind_of_bad_domain_is_refused(string input)
        {
            var result = OverrideDomainValidator.Validate(input);

            Assert.False(result.Ok);
            Assert.NotEmpty(result.Reason);
        }

        [Fact]
        public void Forwarding_line_needs_a_canonical_host()
        {
            Assert.EndsWith("\n", OverrideDomainValidator.BuildForwardingLine("example.com"));
            // Mixed case does not count as canonical, so callers must pass the Canonical value
            // returned by Validate.
            Assert.Throws<System.ArgumentException>(() => OverrideDomainValidator.BuildForwardingLine("Example.com"));
        }
    }
}
