/*
 * Checks license text against an embedded public key. It unwraps the payload and signature, then
 * verifies the ECDSA SHA-256 signature over the raw payload bytes. Only after that does it
 * deserialize the JSON. Every failure returns false and leaves payload null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WineScore.Licensing;

public static class LicenseVerifier
{
    /// <summary>
    /// SubjectPublicKeyInfo bytes for the verification key, decoded once at type initialization.
    /// </summary>
    private static readonly byte[] PublicKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzSrzdXXJJA+vQ67ognvY3hZW6zebwvYHxOXs+X29DHJp9tINweChtbfvn0H+idNS8JI4Rc06QlUjHznSbHYDsw==");

    public static bool TryVerify(string licenseText, out LicensePayload? payload)
        => TryVerify(licenseText, PublicKey, out payload);

    /// <summary>
    /// This overload takes the key explicitly, so callers inside the assembly can check against
    /// another key pair.
    /// </summary>
    internal static bool TryVerify(string licenseText, byte[] publicKey, out LicensePayload? payload)
    {
        payload = null;

        if (string.IsNullOrWhiteSpace(licenseText))
            return false;

        if (!LicenseCodec.TryUnwrap(licenseText, out var payloadBytes, out var signatureBytes))
            return false;

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);

            if (!key.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return false;

            // Parsing happens only after verification, so unsigned JSON is never deserialized. A
            // JSON null literal yields null and therefore false.
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            return payload is not null;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
