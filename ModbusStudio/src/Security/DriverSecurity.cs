using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ModbusStudio.Security;

public static class DriverSecurity
{
    public static bool AllowedDownload(Uri uri)
    {
        // Only HTTPS on the default port to the official FTDI host is downloaded; user info in the
        // URI could hide the real host from a reader.
        return uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && uri.Host is "ftdichip.com" or "www.ftdichip.com";
    }

    public static async Task CopyBounded(Stream input, Stream output, long limit, CancellationToken token = default)
    {
        var buffer = new byte[81920];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            total += count;
            // The limit is checked on the bytes actually read, before they are written, so a
            // missing or false length header cannot let a larger file through.
            if (total > limit) throw new IOException("The file exceeds the permitted size.");
            await output.WriteAsync(buffer.AsMemory(0, count), token);
        }
    }

    public static void VerifyFtdiInstaller(string path)
    {
        // A valid, trusted signature comes first; only then is the signer's organisation read.
        NativeAuthenticode.Verify(path);
        X509Certificate signer;
        // The framework reads an Authenticode signer only through this obsolete call.
#pragma warning disable SYSLIB0057
        try { signer = X509Certificate.CreateFromSignedFile(path); }
#pragma warning restore SYSLIB0057
        catch (CryptographicException) { throw new IOException("The FTDI installer has no signer certificate."); }
        var organisations = new X500DistinguishedName(signer.Subject).EnumerateRelativeDistinguishedNames()
            .Where(name => !name.HasMultipleElements && name.GetSingleElementType().Value == "2.5.4.10")
            .Select(name => name.GetSingleElementValue());
        if (!organisations.Contains("Future Technology Devices International Ltd"))
            throw new IOException("The driver installer is not signed by FTDI.");
    }
}
