/*
 * Packs a payload and its signature into a framed text block and unpacks it again. Wrap
 * Base64-encodes each part, joins them with a dot, cuts the result into 34-character lines and
 * adds header and footer lines. TryUnwrap undoes these steps.
 */
namespace WineScore.Licensing;

public static class LicenseCodec
{
    private const string Header = "-----BEGIN WINESCORE LICENSE-----";
    private const string Footer = "-----END WINESCORE LICENSE-----";
    private const int LineWidth = 34;

    public static string Wrap(byte[] payloadBytes, byte[] signatureBytes)
    {
        // Base64 output never contains a dot, so the dot separates the two parts without ambiguity
        // when unwrapping.
        var inner = Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signatureBytes);
        var lines = string.Join("\n", WrapLines(inner, LineWidth));
        return $"{Header}\n{lines}\n{Footer}";
    }

    public static bool TryUnwrap(string licenseText, out byte[] payloadBytes, out byte[] signatureBytes)
    {
        payloadBytes = Array.Empty<byte>();
        signatureBytes = Array.Empty<byte>();

        // CRLF becomes LF, and blank lines and surrounding whitespace are dropped. Any line
        // starting with five dashes is discarded, which removes the header and footer wherever
        // they appear. The remaining lines are then rejoined into one string.
        var stripped = string.Concat(
            licenseText
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(l => !l.StartsWith("-----")));

        if (stripped.Length == 0)
            return false;

        // Splits only at the first dot, so any further dot stays in parts[1] and makes its decode
        // fail.
        var parts = stripped.Split('.', 2);
        if (parts.Length != 2)
            return false;

        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signatureBytes = Convert.FromBase64String(parts[1]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IEnumerable<string> WrapLines(string value, int width)
    {
        // For example, a 70-character string yields lines of 34, 34 and 2 characters.
        for (var i = 0; i < value.Length; i += width)
            yield return value.Substring(i, Math.Min(width, value.Length - i));
    }
}
