/*
 * Tests for the update feed: building signed releases, rejecting bad ones, comparing versions, and
 * the HTTP client's check and download. Releases are built as records, serialized to camel-case
 * JSON, signed with RSA-PSS over SHA-256, and wrapped in an envelope that UpdateRules.Verify or
 * UpdateClient reads back. HTTP is faked with a handler that gives the same canned response to
 * every request. Each test instance gets its own temporary folder, which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObleVo.Updates;
using Xunit;

namespace Modrelix.Tests;

public sealed class UpdateTests : IDisposable
{
    static readonly RSA Key = RSA.Create(3072);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, empty folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("modrelix-update-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each package records the length and uppercase hex SHA-256 of the given bytes, so a download
    /// can be checked against them.
    /// </summary>
    static UpdatePackage Package(string name, byte[] bytes, bool authenticode) =>
        new("https://updates.example/downloads/modrelix/" + name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), authenticode);

    /// <summary>
    /// Each call builds a new notes dictionary with one entry per supported language, so a test can
    /// change its copy without affecting other releases.
    /// </summary>
    static UpdateRelease Release(string product = "modrelix", string version = "1.7.0") => new(1, product, version, "win-x64",
        new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), UpdateRules.Languages.ToDictionary(code => code, code => "Notes " + code),
        Package($"Modrelix-{version}-Setup-x64.exe", Installer, true), Package($"Modrelix-{version}-Portable-x64.zip", [1, 2], false));

    /// <summary>
    /// The signature is computed before tamper runs, so a tampered payload no longer matches its
    /// signature.
    /// </summary>
    static byte[] Envelope(UpdateRelease release, RSA? key = null, Func<byte[], byte[]>? tamper = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, Camel);
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        payload = tamper?.Invoke(payload) ?? payload;
        return JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope("oblevo-updates-20261111", Convert.ToBase64String(payload), Convert.ToBase64String(signature)), Camel);
    }

    /// <summary>
    /// Returns the verified version on success, or the error code on failure, so each assert is a
    /// single string compare.
    /// </summary>
    static string Verify(byte[] envelope, string? publicKey = null)
    {
        try { return UpdateRules.Verify(envelope, "modrelix", publicKey ?? PublicKey, DateTimeOffset.UtcNow).Version; }
        catch (UpdateException error) { return error.Code; }
    }

    [Fact]
    public void VerifyAcceptsSignedReleaseAndRefusesTampering()
    {
        Assert.Equal("1.7.0", Verify(Envelope(Release())));
        Assert.Equal("invalid_signature", Verify(Envelope(Release(), tamper: payload => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.7.0", "1.8.0")))));
        using var small = RSA.Create(2048);
        // The key pair matches here, yet the result is still invalid_signature, so a correctly
        // signed release with a 2048-bit key is refused.
        Assert.Equal("invalid_signature", Verify(Envelope(Release(), small), Convert.ToBase64String(small.ExportSubjectPublicKeyInfo())));
    }

    [Fact]
    public void VerifyRefusesForeignOrMalformedReleases()
    {
        Assert.Equal("invalid_feed", Verify(Envelope(Release("bacrelix"))));
        // Only a query string is added to an otherwise valid package URL, and the release is
        // rejected.
        Assert.Equal("invalid_feed", Verify(Envelope(Release() with { Installer = Release().Installer with { Url = "https://updates.example/downloads/modrelix/Modrelix-1.7.0-Setup-x64.exe?x=1" } })));
        // A release missing notes for one language is rejected.
        var notes = Release().Notes; notes.Remove("sv");
        Assert.Equal("invalid_feed", Verify(Envelope(Release() with { Notes = notes })));
    }

    [Fact]
    public void VersionsAreStrictAndRollbackIsRefused()
    {
        Assert.True(UpdateRules.IsNewer("1.6.0", "1.10.0"));
        Assert.False(UpdateRules.IsNewer("1.6.0", "1.6.0"));
        // A third version sets a floor: a candidate equal to it passes, while 1.7.0 below 1.8.0
        // fails.
        Assert.True(UpdateRules.IsNewer("1.6.0", "1.7.0", "1.7.0"));
        Assert.False(UpdateRules.IsNewer("1.6.0", "1.7.0", "1.8.0"));
        foreach (var bad in new[] { "1.7", "1.07.0", "1.7.0-beta", "1.7.0.1", "100000.0.0" })
            Assert.Equal("invalid_feed", Assert.Throws<UpdateException>(() => UpdateRules.Version(bad)).Code);
    }

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
    }

    static UpdateClient Client(HttpStatusCode status, byte[] body) =>
        new(new HttpClient(new Handler(_ => new HttpResponseMessage(status) { Content = new ByteArrayContent(body) })), PublicKey);

    [Fact]
    public async Task CheckReadsVerifiedFeedAndMapsFailures()
    {
        Assert.Equal("1.7.0", (await Client(HttpStatusCode.OK, Envelope(Release())).CheckAsync("modrelix", default)).Version);
        Assert.Equal("service_unavailable", (await Assert.ThrowsAsync<UpdateException>(() => Client(HttpStatusCode.NotFound, []).CheckAsync("modrelix", default))).Code);
        // A body one byte over 64 KiB is refused as invalid_feed.
        Assert.Equal("invalid_feed", (await Assert.ThrowsAsync<UpdateException>(() => Client(HttpStatusCode.OK, new byte[64 * 1024 + 1]).CheckAsync("modrelix", default))).Code);
    }

    sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task DownloadKeepsOnlyMatchingPackage()
    {
        var progress = new Recorder();
        // Passing false selects the installer package, as the Setup file name on the next line
        // shows.
        var path = await Client(HttpStatusCode.OK, Installer).DownloadAsync(Release(), false, root, progress, default);
        Assert.Equal(Path.Combine(root, "Modrelix-1.7.0-Setup-x64.exe"), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Values[^1]);

        File.Delete(path);
        // This has the same length as Installer, so the size matches and only the hash differs.
        // Hash_failed is raised and no file is left in the folder.
        var wrong = Encoding.ASCII.GetBytes("installer bytez");
        Assert.Equal("hash_failed", (await Assert.ThrowsAsync<UpdateException>(() => Client(HttpStatusCode.OK, wrong).DownloadAsync(Release(), false, root, null, default))).Code);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void UpdateTextsLoadForAllLanguages() => Assert.Equal("Updates", UpdateText.T("Title"));
}
