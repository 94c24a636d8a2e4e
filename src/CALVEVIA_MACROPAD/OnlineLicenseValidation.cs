/*
 * Decides whether a license may run by combining a DPAPI-protected local cache with a signed
 * status token fetched over HTTPS. ValidateIfDueAsync first re-checks the cached token's
 * signature, license id, machine hash and ACTIVE status, and while the cache is inside its
 * month-long window it only refreshes the last-seen time. Otherwise it reads the endpoint from a
 * JSON file beside the executable, queries the server and verifies the returned token through
 * TryValidateStatusToken. It then stores a fresh cache, or deletes the cache on a not-found,
 * bad-signature or non-ACTIVE answer. The listed network, parsing and crypto failures become a
 * refusal asking the user to reconnect.
 */
using CalveVia.Licensing;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CALVEVIA_MACROPAD;

/// <summary>
/// Persisted cache entry: NextValidationUtc ends the offline window, and LastSeenUtc is the latest
/// time the cache was accepted, used to notice a clock moved backwards.
/// </summary>
public sealed record OnlineValidationCache(
    string LicenseId,
    string StatusToken,
    DateTimeOffset ValidatedAtUtc,
    DateTimeOffset NextValidationUtc,
    DateTimeOffset LastSeenUtc);

/// <summary>
/// Outcome for callers, with parallel Portuguese and English messages; Ok carries empty messages.
/// </summary>
public sealed record OnlineLicenseValidationResult(
    bool Allowed,
    string MessagePt,
    string MessageEn)
{
    public static OnlineLicenseValidationResult Ok() => new(true, string.Empty, string.Empty);
}

public sealed record OnlineLicenseServerSettings(string Endpoint);

/// <summary>
/// Fields read from a verified token payload; TryValidateStatusToken builds one only after every
/// check passes.
/// </summary>
internal sealed record SignedOnlineStatus(
    string LicenseId,
    string ComputerHash,
    string Status,
    DateTimeOffset UpdatedUtc,
    string? ReplacementLicenseId);

/// <summary>
/// Fast local status cache with a mandatory monthly online status token check.
/// </summary>
public static class OnlineLicenseValidation
{
    /// <summary>
    /// One client is shared by all checks; its 12-second timeout surfaces as TaskCanceledException,
    /// which ValidateIfDueAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Endpoint configuration is read from the application folder, while the cache lives per user
    /// under local application data.
    /// </summary>
    private static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "online-license-server.json");

    private static string CachePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALVEVIA",
            "MACROPAD",
            "online-license-validation.json");

    public static async Task<OnlineLicenseValidationResult> ValidateIfDueAsync(LicenseInfo license)
    {
        var now = DateTimeOffset.UtcNow;
        var cache = TryLoadCache();

        // The fast path needs every condition to hold. For example, with LastSeenUtc 10:00, a
        // current time of 09:56 passes, but 09:54 fails and forces an online check.
        if (cache is not null &&
            string.Equals(cache.LicenseId, license.LicenseId.ToString("D"), StringComparison.OrdinalIgnoreCase) &&
            TryValidateStatusToken(cache.StatusToken, license, out var cachedStatus) &&
            string.Equals(cachedStatus.Status, "ACTIVE", StringComparison.Ordinal) &&
            now >= cache.LastSeenUtc.AddMinutes(-5) &&
            now < cache.NextValidationUtc)
        {
            // Keeps LastSeenUtc from going backwards: a clock up to five minutes behind is
            // accepted but does not lower the recorded time.
            SaveCache(cache with { LastSeenUtc = now > cache.LastSeenUtc ? now : cache.LastSeenUtc });
            return OnlineLicenseValidationResult.Ok();
        }

        // Reached when there is no usable cache, the token is mismatched or not ACTIVE, or the
        // window has passed.
        var server = TryLoadServerSettings();
        if (server is null)
        {
            return new OnlineLicenseValidationResult(
                false,
                "O servidor de validação online não está configurado nesta instalação. Contacta: support@licensing.example",
                "The online license validation server is not configured in this installation. Contact: support@licensing.example");
        }

        try
        {
            // Appends with "&" when the endpoint already has a query string; the license id is in
            // hyphenated "D" form, and ts is the current Unix time in seconds.
            var url = $"{server.Endpoint}{(server.Endpoint.Contains('?') ? "&" : "?")}action=check&licenseId={Uri.EscapeDataString(license.LicenseId.ToString("D"))}&ts={now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            // The body is read before the status check, and a non-success status becomes an
            // HttpRequestException that the catch turns into the reconnect message.
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing or non-true "ok" refuses without touching the cache, unlike the refusals
            // below.
            if (!root.TryGetProperty("ok", out var okElement) || okElement.ValueKind != JsonValueKind.True)
            {
                return new OnlineLicenseValidationResult(
                    false,
                    "O servidor Google devolveu uma resposta inválida. É necessária uma nova validação online.",
                    "The Google server returned an invalid response. A new online validation is required.");
            }

            // An absent or non-true "found" deletes the cache, so the next start cannot take the
            // fast path.
            if (!root.TryGetProperty("found", out var foundElement) || foundElement.ValueKind != JsonValueKind.True)
            {
                DeleteCache();
                return new OnlineLicenseValidationResult(
                    false,
                    "Esta licença não foi encontrada no servidor CALVEVIA.\nContacta: support@licensing.example",
                    "This license was not found on the CALVEVIA server.\nContact: support@licensing.example");
            }

            if (!root.TryGetProperty("token", out var tokenElement) || tokenElement.ValueKind != JsonValueKind.String)
            {
                return new OnlineLicenseValidationResult(
                    false,
                    "O servidor não devolveu um estado de licença válido.",
                    "The server did not return a valid license status.");
            }

            var token = tokenElement.GetString() ?? string.Empty;
            // The token must verify against this same license and machine; failing that, the cache
            // is removed.
            if (!TryValidateStatusToken(token, license, out var status))
            {
                DeleteCache();
                return new OnlineLicenseValidationResult(
                    false,
                    "A resposta de validação não tem uma assinatura CALVEVIA válida.",
                    "The validation response does not have a valid CALVEVIA signature.");
            }

            // REVOKED and REPLACED tokens are validly signed but still refuse; only REPLACED gets
            // its own text, and the other status gets the deactivated message.
            if (!string.Equals(status.Status, "ACTIVE", StringComparison.Ordinal))
            {
                DeleteCache();
                var portugueseMessage = string.Equals(status.Status, "REPLACED", StringComparison.Ordinal)
                    ? "Esta licença foi substituída por uma licença mais recente e deixou de estar ativa. Contacta: support@licensing.example"
                    : "Esta licença foi desativada e deixou de estar ativa. Contacta: support@licensing.example";
                var englishMessage = string.Equals(status.Status, "REPLACED", StringComparison.Ordinal)
                    ? "This license was replaced by a newer license and is no longer active. Contact: support@licensing.example"
                    : "This license was deactivated and is no longer active. Contact: support@licensing.example";
                return new OnlineLicenseValidationResult(
                    false,
                    portugueseMessage,
                    englishMessage);
            }

            // AddMonths clamps to the end of a shorter month. The raw token is saved, so the fast
            // path re-verifies its signature on every load.
            var next = now.AddMonths(1);
            SaveCache(new OnlineValidationCache(
                license.LicenseId.ToString("D"),
                token,
                now,
                next,
                now));

            return OnlineLicenseValidationResult.Ok();
        }
        catch (Exception ex)
            when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or
                      UnauthorizedAccessException or System.ComponentModel.Win32Exception or
                      CryptographicException)
        {
            // Only the filtered exception types land here; any other exception propagates to the
            // caller.
            return new OnlineLicenseValidationResult(
                false,
                "Passou o período mensal de validação. Liga este computador à Internet e abre novamente o CALVEVIA MACROPAD para confirmar que a licença continua ACTIVE.",
                "The monthly validation period has expired. Connect this computer to the Internet and open CALVEVIA MACROPAD again to confirm that the license is still ACTIVE.");
        }
    }

    /// <summary>
    /// Returns null for a missing, unparsable or blank file, an endpoint containing "PASTE_" in any
    /// case, or a relative or non-HTTPS URI. Any exception also yields null, which the caller
    /// reports as not configured.
    /// </summary>
    private static OnlineLicenseServerSettings? TryLoadServerSettings()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return null;
            }

            var settings = JsonSerializer.Deserialize<OnlineLicenseServerSettings>(File.ReadAllText(ConfigPath));
            if (settings is null || string.IsNullOrWhiteSpace(settings.Endpoint))
            {
                return null;
            }

            var endpoint = settings.Endpoint.Trim();
            if (endpoint.Contains("PASTE_", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) &&
                   uri.Scheme == Uri.UriSchemeHttps
                ? new OnlineLicenseServerSettings(endpoint)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any read, unprotect or deserialize failure yields null, which the caller treats as having no
    /// cache.
    /// </summary>
    private static OnlineValidationCache? TryLoadCache()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return null;
            }

            var plain = WindowsDpapi.Unprotect(File.ReadAllBytes(CachePath));
            return JsonSerializer.Deserialize<OnlineValidationCache>(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so an interrupted write leaves the
    /// previous file rather than a partial one. Exceptions are not caught here.
    /// </summary>
    private static void SaveCache(OnlineValidationCache cache)
    {
        var directory = Path.GetDirectoryName(CachePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temp = CachePath + ".tmp";
        var protectedData = WindowsDpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(cache));
        File.WriteAllBytes(temp, protectedData);
        File.Move(temp, CachePath, overwrite: true);
    }

    /// <summary>
    /// Deletion is best effort; any failure is swallowed.
    /// </summary>
    private static void DeleteCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expects three dot-separated parts, "ALS1.payload.signature", with base64url payload and
    /// signature. The listed exceptions become false instead of being thrown, and status stays null
    /// whenever false is returned.
    /// </summary>
    private static bool TryValidateStatusToken(string? token, LicenseInfo license, out SignedOnlineStatus status)
    {
        status = null!;
        try
        {
            var parts = (token ?? string.Empty).Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "ALS1")
            {
                return false;
            }

            var payload = Decode(parts[1]);
            var signature = Decode(parts[2]);
            // The signature must be exactly 64 bytes, matching the fixed-field r-then-s layout
            // that VerifyData is told to expect.
            if (signature.Length != 64)
            {
                return false;
            }

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem("""
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENHr0qjeRx8pVUuLiNKQJ3KXuAe27
                cu/rrm5fCQW4GfCoKCbtJ3RrYvbNqR5PG62oD6G0SwKvUqc9Z8mfkW+cug==
                -----END PUBLIC KEY-----
                """);

            // The signature is checked over the raw payload bytes before any JSON parsing, so
            // unsigned content is never interpreted.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return false;
            }

            // MaxDepth 8 limits how deeply nested the payload may be.
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                MaxDepth = 8
            });

            // An absent or non-string property reads as null, so it fails the comparisons below.
            string? Read(string name)
            {
                return document.RootElement.TryGetProperty(name, out var value) &&
                       value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
            }

            // The signed payload must repeat the "ALS1" prefix as its version.
            if (Read("version") != "ALS1")
            {
                return false;
            }

            var licenseId = Read("licenseId");
            var computerHash = Read("computerHash");
            var statusValue = Read("status");
            var updatedUtc = Read("updatedUtc");
            var replacementLicenseId = Read("replacementLicenseId");

            if (!string.Equals(licenseId, license.LicenseId.ToString("D"), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Binds the token to this machine by comparing, ignoring case, with the hex SHA-256 of
            // the normalized computer code.
            if (!string.Equals(computerHash, HashComputerCode(license.ComputerCode), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only these three status values are accepted; anything else, including null, rejects
            // the token.
            if (statusValue != "ACTIVE" && statusValue != "REVOKED" && statusValue != "REPLACED")
            {
                return false;
            }

            // updatedUtc must match the round-trip "O" format exactly, or the token is rejected.
            if (!DateTimeOffset.TryParseExact(
                    updatedUtc,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var updated))
            {
                return false;
            }

            status = new SignedOnlineStatus(
                licenseId!,
                computerHash!,
                statusValue,
                updated,
                replacementLicenseId);
            return true;
        }
        catch (Exception ex)
            when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the ComputerCode.Normalize result and returns 64 uppercase hex
    /// characters; the caller ignores case.
    /// </summary>
    private static string HashComputerCode(string computerCode)
    {
        var normalized = ComputerCode.Normalize(computerCode);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// A strict base64url decoder that rejects empty text, lengths leaving a remainder of 1 mod 4,
    /// any character outside the URL-safe alphabet, and padding characters.
    /// </summary>
    private static byte[] Decode(string text)
    {
        if (text.Length == 0 || text.Length % 4 == 1 || text.Any(c =>
                !(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')))
        {
            throw new FormatException();
        }

        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Restores standard padding; for example, a length of 6 gains two "=" and a length of 8
        // gains none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        var bytes = Convert.FromBase64String(base64);
        // Re-encoding must reproduce the input exactly, which rejects texts with non-zero trailing
        // bits, so each byte sequence has only one accepted spelling.
        var canonical = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (canonical != text)
        {
            throw new FormatException();
        }
        return bytes;
    }
}
