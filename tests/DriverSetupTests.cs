/*
 * Tests the driver setup guards: which download URIs are allowed, the size cap on copied streams,
 * reading the catalog name from INF text, the vendor check on an INF, staging a package folder,
 * and how Dependencies.Assess ranks adapter states. Each test instance gets its own temporary
 * folder, which Dispose removes with its contents.
 */
using Modbus.Core;
using ModbusStudio;
using ModbusStudio.Security;
using Xunit;

namespace Modrelix.Tests;

public sealed class DriverSetupTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("modrelix-driver-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each refused URI breaks one rule: plain HTTP, a host that only begins with the allowed name,
    /// a non-default port, or user info before the host.
    /// </summary>
    [Theory]
    [InlineData("https://ftdichip.com/wp-content/uploads/2021/08/CDM212364_Setup.zip", true)]
    [InlineData("https://www.ftdichip.com/driver.zip", true)]
    [InlineData("http://ftdichip.com/driver.zip", false)]
    [InlineData("https://ftdichip.com.example/driver.zip", false)]
    [InlineData("https://ftdichip.com:8443/driver.zip", false)]
    [InlineData("https://user@ftdichip.com/driver.zip", false)]
    public void OnlyOfficialHttpsDownloads(string uri, bool allowed) => Assert.Equal(allowed, DriverSecurity.AllowedDownload(new Uri(uri)));

    [Fact]
    public async Task CopyBoundedStopsOneByteOverLimit()
    {
        var output = new MemoryStream();
        // A stream of exactly the limit is copied whole; one byte more throws.
        await DriverSecurity.CopyBounded(new MemoryStream(new byte[100]), output, 100);
        Assert.Equal(100, output.Length);
        await Assert.ThrowsAsync<IOException>(() => DriverSecurity.CopyBounded(new MemoryStream(new byte[101]), new MemoryStream(), 100));
    }

    [Fact]
    public void CatalogNamePrefersNtAmd64AndRefusesPaths()
    {
        // The NTamd64 entry wins over the NT and plain entries, and its quotes and trailing
        // semicolon comment are stripped. Without an NTamd64 entry, NT is used even when an NTx86
        // entry comes first.
        Assert.Equal("amd64.cat", DriverPackageSecurity.CatalogName("CatalogFile = plain.cat\nCatalogFile.NT = nt.cat\nCatalogFile.NTamd64 = \"amd64.cat\" ; x64\n"));
        Assert.Equal("nt.cat", DriverPackageSecurity.CatalogName("CatalogFile.NTx86 = x86.cat\nCatalogFile.NT = nt.cat\n"));
        // Three inputs are refused: a name with directory parts, a name without a .cat extension,
        // and text with no CatalogFile entry.
        Assert.Throws<IOException>(() => DriverPackageSecurity.CatalogName(@"CatalogFile = ..\other\driver.cat"));
        Assert.Throws<IOException>(() => DriverPackageSecurity.CatalogName("CatalogFile = driver.dll"));
        Assert.Throws<IOException>(() => DriverPackageSecurity.CatalogName("[Version]"));
    }

    [Fact]
    public void ValidateInfRefusesOtherVendorBeforeSignature()
    {
        var inf = Path.Combine(root, "driver.inf");
        // No catalog file is written here. An error that mentions the vendor therefore shows that
        // the hardware ID check runs before any signature check.
        File.WriteAllText(inf, "[Version]\nCatalogFile = driver.cat\n[Devices]\n%Name% = Install, USB\\VID_1A86&PID_7523\n");
        Assert.Contains("vendor", Assert.Throws<IOException>(() => DriverPackageSecurity.ValidateInf(inf, BridgeFamily.SiliconLabs)).Message);
    }

    [Fact]
    public void StageCopiesPackageAndRefusesInsideOrOversized()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "x64"));
        File.WriteAllText(Path.Combine(source, "driver.inf"), "inf");
        File.WriteAllText(Path.Combine(source, "x64", "driver.sys"), "sys");
        var staged = DriverPackageSecurity.Stage(Path.Combine(source, "driver.inf"), Path.Combine(root, "staged"));
        Assert.Equal(Path.Combine(root, "staged", "driver.inf"), staged);
        Assert.Equal("sys", File.ReadAllText(Path.Combine(root, "staged", "x64", "driver.sys")));

        // A destination inside the source folder is refused.
        Assert.Throws<IOException>(() => DriverPackageSecurity.Stage(Path.Combine(source, "driver.inf"), Path.Combine(source, "copy")));
        // The added files are empty, so the refusal comes from how many files the package holds
        // rather than from their bytes.
        for (var i = 0; i < 511; i++) File.WriteAllText(Path.Combine(source, $"file{i}.bin"), "");
        Assert.Contains("too large", Assert.Throws<IOException>(() => DriverPackageSecurity.Stage(Path.Combine(source, "driver.inf"), Path.Combine(root, "again"))).Message);
    }

    [Fact]
    public void AssessRanksMissingThenErrorsThenReady()
    {
        // A missing driver for a present adapter outranks device errors and blocks proceeding, and
        // the message names the family.
        var missing = Dependencies.Assess(2, ["CH340"], ["Other (Device Manager code 10)"], BridgeFamily.Wch);
        Assert.Equal(("missing", BridgeFamily.Wch, false), (missing.Status, missing.Family, missing.CanProceed));
        Assert.Contains("WCH", missing.Message);
        Assert.Equal("error", Dependencies.Assess(2, [], ["Other (Device Manager code 10)"]).Status);
        Assert.Equal(("ready", true), (Dependencies.Assess(1, [], []).Status, Dependencies.Assess(1, [], []).CanProceed));
        // Zero adapters is reported as no-adapter but still lets setup proceed.
        Assert.Equal(("no-adapter", true), (Dependencies.Assess(0, [], []).Status, Dependencies.Assess(0, [], []).CanProceed));
        Assert.False(new DependencyStatus("declined", "Declined").CanProceed);
    }
}
