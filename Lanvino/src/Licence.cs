using System.Text.Json.Serialization;

namespace Lanvino;

// The licence's claims. The JSON names are the file's wire shape.
internal sealed class Entitlement
{
    /// <summary>
    /// Each claim defaults to an empty string, so a claim missing from the file reads as "".
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; set; } = "";

    /// <summary>The issuer's claim.</summary>
    [JsonPropertyName("iss")] public string Iss { get; set; } = "";

    /// <summary>The expiry claim.</summary>
    [JsonPropertyName("exp")] public string Exp { get; set; } = "";
}

// The licence file's envelope: the claims and their signature.
internal sealed class LicenceFile
{
    /// <summary>
    /// Ent and Sig are kept as the raw strings from the file, and the claims are not parsed at this
    /// point.
    /// </summary>
    [JsonPropertyName("ent")] public string Ent { get; set; } = "";
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";
}
