namespace ObleVo.Updates;

/// <summary>Typed update-domain failure with a stable public code.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>Creates an update exception.</summary>
    /// <param name="code">Stable failure code.</param>
    public UpdateException(string code) : base(code) => Code = code;

    /// <summary>Stable failure code.</summary>
    public string Code { get; }
}

/// <summary>A signed installer or portable archive descriptor.</summary>
/// <param name="Url">HTTPS package URL.</param>
/// <param name="Bytes">Expected exact size.</param>
/// <param name="Sha256">Lower- or upper-case SHA-256 hex.</param>
/// <param name="Authenticode">Whether the installer is signed.</param>
public sealed record UpdatePackage(string Url, long Bytes, string Sha256, bool Authenticode);

/// <summary>A signed update release.</summary>
/// <param name="Schema">Feed schema.</param>
/// <param name="Product">Internal product identifier.</param>
/// <param name="Version">Semantic version.</param>
/// <param name="Platform">Runtime platform.</param>
/// <param name="PublishedAt">Publication timestamp.</param>
/// <param name="Notes">Localised notes keyed by language.</param>
/// <param name="Installer">Installer package.</param>
/// <param name="Portable">Portable package.</param>
public sealed record UpdateRelease(
    int Schema,
    string Product,
    string Version,
    string Platform,
    DateTimeOffset PublishedAt,
    Dictionary<string, string> Notes,
    UpdatePackage Installer,
    UpdatePackage Portable);

/// <summary>Feed signature envelope.</summary>
public sealed record SignedEnvelope(string KeyId, string Payload, string Signature);
