/*
 * Checks the licence round trip: a payload is signed with a P-256 ECDSA key, wrapped in a text
 * block, then unwrapped and verified against the matching public key. It also checks that altered,
 * badly wrapped, empty or foreign-signed text is refused.
 */
using System.Security.Cryptography;
using WineScore.Licensing;

namespace WineScore.Tests;

public class LicensingTests
{
    // The test makes its own key pair; the embedded public key stays and no licence is made for it.
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The public key is exported as SubjectPublicKeyInfo for verifying, while signing takes the
    /// private key as PKCS#8.
    /// </summary>
    private static readonly byte[] PublicKey = Key.ExportSubjectPublicKeyInfo();
    private static readonly LicensePayload Payload = new("Vinařský spolek", "Náměstí 1", "Mikulov", new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc), 6);

    private static string Sign() => LicenseSigner.Sign(Payload, Key.ExportPkcs8PrivateKey());

    [Fact]
    public void SignedLicenseVerifiesAndCarriesItsPayload()
    {
        var text = Sign();

        Assert.StartsWith("-----BEGIN WINESCORE LICENSE-----\n", text);
        // Apart from the first and last lines, no wrapped line is longer than 34 characters.
        Assert.True(text.Split('\n').Skip(1).SkipLast(1).All(line => line.Length <= 34));
        // Verification tolerates CRLF line ends and leading indentation.
        Assert.True(LicenseVerifier.TryVerify(text.Replace("\n", "\r\n  "), PublicKey, out var payload));
        Assert.Equal(Payload, payload);
        // The expiry is the payload's date moved on by its six validity months.
        Assert.Equal(new DateTime(2026, 7, 31, 0, 0, 0, DateTimeKind.Utc), payload!.ExpiresAtUtc);
        // Zero months fall back to a year.
        Assert.Equal(new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc), (payload with { ValidityMonths = 0 }).ExpiresAtUtc);
    }

    [Fact]
    public void TamperedMiswrappedOrForeignLicensesAreRefused()
    {
        var text = Sign();
        LicenseCodec.TryUnwrap(text, out var json, out var signature);
        // One field in the signed JSON is changed while the original signature is kept, so only
        // the signature check can catch it.
        var tampered = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(json).Replace("Mikulov", "Valtice"));

        Assert.False(LicenseVerifier.TryVerify(LicenseCodec.Wrap(tampered, signature), PublicKey, out var payload));
        Assert.Null(payload);
        Assert.False(LicenseVerifier.TryVerify(text.Replace(".", ""), PublicKey, out _));
        // Any text placed before the end marker makes the block invalid.
        Assert.False(LicenseVerifier.TryVerify(text.Replace("-----END", "x-----END"), PublicKey, out _));
        Assert.False(LicenseVerifier.TryVerify("   ", PublicKey, out _));
        // The program's own key refuses a licence that another key signed.
        Assert.False(LicenseVerifier.TryVerify(text, out _));
    }
}
