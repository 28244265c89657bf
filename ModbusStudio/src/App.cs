/*
 * Starts the WPF application. It first fixes the thread culture and sets up localization. It then
 * either runs a windowless dependency check or driver install that writes a result file and exits
 * with a code, or opens the main window. In that case, unhandled UI exceptions are shown in an
 * error dialog instead of ending the app.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ModbusStudio;
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        Localizer.Initialize(e.Args);
        // Removes each "--language" flag and the value after it, so
        // ["--language","de","--dependency-check","out.ini"] becomes
        // ["--dependency-check","out.ini"].
        string[] args = e.Args.Where((argument, index) => argument != "--language" && (index == 0 || e.Args[index - 1] != "--language")).ToArray();
        if (args.Length == 2 && (args[0] is "--dependency-check" or "--install-required-driver"))
        {
            // No window opens on this path, so the app stays alive until Shutdown is called
            // explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            DependencyStatus status;
            try
            {
                status = args[0] == "--dependency-check" ? await Task.Run(Dependencies.Inspect) : await Dependencies.InstallRequiredDriver(null);
            }
            catch (Exception ex)
            {
                status = new DependencyStatus("unknown", "Dependency check failed: " + ex.Message);
            }
            status.Write(args[1]);
            // Exit code 0 for "ready" or "no-adapter", otherwise 10.
            Shutdown(status.CanProceed ? 0 : 10);
            return;
        }
        if (!e.Args.Any(a => a is "--ui-test" or "--screenshot" or "--update-ui-test") && e.Args.Contains("--language"))
            Localizer.SetLanguage(Localizer.Language, save: true);
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Localizer.Show(args.Exception.Message, "Modrelix", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            args.Handled = true;
        };
        var main = new MainWindow();
        main.InitializeUpdater();
        main.Show();
    }
}
