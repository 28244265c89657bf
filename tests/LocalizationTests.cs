/*
 * Tests Localizer's shipped resources, language-code normalisation and preference file, and the
 * byte format of the dependency report. The Estonian test reads the embedded JSON directly, so it
 * checks resource content apart from any lookup logic.
 */
using System.Text;
using System.Text.Json;
using ModbusStudio;
using Xunit;

namespace Modrelix.Tests;

public sealed class LocalizationTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("modrelix-language-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ShippedResourcesAreComplete() => Localizer.ValidateResources();

    [Fact]
    public void EstonianGivesWhatUiTestExpects()
    {
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream("ModbusStudio.Localization.et.json")!;
        var et = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        Assert.Equal(("Loe üks kord", "Registrid", "Aadress", "Ühenda TCP", "03 · Hoideregistrid", "Ühendamine ebaõnnestus: {0}"),
            (et["Read once"], et["Registers"], et["Address"], et["Connect TCP"], et["03 · Holding registers"], et["Connection failed: {0}"]));
        Assert.StartsWith("CRC-kontroll", et["CRC check failed; check wiring and serial settings."]);
        // Placeholders such as {0} must survive translation, because the translated text is
        // formatted with the same arguments.
        Assert.Contains("kogust (1–{0})", et["Check address (0–65535) and quantity (1–{0}); the range must not exceed 65535."]);
        Assert.StartsWith("Loetud {0} väärtust", et["{0} values read · ID {1} · FC{2} · address {3}."]);
    }

    /// <summary>
    /// Region variants map to one language, and mixed case and underscore separators are accepted.
    /// Unknown or blank codes give null.
    /// </summary>
    [Theory]
    [InlineData("no-NO", "nb")]
    [InlineData("nb-NO", "nb")]
    [InlineData("SV_fi", "sv")]
    [InlineData("zz", null)]
    [InlineData(" ", null)]
    public void NormalizeLanguageAliases(string code, string? expected) => Assert.Equal(expected, Localizer.NormalizeLanguage(code));

    [Fact]
    public void PreferenceRoundTripsAndRejectsBadFiles()
    {
        var path = Path.Combine(root, "sub", "preferences.json");
        // The missing sub folder is created, and the code is stored in its normalised form, so
        // et-EE reads back as et.
        Assert.True(Localizer.WritePreference(path, "et-EE"));
        Assert.Equal("et", Localizer.ReadPreference(path));
        // An unknown language is refused by returning false, not by throwing.
        Assert.False(Localizer.WritePreference(path, "zz"));
        File.WriteAllText(path, "{\"language\":\"unknown\"}");
        // Files that name an unknown language, are padded with 4096 spaces, or are not JSON all
        // read as null rather than throwing.
        Assert.Null(Localizer.ReadPreference(path));
        File.WriteAllText(path, "{\"language\":\"fi\"" + new string(' ', 4096) + "}");
        Assert.Null(Localizer.ReadPreference(path));
        File.WriteAllText(path, "not json");
        Assert.Null(Localizer.ReadPreference(path));
    }

    [Fact]
    public void DependencyReportIsUtf16WithOneLineMessage()
    {
        var path = Path.Combine(root, "report.ini");
        new DependencyStatus("missing", "Driver\r\nmissing").Write(path);
        var bytes = File.ReadAllBytes(path);
        // The file begins with the UTF-16 little-endian byte order mark. CR and LF in the message
        // each become a space, which keeps the message on one INI line.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
        Assert.Equal("[Dependencies]\r\nStatus=missing\r\nMessage=Driver  missing\r\n", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
    }
}
