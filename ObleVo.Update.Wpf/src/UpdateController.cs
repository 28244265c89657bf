using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace ObleVo.Updates
{
    /// <summary>
    /// The product that a controller updates. Idle is asked before an installer starts, so an
    /// update never interrupts active work.
    /// </summary>
    public sealed record UpdateProduct(string Slug, string Name, string Version, string InstallerCode, Func<bool> Idle);

    public sealed class UpdateController
    {
        static readonly HttpClient Http = new();
        readonly Window owner;
        readonly string folder;
        Settings settings;
        bool checking;

        public UpdateProduct Product { get; }
        /// <summary>
        /// Automated runs: no network, no download, no install and no settings written.
        /// </summary>
        public bool Diagnostic { get; }
        public bool Automatic => settings.Automatic;
        public UpdateRelease? Available { get; private set; }
        /// <summary>
        /// UpdateText key of the last outcome; null until something happened.
        /// </summary>
        public string? State { get; private set; }
        public event Action? Changed;

        UpdateController(Window owner, UpdateProduct product, bool diagnostic)
        {
            this.owner = owner;
            Product = product;
            Diagnostic = diagnostic;
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleVo", product.Name);
            settings = Read(Path.Combine(folder, "updates.json"));
        }

        public static UpdateController Attach(Window owner, UpdateProduct product, bool diagnostic)
        {
            var controller = new UpdateController(owner, product, diagnostic);
            // The daily check runs once the window is shown; the dialog opens only when it found a
            // newer release.
            if (!diagnostic)
                owner.Loaded += async (_, _) =>
                {
                    if (!controller.Automatic || !UpdateRules.CheckDue(DateTimeOffset.UtcNow, controller.settings.LastAttempt)) return;
                    await controller.CheckAsync();
                    if (controller.Available != null) new UpdateDialog(owner, controller).ShowDialog();
                };
            return controller;
        }

        /// <summary>
        /// True when the installer registered the product for this machine or this user.
        /// </summary>
        public bool Installed
        {
            get
            {
                var key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Product.InstallerCode;
                using var machine = Registry.LocalMachine.OpenSubKey(key);
                using var user = Registry.CurrentUser.OpenSubKey(key);
                return machine != null || user != null;
            }
        }

        public void SetAutomatic(bool automatic)
        {
            settings = settings with { Automatic = automatic };
            Save();
            Changed?.Invoke();
        }

        public async Task CheckAsync()
        {
            if (Diagnostic || checking) return;
            checking = true;
            State = "Checking";
            settings = settings with { LastAttempt = DateTimeOffset.UtcNow };
            Save();
            Changed?.Invoke();
            try
            {
                var release = await new UpdateClient(Http, UpdateKey.PublicKey).CheckAsync(Product.Slug, CancellationToken.None);
                var newer = UpdateRules.IsNewer(Product.Version, release.Version, settings.HighestSeen);
                // The highest version of any verified feed is kept, so an older feed replayed later
                // is not offered as an update.
                if (settings.HighestSeen == null || UpdateRules.Version(release.Version) > UpdateRules.Version(settings.HighestSeen))
                {
                    settings = settings with { HighestSeen = release.Version };
                    Save();
                }
                Available = newer ? release : null;
                State = newer ? "UpdateAvailable" : "UpToDate";
            }
            catch (UpdateException error) { State = error.Code == "service_unavailable" ? "ServiceUnavailable" : "InvalidFeed"; }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException) { State = "ServiceUnavailable"; }
            finally
            {
                checking = false;
                Changed?.Invoke();
            }
        }

        public Task<string> DownloadAsync(bool portable, IProgress<double> progress, CancellationToken token)
        {
            if (Diagnostic) throw new InvalidOperationException("Downloads are disabled in diagnostic mode.");
            var release = Available ?? throw new InvalidOperationException("No update is available.");
            return new UpdateClient(Http, UpdateKey.PublicKey).DownloadAsync(release, portable, Path.Combine(folder, "Updates"), progress, token);
        }

        public async Task<bool> StartInstallAsync(string path, bool portable)
        {
            if (Diagnostic) throw new InvalidOperationException("Installation is disabled in diagnostic mode.");
            if (!Product.Idle()) throw new UpdateException("active_connection");
            var release = Available ?? throw new InvalidOperationException("No update is available.");
            var package = portable ? release.Portable : release.Installer;
            // The file stays open for reading while it is checked and started, so it cannot be
            // replaced in between.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!await Task.Run(() => UpdateClient.MatchesPackage(file, package))) throw new UpdateException("hash_failed");
            if (portable)
            {
                // The portable archive is not run; Explorer shows it to be extracted by hand.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();
                return false;
            }
            // A signed installer must come from the same publisher as the running program.
            if (package.Authenticode && (Signer(path) is not { } installer || Signer(Environment.ProcessPath) is not { } running || installer != running))
                throw new UpdateException("publisher_failed");
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return true;
        }

        public void CloseApplication() => owner.Close();

        /// <summary>
        /// Lets the self-test show a release without any feed being read.
        /// </summary>
        public void TestRelease(UpdateRelease release)
        {
            if (!Diagnostic) throw new InvalidOperationException("Diagnostic mode required");
            Available = release;
            Changed?.Invoke();
        }

        static string? Signer(string? file)
        {
            if (file == null) return null;
            // The framework reads an Authenticode signer only through this obsolete call.
#pragma warning disable SYSLIB0057
            try { return X509Certificate.CreateFromSignedFile(file).Subject; }
#pragma warning restore SYSLIB0057
            catch (CryptographicException) { return null; }
        }

        sealed record Settings(bool Automatic = true, DateTimeOffset? LastAttempt = null, string? HighestSeen = null);

        static Settings Read(string path)
        {
            try { return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
        }

        void Save()
        {
            if (Diagnostic) return;
            var path = Path.Combine(folder, "updates.json");
            try
            {
                Directory.CreateDirectory(folder);
                // Written to a unique temporary file and moved over the target, so a reader never
                // sees a partly written file.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(settings));
                    File.Move(temp, path, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
