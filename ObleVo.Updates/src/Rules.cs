/*
 * Validates and downloads signed product updates. CheckAsync fetches a size-capped feed for a
 * known product and passes the bytes to Verify. Verify checks the RSA-PSS signature over the
 * embedded payload before parsing it, then enforces the version, platform, timestamp, note and
 * package rules. DownloadAsync re-derives the package URL, streams the file into a uniquely named
 * partial file while hashing it, and moves it over the target only after size and SHA-256 match.
 * Failures surface as an UpdateException carrying a short code.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;

namespace ObleVo.Updates;

/// <summary>Pure update validation and signing rules.</summary>
public static class UpdateRules
{
    /// <summary>Maximum accepted package size.</summary>
    public const long MaxPackageBytes = 300_000_000;
    /// <summary>Mandatory language note columns.</summary>
    public static readonly string[] Languages = ["en", "et", "lv", "lt", "pl", "fi", "nb", "sv"];
    /// <summary>Feed product identifiers to public hardware names.</summary>
    public static readonly Dictionary<string, string> Products = new()
    {
        ["modrelix"] = "Modrelix", ["bacrelix"] = "Bacrelix", ["netrelix"] = "Netrelix", ["busrelix"] = "Busrelix",
    };
    /// <summary>Parses a strict Semantic Version.</summary>
    public static Version Version(string value)
    {
        // The length cap and the regex limit each part to five digits with no leading zeros, so
        // the longest accepted value is 99999.99999.99999 at 17 characters; 70000.0.0 passes the
        // regex but fails the 65535 check.
        if (value.Length > 17 || !Regex.IsMatch(value, @"^(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})$", RegexOptions.CultureInvariant)
            || !System.Version.TryParse(value, out var parsed) || parsed.Major > 65535 || parsed.Minor > 65535 || parsed.Build > 65535) throw new UpdateException("invalid_feed");
        return parsed;
    }
    /// <summary>Gets the only accepted feed URL for a product.</summary>
    public static Uri FeedUri(string product)
    {
        // Only keys of Products are accepted, so the product can be joined into the path without
        // escaping.
        if (!Products.ContainsKey(product)) throw new UpdateException("invalid_product");
        return new("https://updates.example/updates/stable/" + product + ".json");
    }
    /// <summary>Validates a package URL strictly.</summary>
    public static Uri PackageUri(UpdatePackage package, string product, string version, bool portable)
    {
        // Accepts only an absolute HTTPS URL on the fixed host, with the default port and no
        // credentials, query or fragment.
        if (!Products.TryGetValue(product, out var published) || !Uri.TryCreate(package.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort || uri.UserInfo != ""
            || uri.Query != "" || uri.Fragment != "")
            throw new UpdateException("invalid_feed");
        // Example: product modrelix, version 1.2.3 and portable false give
        // /downloads/modrelix/Modrelix-1.2.3-Setup-x64.exe.
        var expected = "/downloads/" + product + "/" + published + "-" + version + (portable ? "-Portable-x64.zip" : "-Setup-x64.exe");
        // Comparing OriginalString as well as AbsolutePath rejects spellings that only normalise
        // to the expected path. Size must be 1 to MaxPackageBytes, the hash exactly 64 hex digits,
        // and a portable archive may not claim Authenticode.
        if (uri.AbsolutePath != expected || uri.OriginalString != "https://updates.example" + expected || package.Bytes is <1 or > MaxPackageBytes
            || !Regex.IsMatch(package.Sha256, @"\A[A-Fa-f0-9]{64}\z", RegexOptions.CultureInvariant)
            || (portable && package.Authenticode)) throw new UpdateException("invalid_feed");
        return uri;
    }
    /// <summary>Verifies the signed envelope, strict payload schema, and package rules.</summary>
    public static UpdateRelease Verify(ReadOnlySpan<byte> envelope, string product, string publicKey, DateTimeOffset now)
    {
        // UpdateException codes pass through unchanged, while JSON, base64, cryptographic,
        // argument and null-reference failures in this block all become invalid_feed.
        try
        {
            // The raw envelope is capped at 64 KiB before parsing, the same cap CheckAsync applies
            // while reading.
            if (envelope.Length > 64 * 1024) throw new UpdateException("invalid_feed");
            // Case-sensitive camelCase names and disallowed unknown members make any extra or
            // misspelled property fail deserialisation.
            var settings = new JsonSerializerOptions { PropertyNameCaseInsensitive = false, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 12, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
            var signed = JsonSerializer.Deserialize<SignedEnvelope>(envelope, settings) ?? throw new UpdateException("invalid_feed");
            // Only one key identifier is accepted, and both base64 fields are length-capped before
            // decoding.
            if (signed.KeyId != "oblevo-updates-20261111" || signed.Payload.Length > 60_000 || signed.Signature.Length > 1024)
                throw new UpdateException("invalid_feed");
            var payload = Convert.FromBase64String(signed.Payload);
            var signature = Convert.FromBase64String(signed.Signature);
            // The signature covers the exact payload bytes and is checked before they are parsed,
            // so unsigned content never reaches the release deserialiser.
            using var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // Keys under 3072 bits are refused even if the signature verifies; this is the only
            // place that raises invalid_signature.
            if (key.KeySize < 3072 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new UpdateException("invalid_signature");
            var release = JsonSerializer.Deserialize<UpdateRelease>(payload, settings) ?? throw new UpdateException("invalid_feed");
            // Requiring the requested product stops a signed feed for another product being
            // substituted; timestamps at most two days after now are accepted.
            if (release.Schema != 1 || release.Product != product || release.Platform != "win-x64"
                || release.PublishedAt > now.AddDays(2) || release.PublishedAt.Year < 2026) throw new UpdateException("invalid_feed");
            // The version is validated before PackageUri embeds it in the expected path; the
            // return value is not needed.
            Version(release.Version);
            PackageUri(release.Installer, product, release.Version, false);
            PackageUri(release.Portable, product, release.Version, true);
            // Equal counts plus a lookup of every listed language mean the notes hold exactly
            // those eight keys. Each note must be non-blank, at most 8000 characters, and free of
            // control characters other than newline, carriage return and tab.
            if (release.Notes.Count != Languages.Length || Languages.Any(code => !release.Notes.TryGetValue(code, out var note) || string.IsNullOrWhiteSpace(note)
                || note.Length > 8000 || note.Any(ch => char.IsControl(ch) && ch is not '\n' and not '\r' and not '\t'))) throw new UpdateException("invalid_feed");
            return release;
        }
        catch (UpdateException) { throw; }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException or NullReferenceException)
        { throw new UpdateException("invalid_feed"); }
    }
    /// <summary>Compares available and highest version exactly.</summary>
    public static bool IsNewer(string current, string available, string? highestSeen = null)
    {
        // Example: current 1.2.0 and available 1.3.0 give true unless highestSeen is 1.4.0. An
        // invalid string in any argument throws invalid_feed.
        return Version(available) > Version(current) && (highestSeen == null || Version(available) >= Version(highestSeen));
    }
    /// <summary>Whether a daily network check is due.</summary>
    public static bool CheckDue(DateTimeOffset now, DateTimeOffset? attempt) => attempt == null || now - attempt.Value >= TimeSpan.FromDays(1);
}

/// <summary>HTTPS update downloader.</summary>
public sealed class UpdateClient
{
    /// <summary>
    /// The caller supplies this client, and this class never disposes it.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Holds the Base64 SubjectPublicKeyInfo RSA key, which is passed to Verify on every check.
    /// </summary>
    private readonly string publicKey;
    /// <summary>Creates a client.</summary>
    public UpdateClient(HttpClient http, string publicKey) { this.http = http; this.publicKey = publicKey; }
    /// <summary>Fetches and verifies the current feed.</summary>
    public async Task<UpdateRelease> CheckAsync(string product, CancellationToken cancellation)
    {
        // The 12-second limit is linked to the caller's token, so either one cancels both the
        // request and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        using var request = new HttpRequestMessage(HttpMethod.Get, UpdateRules.FeedUri(product));
        request.Headers.UserAgent.ParseAdd("ObleVo-Updates/1.0");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Reading the headers first lets the body be size-checked while streaming instead of being
        // buffered whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK) throw new UpdateException("service_unavailable");
        // A declared length over the cap fails early; a missing header is allowed because the loop
        // enforces the same limit.
        if (response.Content.Headers.ContentLength is > 64 * 1024) throw new UpdateException("invalid_feed");
        using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The check runs before writing, so it stops at the first read that would exceed 65536
            // bytes, for example 61440 stored plus an 8192-byte chunk.
            if (data.Length + count > 64 * 1024) throw new UpdateException("invalid_feed");
            await data.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
        }
        return UpdateRules.Verify(data.ToArray(), product, publicKey, DateTimeOffset.UtcNow);
    }
    /// <summary>Downloads and atomically replaces the verified package.</summary>
    public async Task<string> DownloadAsync(UpdateRelease release, bool portable, string directory,
        IProgress<double>? progress, CancellationToken cancellation)
    {
        var package = portable ? release.Portable : release.Installer;
        // Re-validating the URL means a release that did not come through Verify still downloads
        // only from the expected path.
        var uri = UpdateRules.PackageUri(package, release.Product, release.Version, portable);
        var folder = Path.GetFullPath(directory);
        Directory.CreateDirectory(folder);
        // The file name comes from the validated path, for example
        // Modrelix-1.2.3-Portable-x64.zip.
        var target = Path.Combine(folder, Path.GetFileName(uri.AbsolutePath));
        // A random suffix gives each attempt its own partial file, and CreateNew fails rather than
        // reuse an existing one.
        var pending = target + "." + Guid.NewGuid().ToString("N") + ".part";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // The finally removes the partial file after any failure; after a successful move the
        // partial file no longer exists.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("ObleVo-Updates/1.0");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode != HttpStatusCode.OK) throw new UpdateException("download_failed");
            // A declared length that differs from the descriptor fails before anything is written.
            if (response.Content.Headers.ContentLength is { } length && length != package.Bytes) throw new UpdateException("hash_failed");
            using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            using (var input = await response.Content.ReadAsStreamAsync(timeout.Token))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65536];
                long received = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    received += count;
                    // Stops as soon as the stream exceeds the expected size, without writing the
                    // excess.
                    if (received > package.Bytes) throw new UpdateException("hash_failed");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                    // Reports a percentage, for example 50,000,000 of 200,000,000 bytes gives 25.
                    progress?.Report(received * 100.0 / package.Bytes);
                }
                // A short stream or a digest mismatch both fail, and the digest comparison takes
                // the same time wherever the digests differ.
                if (received != package.Bytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(package.Sha256)))
                    throw new UpdateException("hash_failed");
                await output.FlushAsync(timeout.Token);
            }
            // The partial file is closed by now, and a cancellation that fires after the loop
            // still prevents replacing the target.
            timeout.Token.ThrowIfCancellationRequested();
            // Overwrite replaces an earlier copy of the same package in a single move.
            File.Move(pending, target, overwrite: true);
            MarkInternetDownload(target, uri);
            return target;
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
    /// <summary>Marks a completed Internet download with the standard Zone.Identifier alternate stream.</summary>
    public static void MarkInternetDownload(string file, Uri source)
    {
        // Other platforms get no mark, because the alternate data stream exists only on Windows
        // file systems.
        if (!OperatingSystem.IsWindows()) return;
        // Writing to file:Zone.Identifier creates an NTFS alternate stream that records the source
        // URL next to the file.
        File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + source.AbsoluteUri + "\r\nReferrerUrl=https://updates.example/\r\n");
    }
    /// <summary>Compares a stream to a package descriptor in constant time.</summary>
    public static bool MatchesPackage(Stream input, UpdatePackage package) => input.Length == package.Bytes
        && CryptographicOperations.FixedTimeEquals(SHA256.HashData(input), Convert.FromHexString(package.Sha256));
}
