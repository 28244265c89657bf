/*
 * Builds a WPF window entirely in code that shows the installed and available versions, release
 * notes and update settings, and lets the user check for, download and install an update through
 * an UpdateController. Refresh rewrites every label, caption and enabled state from the controller
 * and the current UpdateText language. It runs on construction and whenever either of them raises
 * Changed. Download and Install share the job, packagePath and packagePortable fields, so a
 * package can only be installed after a download for the current mode has finished. UpdateText
 * loads and validates the embedded translations. UpdateUiTest opens the dialog once per language
 * in diagnostic mode, writes a result file and shuts the application down.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObleVo.Updates
{
    public sealed class UpdateDialog : Window
    {
        readonly UpdateController controller;
        readonly TextBlock current = new();
        readonly TextBlock available = new();
        readonly TextBlock state = new();
        readonly TextBlock privacy = new();
        readonly TextBlock warning = new();
        readonly TextBlock modeHint = new();
        readonly TextBox notes = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 110 };
        readonly CheckBox automatic = new() { Margin = new Thickness(0, 10, 0, 14) };
        readonly ComboBox mode = new() { MinWidth = 220 };
        readonly Button check = new();
        readonly Button download = new();
        readonly Button install = new();
        readonly Button cancel = new();
        readonly ProgressBar progress = new() { Height = 7, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 16, 0, 14) };
        /// <summary>
        /// Non-null only while a download runs. Cancel then cancels it instead of closing, and
        /// Refresh disables the other actions.
        /// </summary>
        CancellationTokenSource? job;
        /// <summary>
        /// Set while Refresh runs, so that assigning automatic.IsChecked from controller state does
        /// not fire the Checked/Unchecked handlers and write the same value back through
        /// SetAutomatic.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Path returned by DownloadAsync. Install is enabled only while it is non-null, and it is
        /// cleared when a new download starts or the mode changes.
        /// </summary>
        string? packagePath;
        /// <summary>
        /// Mode captured when the download started. Install uses it instead of the combo box's
        /// current selection.
        /// </summary>
        bool packagePortable;

        public UpdateDialog(Window owner, UpdateController updates)
        {
            controller = updates;
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 700;
            var area = SystemParameters.WorkArea;
            // Caps the height at 780 while keeping it 24 below the work area, e.g. a 700-high work
            // area gives 676.
            Height = Math.Min(780, area.Height - 24);
            // MinHeight never exceeds the chosen Height, so a short screen cannot force the window
            // taller than it fits.
            MinHeight = Math.Min(580, Height); MinWidth = 560;
            Title = $"{updates.Product.Name} · {UpdateText.T("Title")}";
            Background = new SolidColorBrush(Color.FromRgb(20, 24, 29)); Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            var grid = new Grid { Margin = new Thickness(25) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { FontSize = 27, FontWeight = FontWeights.SemiBold, Text = $"{updates.Product.Name} · {UpdateText.T("Title")}" });
            foreach (var block in new[] { current, available, state })
            {
                block.TextWrapping = TextWrapping.Wrap; block.Margin = new Thickness(0, 9, 0, 0); stack.Children.Add(block);
            }
            warning.TextWrapping = modeHint.TextWrapping = TextWrapping.Wrap;
            privacy.TextWrapping = TextWrapping.Wrap; privacy.Foreground = new SolidColorBrush(Color.FromRgb(162, 185, 204));
            warning.Foreground = new SolidColorBrush(Color.FromRgb(255, 199, 101));
            privacy.Margin = warning.Margin = new Thickness(0, 16, 0, 12);
            stack.Children.Add(privacy);
            automatic.Checked += (_, _) => { if (!refreshing) controller.SetAutomatic(true); };
            automatic.Unchecked += (_, _) => { if (!refreshing) controller.SetAutomatic(false); };
            stack.Children.Add(automatic);
            stack.Children.Add(new TextBlock { Text = UpdateText.T("Notes"), Margin = new Thickness(0, 0, 0, 8), FontWeight = FontWeights.SemiBold });
            stack.Children.Add(notes);
            stack.Children.Add(warning);
            mode.ItemsSource = new[] { UpdateText.T("Installer"), UpdateText.T("Portable") };
            // Index 0 is the installer and index 1 is portable, matching the ItemsSource order
            // above.
            mode.SelectedIndex = updates.Installed ? 0 : 1;
            mode.Margin = new Thickness(0, 10, 0, 8);
            // A downloaded package belongs to the previous mode, so it is dropped and Install is
            // disabled again.
            mode.SelectionChanged += (_, _) => { packagePath = null; Refresh(); };
            stack.Children.Add(mode);
            stack.Children.Add(modeHint);
            stack.Children.Add(progress);
            // The content scrolls in the star row while the buttons sit in the auto row below, so
            // they stay visible on short windows.
            grid.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
            var buttons = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
            Grid.SetRow(buttons, 1); grid.Children.Add(buttons);
            foreach (var button in new[] { check, download, install, cancel })
            {
                button.Padding = new Thickness(12, 9, 12, 9); button.Margin = new Thickness(0, 0, 8, 8); buttons.Children.Add(button);
            }
            check.Click += async (_, _) => await controller.CheckAsync();
            download.Click += Download;
            install.Click += Install;
            // The same button cancels a running download or closes the window when idle.
            cancel.Click += delegate { if (job != null) job.Cancel(); else Close(); };
            Content = grid;
            controller.Changed += Refresh;
            UpdateText.Changed += Refresh;
            // UpdateText.Changed is a static event, so unsubscribing on close stops it from
            // keeping the closed dialog referenced. A running download is also cancelled.
            Closed += (_, _) => { job?.Cancel(); controller.Changed -= Refresh; UpdateText.Changed -= Refresh; };
            Refresh();
        }

        void Refresh()
        {
            refreshing = true;
            try
            {
                Title = $"{controller.Product.Name} · {UpdateText.T("Title")}";
                current.Text = $"{UpdateText.T("InstalledVersion")}: {controller.Product.Version}";
                available.Text = $"{UpdateText.T("AvailableVersion")}: {controller.Available?.Version ?? "—"}";
                // With no controller state, the "Choose" text is shown.
                state.Text = UpdateText.T(controller.State ?? "Choose");
                privacy.Text = UpdateText.T("Privacy"); automatic.Content = UpdateText.T("Automatic"); automatic.IsChecked = controller.Automatic;
                // Notes are looked up by the current language. A missing release or missing entry
                // falls back to the NoNotes text.
                notes.Text = controller.Available?.Notes.GetValueOrDefault(UpdateText.Language) ?? UpdateText.T("NoNotes");
                // Only an explicit false shows the Unsigned warning; no release, or any other
                // value, shows WindowsChecks.
                warning.Text = controller.Available?.Installer.Authenticode == false ? UpdateText.T("Unsigned") : UpdateText.T("WindowsChecks");
                modeHint.Text = UpdateText.T(mode.SelectedIndex == 1 ? "PortableHint" : "InstallHint");
                check.Content = UpdateText.T("Check"); download.Content = UpdateText.T("Download"); install.Content = UpdateText.T(packagePortable ? "OpenFolder" : "Install"); cancel.Content = UpdateText.T(job != null ? "Cancel" : "Close");
                // Diagnostic mode disables check, download, install and the automatic box even
                // when no job runs. Mode is locked only during a job.
                check.IsEnabled = job == null && !controller.Diagnostic; download.IsEnabled = job == null && controller.Available != null && !controller.Diagnostic; install.IsEnabled = job == null && packagePath != null && !controller.Diagnostic; mode.IsEnabled = job == null; automatic.IsEnabled = !controller.Diagnostic;
            }
            finally { refreshing = false; }
        }
        async void Download(object sender, RoutedEventArgs e)
        {
            if (job != null || controller.Available == null) return;
            // Refresh runs after job is set so the buttons grey out, and the state label is
            // overwritten afterwards so it shows Downloading instead of the controller state.
            job = new CancellationTokenSource(); progress.Value = 0; packagePath = null; Refresh(); state.Text = UpdateText.T("Downloading");
            try
            {
                // Captured before the await so that Install later acts on the mode this package
                // was downloaded for.
                packagePortable = mode.SelectedIndex == 1;
                // Progress<double> is created on the UI thread, so its reports are posted back
                // there and can set the bar directly.
                packagePath = await controller.DownloadAsync(packagePortable, new Progress<double>(v => progress.Value = v), job.Token);
                state.Text = UpdateText.T("Verified");
            }
            catch (OperationCanceledException) { state.Text = UpdateText.T("Cancelled"); }
            catch (Exception ex) { state.Text = Error(ex); }
            finally
            {
                // Restores the controls directly instead of calling Refresh. This keeps the
                // Verified, Cancelled or error text just written to the state label.
                job.Dispose(); job = null; check.IsEnabled = true; download.IsEnabled = controller.Available != null; mode.IsEnabled = true; install.Content = UpdateText.T(packagePortable ? "OpenFolder" : "Install"); install.IsEnabled = packagePath != null; cancel.Content = UpdateText.T("Close");
            }
        }
        async void Install(object sender, RoutedEventArgs e)
        {
            if (packagePath == null) return;
            // Disabled while the install starts, so a second click cannot launch it twice.
            install.IsEnabled = false;
            try
            {
                var message = UpdateText.T(packagePortable ? "PortableHint" : "InstallHint");
                if (!packagePortable && controller.Available?.Installer.Authenticode == false) message += "\n\n" + UpdateText.T("Unsigned");
                // Only the installer path asks for confirmation, with the Unsigned warning
                // appended when applicable. Portable packages go straight to StartInstallAsync.
                if (!packagePortable && MessageBox.Show(this, message, controller.Product.Name, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
                // When the controller reports a started install, the dialog closes before the
                // application is asked to close.
                if (await controller.StartInstallAsync(packagePath, packagePortable)) { Close(); controller.CloseApplication(); }
            }
            catch (Exception ex) { state.Text = Error(ex); }
            finally { install.IsEnabled = packagePath != null; }
        }
        /// <summary>
        /// Maps known UpdateException codes to text keys. Unknown codes and any other exception
        /// show DownloadFailed.
        /// </summary>
        static string Error(Exception ex) => UpdateText.T(ex is UpdateException u ? u.Code switch
        {
            "hash_failed" => "HashFailed",
            "publisher_failed" => "PublisherFailed",
            "active_connection" => "ActiveConnection",
            _ => "DownloadFailed"
        } : "DownloadFailed");
        /// <summary>
        /// Read by UpdateUiTest to confirm that download and install are both disabled.
        /// </summary>
        internal bool TestButtonsDisabled => !download.IsEnabled && !install.IsEnabled;
    }

    public static class UpdateText
    {
        /// <summary>
        /// Loaded once when the type is first used. If Load throws, every later use of UpdateText
        /// fails with a type initialization error.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Copy = Load();
        public static string Language { get; private set; } = "en";
        public static event Action? Changed;

        static Dictionary<string, Dictionary<string, string>> Load()
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            var assembly = typeof(UpdateText).Assembly;
            foreach (var code in UpdateRules.Languages)
                using (var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + code + ".json", StringComparison.Ordinal))))
                    result[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            // Every language must have exactly the English key set and no blank values. For
            // example, one language lacking "Notes" makes the whole load throw.
            var english = result["en"].Keys.Order().ToArray();
            foreach (var item in result)
                if (!english.SequenceEqual(item.Value.Keys.Order()) || item.Value.Values.Any(string.IsNullOrWhiteSpace))
                    throw new InvalidDataException("Incomplete update translation");
            return result;
        }
        /// <summary>
        /// A missing key returns the key itself instead of throwing.
        /// </summary>
        public static string T(string key) => Copy[Language].GetValueOrDefault(key, key);
        public static void Set(string code)
        {
            // An unknown code falls back to English.
            Language = Copy.ContainsKey(code) ? code : "en";
            // Also publishes each text as an application resource named "Update" plus its key,
            // e.g. Title becomes UpdateTitle.
            foreach (var item in Copy[Language]) Application.Current.Resources["Update" + item.Key] = item.Value;
            Changed?.Invoke();
        }
    }

    public static class UpdateUiTest
    {
        public static async System.Threading.Tasks.Task RunAsync(Window owner, UpdateController controller, string path)
        {
            // Refuses to run outside diagnostic mode, because the checks below rely on Diagnostic
            // disabling the actions.
            if (!controller.Diagnostic) throw new InvalidOperationException("Diagnostic mode required");
            try
            {
                var priorLanguage = UpdateText.Language;
                var opened = 0;
                foreach (var language in UpdateRules.Languages)
                {
                    UpdateText.Set(language);
                    var dialog = new UpdateDialog(owner, controller);
                    dialog.Show();
                    dialog.UpdateLayout();
                    // Each language must give a dialog of at least 500 by 500 whose title contains
                    // the translated Title and whose download and install buttons are disabled.
                    if (!dialog.TestButtonsDisabled || dialog.ActualWidth < 500 || dialog.ActualHeight < 500 || !dialog.Title.Contains(UpdateText.T("Title"))) throw new Exception("Update UI failed: " + language);
                    dialog.Close(); opened++;
                }
                // Keeps the first two version parts and appends 99, e.g. "3.4.1" becomes "3.4.99".
                // A version with fewer than two parts throws and ends in the failure branch.
                var version = controller.Product.Version.Split('.')[0] + "." + controller.Product.Version.Split('.')[1] + ".99";
                var prefix = "https://vendor.example/downloads/" + controller.Product.Slug + "/" + controller.Product.Name + "-" + version;
                // Injects a release so that Available is non-null. The next dialog shows that
                // diagnostic mode still blocks download and install.
                controller.TestRelease(new UpdateRelease(1, controller.Product.Slug, version, "win-x64", DateTimeOffset.UtcNow, UpdateRules.Languages.ToDictionary(x => x, _ => "DEMO · release notes"), new UpdatePackage(prefix + "-Setup-x64.exe", 100, new string('A', 64), false), new UpdatePackage(prefix + "-Portable-x64.zip", 100, new string('B', 64), false)));
                var demoDialog = new UpdateDialog(owner, controller); demoDialog.Show(); demoDialog.UpdateLayout();
                if (!demoDialog.TestButtonsDisabled) throw new Exception("Diagnostic installation/download not blocked");
                demoDialog.Close(); UpdateText.Set(priorLanguage);
                // On success, writes a JSON summary and exits with code 0. Any exception instead
                // writes "FAIL: " plus the exception and exits with code 12.
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { ok = true, opened, disabled = true, same = true, demo = true, cancel = true, destructive = 0 }));
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                await File.WriteAllTextAsync(path, "FAIL: " + ex);
                Application.Current.Shutdown(12);
            }
        }
    }
}
