/*
 * Checks a driver package's INF before use and copies its folder to a staging location.
 * ValidateInf checks the INF's extension and size and that a vendor ID for the family appears in
 * its text. It then finds the catalog file named in the INF through CatalogName, looks for it
 * beside the INF, and passes that path to NativeAuthenticode.Verify before returning it. Stage
 * works on its own: it copies every file under the INF's folder, except reparse points, into the
 * destination within size and count limits, then returns the staged INF path.
 */
using System.IO;
using System.Text.RegularExpressions;
using Modbus.Core;

namespace ModbusStudio.Security;

public static class DriverPackageSecurity
{
    public static string CatalogName(string content)
    {
        // Matches lines such as "CatalogFile = x.cat" or "CatalogFile.NTamd64 = x.cat" and keeps
        // only undecorated, NT and NTamd64 entries. Because the ordering is stable and true sorts
        // first, NTamd64 wins and otherwise file order decides: "CatalogFile.NT=a.cat" followed by
        // "CatalogFile.NTamd64=b.cat" yields b.cat. The value stops at ';' or the line end and
        // loses surrounding quotes, and no match gives "".
        var catalog = Regex.Matches(content, @"^\s*CatalogFile(?:\.([A-Za-z0-9_.]+))?\s*=\s*([^;\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline).Cast<Match>()
            .Where(m => m.Groups[1].Success == false || m.Groups[1].Value.Equals("NTamd64", StringComparison.OrdinalIgnoreCase) || m.Groups[1].Value.Equals("NT", StringComparison.OrdinalIgnoreCase)).OrderByDescending(m => m.Groups[1].Value.Equals("NTamd64", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault()?.Groups[2].Value.Trim().Trim('"') ?? "";
        // Only a bare file name ending in .cat passes, with no directory part and no "..", so an
        // empty result is rejected here.
        if (!Regex.IsMatch(catalog, @"^[A-Za-z0-9_. -]+\.cat$", RegexOptions.IgnoreCase) || catalog.Contains("..") || Path.GetFileName(catalog) != catalog)
            throw new IOException("The INF must refer to a local Windows driver catalog (.cat).");
        return catalog;
    }

    public static string ValidateInf(string infPath, BridgeFamily family)
    {
        // The limit is 524288 bytes.
        if (!infPath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase) || new FileInfo(infPath).Length > 512 * 1024)
            throw new IOException("Select an official driver INF file no larger than 512 KB.");
        var content = File.ReadAllText(infPath);
        var vendors = BridgeDevices.VendorIds(family);
        // When the family has no vendor IDs the check is skipped; otherwise any "VID_" plus an ID
        // anywhere in the text satisfies it.
        if (vendors.Length > 0 && !vendors.Any(vid => content.Contains("VID_" + vid, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("The driver INF does not list the detected adapter vendor.");
        // The catalog is resolved against the INF's own directory.
        var catalog = Path.Combine(Path.GetDirectoryName(infPath)!, CatalogName(content));
        NativeAuthenticode.Verify(catalog);
        return catalog;
    }

    public static string Stage(string sourceInf, string destination)
    {
        var sourceDirectory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(sourceInf))!);
        if (sourceDirectory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Driver packages must be extracted to a normal directory.");
        // Trailing separators are trimmed so "C:\pkg\" and "C:\pkg" compare equal, and the prefix
        // test adds one back so "C:\pkg2" is not treated as inside "C:\pkg".
        var target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        if (target.Equals(sourceDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || target.StartsWith(sourceDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The staging directory must be outside the source driver package.");
        Directory.CreateDirectory(destination);
        long total = 0;
        int count = 0;
        // IgnoreInaccessible is false, so an unreadable entry throws rather than being skipped
        // silently.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        foreach (var source in Directory.EnumerateFiles(sourceDirectory.FullName, "*", opts))
        {
            var info = new FileInfo(source); total += info.Length; count++;
            // Limits of 128 MiB and 512 files are cumulative and are checked before each copy, so
            // files copied earlier stay in the destination when one trips.
            if (total > 128L * 1024 * 1024 || count > 512) throw new IOException("The extracted driver package is too large. Select a folder containing only the official driver package.");
            var relative = Path.GetRelativePath(sourceDirectory.FullName, source);
            var full = Path.GetFullPath(Path.Combine(destination, relative));
            // Each target path must stay strictly under the destination.
            if (!full.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid driver package path.");
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew throws if the file already exists, so staging into a folder with
            // same-named files fails.
            using var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            DriverSecurity.CopyBounded(input, output, info.Length).GetAwaiter().GetResult();
        }
        // The INF sits directly in the source directory, so its staged copy is at the destination
        // root.
        return Path.Combine(destination, Path.GetFileName(sourceInf));
    }
}
