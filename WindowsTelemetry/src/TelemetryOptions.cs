/*
 * Loads and checks telemetry client settings, then encrypts server hostnames with the server's RSA
 * public key. Load deserializes JSON case-insensitively and then calls Validate, which throws
 * InvalidDataException at the first rule broken. EncryptHost first passes the host through
 * NormalizeHost, so spellings that differ only in case, brackets or surrounding whitespace give
 * the same plaintext.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WindowsTelemetry;

public enum TelemetryAddressSource { LoadedConfig, SelectedProxy, ProcessAssignment, InstanceAssignment }

public sealed record TelemetryOptions(string Endpoint, string AppId, string AppKey, string KeyId, string PublicKeyPem)
{
    public static TelemetryOptions Load(Stream stream, string expectedAppId)
    {
        var options = JsonSerializer.Deserialize<TelemetryOptions>(stream, new JsonSerializerOptions
        { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Missing telemetry configuration");
        options.Validate(expectedAppId);
        return options;
    }

    public void Validate(string expectedAppId)
    {
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo) ||
            !string.IsNullOrEmpty(url.Fragment) || !string.IsNullOrEmpty(url.Query))
            throw new InvalidDataException("Telemetry requires an HTTPS endpoint");
        // AppId must equal the expected value and be 1 to 128 characters long, starting with a
        // letter or digit.
        if (AppId != expectedAppId || !Regex.IsMatch(AppId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$"))
            throw new InvalidDataException("Telemetry application identity mismatch");
        // AppKey may contain only printable ASCII from '!' to '~', so spaces and control
        // characters are refused.
        if (string.IsNullOrWhiteSpace(AppKey) || AppKey.Any(char.IsWhiteSpace) ||
            AppKey.Any(c => c < '!' || c > '~') || string.IsNullOrWhiteSpace(KeyId))
            throw new InvalidDataException("Missing telemetry credentials");
        // Refuses any PEM text that mentions a private key before it is imported.
        if (string.IsNullOrWhiteSpace(PublicKeyPem) || PublicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            throw new InvalidDataException("Only the server public key is allowed");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        if (rsa.KeySize is < 3072 or > 8192)
            throw new InvalidDataException("Unsupported telemetry RSA key size");
    }

    public static string NormalizeHost(string host)
    {
        // Strips surrounding whitespace and brackets, so "[::1]" becomes "::1" and " Example.COM "
        // becomes "example.com"; anything that is neither an IP address nor a DNS name throws.
        var value = host.Trim().Trim('[', ']');
        if (value.Length == 0 || value.Any(char.IsWhiteSpace) ||
            (!System.Net.IPAddress.TryParse(value, out _) && Uri.CheckHostName(value) != UriHostNameType.Dns))
            throw new ArgumentException("Telemetry requires only an IP address or hostname");
        return value.ToLowerInvariant();
    }

    public string EncryptHost(string host)
    {
        var plaintext = Encoding.UTF8.GetBytes(NormalizeHost(host));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        // OAEP with SHA-256 leaves the key's byte length minus 66 for data: a 3072-bit key gives
        // 384 - 66 = 318 bytes of plaintext.
        if (plaintext.Length > rsa.KeySize / 8 - 64 - 2)
            throw new ArgumentException("Server address exceeds RSA-OAEP capacity");
        return Convert.ToBase64String(rsa.Encrypt(plaintext, RSAEncryptionPadding.OaepSHA256));
    }
}
