/*
 * Maps the snake_case keys of the installer's provisioning JSON to properties through
 * System.Text.Json attributes; keys missing from the file leave the property null or false.
 */
using System.Text.Json.Serialization;

namespace ObriDex.Helper
{
    /// <summary>provision.json, which the installer leaves for <c>--provision</c>.</summary>
    public class ProvisionConfig
    {
        [JsonPropertyName("account")] public string Account { get; set; }
        [JsonPropertyName("pin")] public string Pin { get; set; }
        /// <summary>
        /// These boolean keys must be JSON true or false; a quoted string fails deserialization.
        /// </summary>
        [JsonPropertyName("no_update")] public bool NoUpdate { get; set; }
        [JsonPropertyName("corp_net_enabled")] public bool CorpNetEnabled { get; set; }
        [JsonPropertyName("corp_net_method")] public string CorpNetMethod { get; set; }
        [JsonPropertyName("corp_net_value")] public string CorpNetValue { get; set; }
        [JsonPropertyName("protect")] public bool Protect { get; set; }
        [JsonPropertyName("block_net")] public bool BlockNet { get; set; }
        [JsonPropertyName("harden")] public bool Harden { get; set; }
    }
}
