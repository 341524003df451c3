/*
 * Serializes the payload to UTF-8 JSON and signs those exact bytes with ECDSA over SHA-256, using
 * a PKCS#8 private key. It then wraps the bytes and signature into license text.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WineScore.Licensing;

public static class LicenseSigner
{
    public static string Sign(LicensePayload payload, byte[] privateKeyPkcs8)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);

        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(privateKeyPkcs8, out _);
        var sig = key.SignData(json, HashAlgorithmName.SHA256);

        return LicenseCodec.Wrap(json, sig);
    }
}
