/*
 * Holds licensee data that is JSON-serialized and signed. Expiry is computed rather than
 * serialized, and a zero or negative ValidityMonths counts as 12.
 */
using System.Text.Json.Serialization;

namespace WineScore.Licensing;

public record LicensePayload(
    string Name,
    string Address,
    string Municipality,
    DateTime IssuedAtUtc,
    int ValidityMonths = 12)
{
    [JsonIgnore]
    public DateTime ExpiresAtUtc => IssuedAtUtc.AddMonths(ValidityMonths <= 0 ? 12 : ValidityMonths);
}
