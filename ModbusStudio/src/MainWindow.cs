/*
 * Modbus RTU and TCP client window. It opens a connection through a serial wire, a TCP wire or an
 * in-memory demo wire, reads registers or bits into grid rows decoded by ValueCodec, sends
 * confirmed writes, and scans COM ports for a responding unit. The fields client, busy, polling
 * and scanning act as shared gates: each handler returns early while another operation holds them,
 * and UpdateControls recomputes every button's enabled state after each change. Reads store a
 * snapshot in the last* fields, which RenderRows, CSV export and the status line reuse. Profiles,
 * language switching, a self-test and screenshot capture driven by command-line flags complete the
 * window.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Modbus.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using WpfBrush = System.Windows.Media.Brush;
using WpfWindow = System.Windows.Window;
using BrushConverter = System.Windows.Media.BrushConverter;
using ObleVo.Updates;

namespace ModbusStudio;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Prepares the update controller. The availability lambda is stored with the product rather
    /// than evaluated here, so each time the controller calls it, it reads the window's current
    /// state. It allows updating only when there is no real connection (disconnected or demo) and
    /// no read, write, poll or discovery is in progress. The controller is kept in updateController
    /// for the header button. When "--update-ui-test" is followed by an argument, that argument is
    /// handed to the update self-test once the window has loaded.
    /// </summary>
    public void InitializeUpdater()
    {
        var arguments = Environment.GetCommandLineArgs();
        // Same flag set as DiagnosticMode; the result is passed to the controller rather than
        // recomputed there.
        var diagnostics = arguments.Any(argument => argument is "--ui-test" or "--screenshot" or "--update-ui-test");
        UpdateText.Set(Localizer.Language);
        var controller = UpdateController.Attach(
            this,
            new UpdateProduct("modrelix", "Modrelix", "1.6.0", "{3CB050DF-D89E-4520-A063-088A084FF94A}",
                () => (client is null || demo) && !busy && polling is null && scanning is null),
            diagnostics);
        updateController = controller;
        // The bounds check ensures a value follows the flag; a trailing "--update-ui-test" with
        // nothing after it registers no test.
        var test = Array.IndexOf(arguments, "--update-ui-test");
        if (test >= 0 && test + 1 < arguments.Length)
            Loaded += async (_, _) => await UpdateUiTest.RunAsync(this, controller, arguments[test + 1]);
    }
    /// <summary>
    /// Stays null until InitializeUpdater runs, so the update dialog cannot open before then.
    /// </summary>
    UpdateController? updateController;
    /// <summary>
    /// The header's update button; the controller exists once InitializeUpdater has run.
    /// </summary>
    void Updates_Click(object sender, RoutedEventArgs e)
    {
        if (updateController is not null) new UpdateDialog(this, updateController).ShowDialog();
    }

    /// <summary>
    /// Recomputed from the process arguments on every access. Language_Changed passes its negation
    /// to Localizer.SetLanguage, so diagnostic runs pass false, as the self-test does when it
    /// switches languages.
    /// </summary>
    bool DiagnosticMode => Environment.GetCommandLineArgs().Any(argument =>
        argument is "--ui-test" or "--screenshot" or "--update-ui-test");
    /// <summary>
    /// The null-conditional matters because selection handlers can fire during InitializeComponent
    /// before TransportBox exists; null compared with 1 yields false, so the window is treated as
    /// RTU until then.
    /// </summary>
    bool IsTcp => TransportBox?.SelectedIndex == 1;
    /// <summary>
    /// True only for a real TCP connection. Status texts, read metadata and Protocol.Read/Write
    /// checks use it to choose TCP rules over RTU rules.
    /// </summary>
    bool ActiveTcp => !demo && activeTcp is not null;
    /// <summary>
    /// The window handle exists only once the source is initialized, so the attribute cannot be set
    /// in the constructor. The native call's return value is ignored, so a failure leaves the
    /// default title bar.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var dark = 1; var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
    }
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Maps each label set through SetUi to its English source text, so RefreshLanguage can
    /// translate it again after a language change.
    /// </summary>
    readonly Dictionary<TextBlock, string> uiTexts = new();
    /// <summary>
    /// Reentrancy guard: it stops Language_Changed from acting while RefreshLanguage sets
    /// LanguageBox in code or while SetLanguage is running.
    /// </summary>
    bool changingLanguage;
    /// <summary>
    /// Port picked by the user or restored from a profile. While it is non-null, RefreshPorts
    /// selects exactly that port instead of auto-choosing one.
    /// </summary>
    string? profilePort;
    /// <summary>
    /// Non-null while connected, including demo mode. Disconnect, ActivateDemo and OnClosing
    /// dispose it.
    /// </summary>
    ModbusClient? client;
    /// <summary>
    /// Only one of activeSettings and activeTcp is set for a real connection. Both are null when
    /// disconnected or in demo mode.
    /// </summary>
    SerialSettings? activeSettings;
    TcpSettings? activeTcp;
    bool demo;
    bool busy;
    /// <summary>
    /// Set while RefreshPorts runs, so timer ticks and button clicks cannot overlap an enumeration.
    /// </summary>
    bool refreshing;
    /// <summary>
    /// Set in OnClosing once closing is accepted. Pending async work checks it so it does not touch
    /// the UI or keep a new wire.
    /// </summary>
    bool closed;
    /// <summary>
    /// Non-null exactly while a polling loop runs. Cancelling it ends the loop, and the loop's
    /// finally block clears it.
    /// </summary>
    CancellationTokenSource? polling;
    CancellationTokenSource? scanning;
    /// <summary>
    /// Snapshot of the last successful read. ReadOnce updates these fields only after data arrives,
    /// so a failed read keeps the previous rows and their metadata.
    /// </summary>
    int lastAddress;
    DateTimeOffset? lastRead;
    bool lastDemo;
    List<PortInfo> ports = new();
    readonly ObservableCollection<RegisterRow> rows = new();
    readonly Queue<string> log = new();
    /// <summary>
    /// Periodic port refresh, started in OnLoaded after the first enumeration and stopped in
    /// OnClosing.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer portTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Raw words or bit values (0/1) from the last read. RenderRows draws nothing while it is
    /// empty.
    /// </summary>
    ushort[] lastData = Array.Empty<ushort>();
    int lastFunction = 3;
    int lastUnit = 1;
    string lastPort = "";
    string lastTransport = "RTU";
    /// <summary>
    /// Used only by RunDiscovery to open probe wires. The self-test replaces it with a demo wire or
    /// a throwing factory to simulate a device or a busy port.
    /// </summary>
    Func<SerialSettings, IWire> wireFactory = settings => new SerialWire(settings);
    /// <summary>
    /// Order matters here: InitializeComponent must create the controls before any list is filled.
    /// RefreshLanguageChoices fills the function, parity and handshake lists before anything calls
    /// ReadFc. The Localizer.Changed subscription is removed again in OnClosing.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // BaudBox stays editable text. GetSerial parses whatever is typed, so values outside this
        // list are possible.
        BaudBox.ItemsSource = new[] { "300", "600", "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600", "1000000", "2000000", "3000000", "6000000" };
        BaudBox.Text = "9600";
        // Parity and handshake items are label/value pairs. The translated label is shown, while
        // SelectedValue keeps the enum name used in SerialSettings.
        ParityBox.DisplayMemberPath = "Label"; ParityBox.SelectedValuePath = "Value";
        // The displayed labels "1"/"2"/"1.5" map to the enum names stored in
        // SerialSettings.StopBits. Connect_Click shows the label text.
        StopBox.ItemsSource = new[] { new StopChoice("1", "One"), new StopChoice("2", "Two"), new StopChoice("1.5", "OnePointFive") };
        StopBox.SelectedValue = "One";
        HandshakeBox.DisplayMemberPath = "Label"; HandshakeBox.SelectedValuePath = "Value";
        FormatBox.ItemsSource = ValueCodec.Formats; FormatBox.SelectedItem = "UInt16";
        OrderBox.ItemsSource = new[] { "ABCD", "BADC", "CDAB", "DCBA" }; OrderBox.SelectedIndex = 0;
        RegisterGrid.ItemsSource = rows;
        RefreshLanguageChoices();
        LanguageBox.ItemsSource = Localizer.Languages; LanguageBox.SelectedValue = Localizer.Language;
        Localizer.Changed += RefreshLanguage;
        ApplyTransport();
        portTimer.Tick += async (_, _) => await RefreshPorts();
        UpdateControls();
    }
    /// <summary>
    /// Records the English source before showing its translation, so later language changes can
    /// translate it again.
    /// </summary>
    void SetUi(TextBlock control, string english) { uiTexts[control] = english; control.Text = Localizer.TranslateText(english); }
    /// <summary>
    /// Rebuilds every translated list. Replacing ItemsSource clears the selection, so the current
    /// indexes and values are captured first and restored afterwards. On the first call, nothing is
    /// selected yet: Math.Max turns the index -1 into 0, and parity and handshake fall back to
    /// "Even" and "None".
    /// </summary>
    void RefreshLanguageChoices()
    {
        var columns = new[] { "Address", "Reference", "Value", "HEX (raw words)", "Type" };
        // Assumes the first five grid columns appear in this order.
        for (var i = 0; i < columns.Length; i++) RegisterGrid.Columns[i].Header = Localizer.TranslateText(columns[i]);
        var read = Math.Max(0, ReadFunction.SelectedIndex);
        var write = Math.Max(0, WriteFunction.SelectedIndex);
        var parity = ParityBox.SelectedValue?.ToString() ?? "Even";
        var handshake = HandshakeBox.SelectedValue?.ToString() ?? "None";
        // Item order must match the index map in ReadFc ({3, 4, 1, 2}) and in LoadProfile. Only
        // the labels are translated, so the function mapping stays the same in every language.
        ReadFunction.ItemsSource = new[] { "03 · Holding registers", "04 · Input registers", "01 · Coils", "02 · Discrete inputs" }.Select(Localizer.TranslateText).ToArray();
        ReadFunction.SelectedIndex = read;
        // Order must match the write code map {6, 16, 5, 15} in Write_Click.
        WriteFunction.ItemsSource = new[] { "06 · Write single register", "16 · Write multiple registers", "05 · Write single coil", "15 · Write multiple coils" }.Select(Localizer.TranslateText).ToArray();
        WriteFunction.SelectedIndex = write;
        // Labels come from the translated enum names, but the values stay the raw enum names. A
        // language switch therefore never changes serial settings, which the self-test checks.
        ParityBox.ItemsSource = Enum.GetNames<Parity>().Select(v => new StopChoice(Localizer.TranslateText(v), v)).ToArray();
        ParityBox.SelectedValue = parity;
        HandshakeBox.ItemsSource = Enum.GetNames<Handshake>().Select(v => new StopChoice(Localizer.TranslateText(v), v)).ToArray();
        HandshakeBox.SelectedValue = handshake;
    }
    /// <summary>
    /// Runs whenever Localizer raises Changed. LanguageBox is updated under changingLanguage so
    /// Language_Changed ignores this code-driven selection. Then stored labels, list items,
    /// transport hints and button captions are translated again. Rows are re-rendered because value
    /// text is translated. RenderRows may throw on invalid scale or offset text, and that error is
    /// shown instead of escaping the event.
    /// </summary>
    void RefreshLanguage()
    {
        changingLanguage = true;
        try { LanguageBox.SelectedValue = Localizer.Language; }
        finally { changingLanguage = false; }
        foreach (var item in uiTexts) item.Key.Text = Localizer.TranslateText(item.Value);
        RefreshLanguageChoices();
        ApplyTransport(); UpdateControls();
        try { RenderRows(); } catch (Exception exception) { Status(exception.Message, true); }
    }
    void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores code-driven changes, missing controls and reselecting the current language.
        if (changingLanguage || LanguageBox?.SelectedItem is not UiLanguage option || option.Code == Localizer.Language) return;
        changingLanguage = true;
        try
        {
            // When the preference cannot be saved, only a status message is shown; the language
            // switch itself still applies.
            if (!Localizer.SetLanguage(option.Code, !DiagnosticMode))
                Status("Language preference could not be saved. The selected language remains active for this session.", true);
        }
        finally { changingLanguage = false; }
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RefreshPorts();
        portTimer.Start();
        var args = Environment.GetCommandLineArgs();
        if (args.Contains("--demo") || args.Contains("--screenshot") || args.Contains("--ui-test"))
        {
            ActivateDemo();
            await ReadOnce(CancellationToken.None);
            if (args.Contains("--ui-test"))
            {
                var testPath = args[Array.IndexOf(args, "--ui-test") + 1];
                try
                {
                    // Require throws with the given text, so the first failing check jumps to the
                    // catch that writes FAIL.
                    Require(demo && client is not null && rows.Count == 16, "Demo connection/read failed");
                    Require(!ConnectionSettings.IsEnabled && ReadButton.IsEnabled && !ScanButton.IsEnabled, "Connected controls incorrect");
                    // Reads once with each function index, checking that the index-to-code mapping
                    // and the stored data length agree.
                    foreach (var index in new[] { 0, 1, 2, 3 })
                    {
                        ReadFunction.SelectedIndex = index;
                        await ReadOnce(CancellationToken.None);
                        Require(lastFunction == ReadFc() && lastData.Length == 16, "FC UI read failed");
                    }
                    ReadFunction.SelectedIndex = 0; await ReadOnce(CancellationToken.None);
                    // Float32 spans two words per value, so 16 raw words must give 8 rows.
                    FormatBox.SelectedItem = "Float32"; Require(rows.Count == 8, "Multi-register formatting failed");
                    FormatBox.SelectedItem = "UInt16"; ScaleBox.Text = "0.1"; OffsetBox.Text = "2"; RenderRows();
                    Require(rows[0].Value == "2", "Scaling failed");
                    ScaleBox.Text = "1"; OffsetBox.Text = "0"; RenderRows();
                    // Round-trips the captured profile through JSON to check that it still passes
                    // validation after serialization.
                    ValidateProfile(JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(CaptureProfile()))!);
                    QuantityBox.Text = "126";
                    // Quantity 126 must be rejected before any request. lastRead must stay
                    // unchanged and the status must show the translated range message.
                    var previous = lastRead; await ReadOnce(CancellationToken.None);
                    Require(lastRead == previous && StatusText.Text == Localizer.TranslateText("Check address (0–65535) and quantity (1–125); the range must not exceed 65535."), "Invalid read not rejected");
                    // A 50 ms poll delay is the smallest the poll handler allows.
                    QuantityBox.Text = "16"; PollBox.Text = "50"; // cancellation stop path
                    Poll_Click(this, new RoutedEventArgs()); await Task.Delay(200);
                    Require(polling is not null && !WriteButton.IsEnabled, "Polling controls failed");
                    // Poll_Click is async void, so the test waits up to 100 × 20 ms = 2 s for its
                    // finally block to clear polling.
                    polling!.Cancel(); for (var i = 0; i < 100 && polling is not null; i++) await Task.Delay(20);
                    Require(polling is null && !busy, "Polling cancellation failed");
                    Disconnect();
                    Require(ConnectionSettings.IsEnabled && ScanButton.IsEnabled && !ReadButton.IsEnabled, "Disconnect controls failed");
                    // The timer is stopped so a background refresh cannot replace the fake port
                    // list below.
                    portTimer.Stop();
                    ports = [new PortInfo("COM_TEST", "FTDI test adapter", "FTDIBUS\\VID_0403")];
                    PortBox.ItemsSource = ports; PortBox.SelectedIndex = 0;
                    // Framing index 1 makes discovery use only the baseline parity and stop bits,
                    // so the simulated scan is 1 port × 1 baud × 1 framing × 2 IDs.
                    ScanFrom.Text = "1"; ScanTo.Text = "2"; ScanBauds.Text = "9600"; ScanFraming.SelectedIndex = 1;
                    wireFactory = _ => new DemoWire();
                    await RunDiscovery(false);
                    Require(UnitBox.Text == "1" && ScanStatus.Text.Contains("COM_TEST"), "Discovery did not propose the simulated port");
                    // A factory that throws on open simulates a port in use. The test expects the
                    // same "No response" outcome rather than an error.
                    wireFactory = _ => throw new UnauthorizedAccessException("TEST: port is in use");
                    await RunDiscovery(false);
                    Require(ScanStatus.Text == Localizer.TranslateText("No response in this range. Check wiring and try the device manual settings or another probe address."), "Busy port handling failed");
                    // Dependency gate rules: an adapter without a driver is "missing" and blocks
                    // setup, no adapter does not count as missing, and a declined install blocks
                    // setup.
                    Require(Dependencies.Assess(1, ["USB adapter"], [], BridgeFamily.Unknown).Status == "missing", "Missing driver detection failed");
                    Require(!Dependencies.Assess(1, ["USB adapter"], [], BridgeFamily.Unknown).CanProceed, "Missing driver must block setup");
                    Require(Dependencies.Assess(0, [], [], BridgeFamily.Unknown).CanProceed, "Disconnected adapter must not be reported as missing driver");
                    Require(!new DependencyStatus("declined", "Declined", BridgeFamily.Unknown).CanProceed, "Declining must block setup");
                    // Ephemeral loopback TCP profile, connection and all supported FCs.
                    using (var tcpFixture = new TcpUiFixture())
                    {
                        TransportBox.SelectedIndex = 1; ApplyTransport();
                        Require(TcpPanel.Visibility == Visibility.Visible && SerialPanel.Visibility == Visibility.Collapsed && !ScanButton.IsEnabled, "TCP transport controls failed");
                        HostBox.Text = "127.0.0.1"; TcpPortBox.Text = tcpFixture.Port.ToString(); UnitBox.Text = "255";
                        var tcpProfile = CaptureProfile();
                        ValidateProfile(JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(tcpProfile))!);
                        Require(tcpProfile.Transport == "TCP" && tcpProfile.Tcp.Port == tcpFixture.Port && tcpProfile.Unit == 255, "TCP profile roundtrip failed");
                        // A profile holding only Version and Unit must load as RTU, so older files
                        // without a Transport field stay valid.
                        var legacyRtu = JsonSerializer.Deserialize<Profile>("""{"Version":1,"Unit":1}""")!;
                        ValidateProfile(legacyRtu);
                        Require(legacyRtu.Transport == "RTU", "Legacy RTU profile compatibility failed");
                        // Connect_Click is async void, so the test polls busy for up to 500 × 20
                        // ms = 10 s until the connect attempt finishes.
                        Connect_Click(this, new RoutedEventArgs());
                        for (var wait = 0; wait < 500 && busy; wait++) await Task.Delay(20);
                        Require(ActiveTcp && client is not null, "TCP UI connection failed: " + StatusText.Text);
                        foreach (var index in new[] { 0, 1, 2, 3 })
                        {
                            ReadFunction.SelectedIndex = index;
                            await ReadOnce(CancellationToken.None);
                            Require(lastUnit == 255 && lastFunction == ReadFc() && lastPort == $"127.0.0.1:{tcpFixture.Port}" && lastTransport == "TCP", "TCP UI read endpoint / unit failed");
                        }
                        // Writes 4321 with FC06 directly through the client, then reads register 0
                        // back through the UI path to compare.
                        await Task.Run(() => client!.Write(255, 6, 0, [4321]));
                        ReadFunction.SelectedIndex = 0; await ReadOnce(CancellationToken.None);
                        Require(lastData[0] == 4321, "TCP write/readback failed");
                        Disconnect();
                    }
                    // Runtime Estonian language verified with no process restart.
                    var nativeLanguage = Localizer.Language; Localizer.SetLanguage("et", false);
                    Require(ReadButton.Content?.ToString() == "Loe üks kord" && Tabs.Items[0] is TabItem registersTab && registersTab.Header as string == "Registrid" && RegisterGrid.Columns[0].Header?.ToString() == "Aadress", "Estonian static resources failed");
                    Require(ConnectButton.Content?.ToString() == "Ühenda TCP", "Estonian dynamic connection label failed");
                    Require(ReadFunction.Items[0]?.ToString() == "03 · Hoideregistrid" && ReadFc() == 3, "Localized function mapping changed");
                    Require(Localizer.TranslateText("Connection failed: CRC check failed; check wiring and serial settings.").StartsWith("Ühendamine ebaõnnestus: CRC-kontroll"), "Nested error localization failed");
                    Require(Localizer.TranslateText("Check address (0–65535) and quantity (1–125); the range must not exceed 65535.").Contains("kogust (1–125)"), "Parameterized validation translation failed");
                    Require(Localizer.TranslateText("DEMO · 16 values read · ID 255 · FC03 · address 0.").Contains("Loetud 16 väärtust"), "Parameterized reading translation failed");
                    Localizer.SetLanguage("en", false);
                    Require(ReadButton.Content?.ToString() == "Read once" && ConnectButton.Content?.ToString() == "Connect TCP" && RegisterGrid.Columns[0].Header?.ToString() == "Address", "English language switch failed");
                    // Switching language must not change endpoint or unit fields.
                    Require(GetTcp().Host == "127.0.0.1" && UnitBox.Text == "255", "Language switch changed endpoint settings");
                    // Preference files get a random name beside the result file and are deleted in
                    // finally, even when a check fails.
                    var languageFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(testPath))!, "language-test-" + Guid.NewGuid().ToString("N") + ".json");
                    try
                    {
                        Require(Localizer.WritePreference(languageFile, "et") && Localizer.ReadPreference(languageFile) == "et", "Estonian preference persistence failed");
                        Require(Localizer.WritePreference(languageFile, "en") && Localizer.ReadPreference(languageFile) == "en", "English preference overwrite failed");
                        // An unknown language code and a 4097-character file must both read back
                        // as null.
                        File.WriteAllText(languageFile, "{\"language\":\"unknown\"}"); Require(Localizer.ReadPreference(languageFile) is null, "Invalid language preference accepted");
                        File.WriteAllText(languageFile, new string('x', 4097)); Require(Localizer.ReadPreference(languageFile) is null, "Oversized language preference accepted");
                    }
                    finally { if (File.Exists(languageFile)) File.Delete(languageFile); }
                    Localizer.ValidateResources();
                    Require(Localizer.NormalizeLanguage("no-NO") == "nb" && Localizer.NormalizeLanguage("nb-NO") == "nb"
                        && Localizer.NormalizeLanguage("zz") is null, "System locale aliases failed");
                    // The loop ends on "en" so later steps run in English.
                    foreach (var language in new[] { "en", "et", "lv", "lt", "pl", "fi", "nb", "sv", "en" })
                    {
                        Localizer.SetLanguage(language, false);
                        // Checks both the stored code and the displayed native name, so selector
                        // item order and labels match Localizer.Languages.
                        Require(LanguageBox.SelectedValue?.ToString() == language && LanguageBox.SelectedItem?.ToString() == Localizer.Languages.First(candidate => candidate.Code == language).NativeName, "Native language selector failed: " + language);
                        Require(ReadButton.Content?.ToString() == Localizer.TranslateText("Read once") && Tabs.Items[0] is TabItem firstTab && firstTab.Header?.ToString() == Localizer.TranslateText("Registers"), "Runtime static resources failed: " + language);
                        Require(RegisterGrid.Columns[0].Header?.ToString() == Localizer.TranslateText("Address") && RegisterGrid.Columns[2].Header?.ToString() == Localizer.TranslateText("Value"), "Runtime grid headers failed: " + language);
                        Require(ConnectButton.Content?.ToString() == Localizer.TranslateText("Connect TCP") && ReadFunction.Items[0]?.ToString() == Localizer.TranslateText("03 · Holding registers") && ReadFc() == 3, "Runtime dynamic labels failed: " + language);
                        Require(GetTcp().Host == "127.0.0.1" && UnitBox.Text == "255" && ParityBox.SelectedValue?.ToString() == "Even" && HandshakeBox.SelectedValue?.ToString() == "None", "Language switch modified protocol settings: " + language);
                        var parameterized = Localizer.TranslateText("16 values read · ID 255 · FC03 · address 0.");
                        // A translated status must keep the numbers of the source text and must
                        // not leave a placeholder brace unfilled.
                        Require(parameterized.Contains("16") && parameterized.Contains("255") && parameterized.Contains("03") && !parameterized.Contains('{'), "Parameterized status failed: " + language);
                        if (language != "en") Require(parameterized != "16 values read · ID 255 · FC03 · address 0.", "Missing status translation: " + language);
                        var preference = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(testPath))!, "language-" + language + "-" + Guid.NewGuid().ToString("N") + ".json");
                        try { Require(Localizer.WritePreference(preference, language) && Localizer.ReadPreference(preference) == language, "Preference persistence failed: " + language); }
                        finally { if (File.Exists(preference)) File.Delete(preference); }
                    }
                    Localizer.SetLanguage(nativeLanguage, false);
                    File.WriteAllText(testPath, "PASS: demo; FC01/02/03/04; formatting; scaling; RTU/TCP/legacy profile roundtrip; invalid range; polling/cancellation; controls; disconnect; simulated discovery; busy port; dependency gate/refusal; loopback TCP UI connection; TCP FC01/02/03/04 unit255; TCP FC06 write/readback; endpoint metadata; runtime Estonian/English resources; localized validation/status; invariant protocol selection; language change preserves settings; all8 languages runtime/static/grid/status; invariant enum settings; all8 isolated preferences; Norwegian locale aliases.");
                }
                catch (Exception checkFailure) { File.WriteAllText(testPath, "FAIL: " + checkFailure); }
                // Closes whether the checks passed or failed; the result file holds the outcome.
                Close();
                return;
            }
            if (args.Contains("--screenshot"))
            {
                if (args.Contains("--tcp-preview"))
                {
                    TransportBox.SelectedIndex = 1;
                    ApplyTransport();
                }
                // The delay and UpdateLayout let the demo read and layout settle before rendering.
                await Task.Delay(500);
                UpdateLayout();
                // The output path is the argument after "--screenshot", or "preview.png" when none
                // follows.
                var path = Array.IndexOf(args, "--screenshot") is var index && index + 1 < args.Length ? args[index + 1] : "preview.png";
                CaptureVisual(path);
                // Each further tab is saved as tab-N.png in the same directory as the first image.
                if (args.Contains("--all-tabs"))
                    for (var tab = 1; tab < Tabs.Items.Count; tab++)
                    {
                        Tabs.SelectedIndex = tab;
                        await Task.Delay(150);
                        UpdateLayout();
                        CaptureVisual(Path.Combine(Path.GetDirectoryName(path)!, $"tab-{tab}.png"));
                    }
                Close();
            }
        }
    }

    /// <summary>
    /// Builds the port list from SerialPort names, then adds readable names and PnP device IDs from
    /// WMI. Both WMI queries only update ports already in the list, so WMI can never add a port
    /// that cannot be opened. Keys ignore case, so "com3" and "COM3" are one entry. WMI errors,
    /// access denial and COM failures are swallowed, which leaves the plain name list.
    /// PortInfo.Order sorts the result.
    /// </summary>
    static List<PortInfo> EnumeratePorts()
    {
        var found = new Dictionary<string, PortInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in SerialPort.GetPortNames()) found[name] = new PortInfo(name, "Serial port", "");
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name, DeviceID, PNPDeviceID FROM Win32_SerialPort"))
                foreach (var item in searcher.Get())
                    using (item)
                    {
                        var id = item["DeviceID"]?.ToString() ?? "";
                        // Win32_SerialPort entries replace the generic "Serial port" description
                        // when their DeviceID matches a known port.
                        if (id.Length > 0 && found.ContainsKey(id)) found[id] = new PortInfo(id, item["Name"]?.ToString() ?? id, item["PNPDeviceID"]?.ToString() ?? "");
                    }
            using (var adapters = new System.Management.ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                foreach (var item in adapters.Get())
                    using (item)
                    {
                        var name = item["Name"]?.ToString() ?? "";
                        // Takes the port from a device name such as "USB Serial Port (COM5)",
                        // giving "COM5". This also covers adapters that Win32_SerialPort does not
                        // list.
                        var m = Regex.Match(name, @"\((COM\d+)\)");
                        if (m.Success && found.ContainsKey(m.Groups[1].Value))
                        {
                            var port = m.Groups[1].Value;
                            found[port] = new PortInfo(port, name, item["PNPDeviceID"]?.ToString() ?? "");
                        }
                    }
        }
        catch (Exception exception) when (exception is System.Management.ManagementException or
                                       UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
        return PortInfo.Order(found.Values);
    }

    /// <summary>
    /// Enumerates off the UI thread and returns early while another refresh runs or after closing.
    /// closed is checked again after the await because the window may have closed meanwhile. The
    /// list, selection, hint and log change only when the new list differs from the current one
    /// element by element, so an unchanged list keeps the user's selection.
    /// </summary>
    async Task RefreshPorts()
    {
        if (refreshing || closed) return;
        refreshing = true;
        try
        {
            var found = await Task.Run(EnumeratePorts);
            if (closed) return;
            if (!found.SequenceEqual(ports))
            {
                var selected = (PortBox.SelectedItem as PortInfo)?.Port;
                ports = found;
                PortBox.ItemsSource = ports;
                var match = ports.FirstOrDefault(p => p.Port == selected);
                // Choice of selection: a stored profilePort wins, and if it is absent the
                // selection becomes null. Otherwise the previous port is kept (or the first port)
                // when connected, when the previous port is USB, or when there are no USB ports;
                // failing those, the first USB port is chosen. Example: previously COM1 (not USB),
                // new list COM1 and USB COM5, disconnected: COM5 is selected.
                PortBox.SelectedItem = profilePort is null ? ((client is not null || match?.IsUsb == true || !ports.Any(p => p.IsUsb)) ? match ?? ports.FirstOrDefault() : ports.First(p => p.IsUsb)) : ports.FirstOrDefault(p => p.Port == profilePort);
                SetUi(PortHint, ports.Any(p => p.IsUsb) ? "USB serial adapter detected · Modbus not yet confirmed" : "COM ports found · Modbus not yet confirmed");
                // An empty list replaces the hint that the line above just set.
                if (ports.Count == 0) SetUi(PortHint, "No serial ports. Connect an adapter and check its driver.");
                // Logged only when the list changed, so timer ticks with no change add nothing to
                // the traffic log.
                AddLog("INFO", "Port list: " + (ports.Count == 0 ? "empty" : string.Join(", ", ports.Select(p => p.Display))));
            }
        }
        catch (Exception exception) { Status("Refreshing ports: " + exception.Message, true); }
        finally { refreshing = false; }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshPorts();
    void Port_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only a user action (open dropdown or keyboard focus) sets profilePort. Code-driven
        // selections from RefreshPorts leave it alone, so auto-selection stays active until the
        // user picks a port.
        if (PortBox.IsDropDownOpen || PortBox.IsKeyboardFocusWithin)
            profilePort = (PortBox.SelectedItem as PortInfo)?.Port;
    }
    void Transport_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent before SerialPanel exists.
        if (SerialPanel is null) return;
        ApplyTransport(); UpdateControls();
    }
    void ApplyTransport()
    {
        SerialPanel.Visibility = IsTcp ? Visibility.Collapsed : Visibility.Visible;
        TcpPanel.Visibility = IsTcp ? Visibility.Visible : Visibility.Collapsed;
        SetUi(ConnectionHint, IsTcp ? "Modbus TCP · Ethernet / Wi-Fi" : "RS485 · any Windows COM adapter");
        SetUi(TransportHint, IsTcp ? "Enter the target device IP / host and TCP port. Unit ID is entered in Registers or Write." : "Use the baud rate and framing required by your device. Auto setup confirms a responding Modbus unit.");
    }
    /// <summary>
    /// Parses the TCP fields and runs TcpSettings.Validate. Any invalid value throws, and each
    /// caller turns that into a status message.
    /// </summary>
    TcpSettings GetTcp()
    {
        var settings = new TcpSettings
        {
            Host = HostBox.Text.Trim(),
            Port = Protocol.Number(TcpPortBox.Text),
            Timeout = Protocol.Number(TcpTimeoutBox.Text),
            ConnectTimeout = Protocol.Number(ConnectTimeoutBox.Text),
            Retries = Protocol.Number(TcpRetryBox.Text)
        };
        settings.Validate();
        return settings;
    }
    /// <summary>
    /// Inverse of GetTcp: copies saved TCP settings into the text fields without validating them
    /// again.
    /// </summary>
    void ApplyTcp(TcpSettings settings)
    {
        HostBox.Text = settings.Host;
        TcpPortBox.Text = settings.Port.ToString();
        TcpTimeoutBox.Text = settings.Timeout.ToString();
        ConnectTimeoutBox.Text = settings.ConnectTimeout.ToString();
        TcpRetryBox.Text = settings.Retries.ToString();
    }
    /// <summary>
    /// Blocked while connected, busy or scanning. busy is held during the driver install so no
    /// other operation can start. Ports are refreshed afterwards so an adapter that now has a
    /// driver appears, and the result is shown as an error unless setup can proceed.
    /// </summary>
    async void DriverSetup_Click(object sender, RoutedEventArgs e)
    {
        if (client is not null || busy || scanning is not null) return;
        busy = true; UpdateControls();
        try
        {
            var result = await Dependencies.InstallRequiredDriver(this);
            await RefreshPorts();
            Status(result.Message, !result.CanProceed);
        }
        catch (Exception exception) { Status("Driver setup: " + exception.Message, true); }
        finally { busy = false; UpdateControls(); }
    }
    void CompanyLink_Click(object sender, RequestNavigateEventArgs e)
    {
        // Opens the browser only for this exact https host root. The event is always marked
        // handled, so the hyperlink never navigates for any other target.
        if (e.Uri.Scheme == Uri.UriSchemeHttps && e.Uri.Host == "www.vendor.example" && e.Uri.AbsolutePath == "/")
            Process.Start(new ProcessStartInfo("https://www.vendor.example/") { UseShellExecute = true });
        e.Handled = true;
    }
    /// <summary>
    /// Reads the serial fields and runs SerialSettings.Validate. Discovery and profile capture pass
    /// requirePort false because they do not need a selected port; connecting does. Data bits are
    /// always 8.
    /// </summary>
    SerialSettings GetSerial(bool requirePort = true)
    {
        var port = (PortBox.SelectedItem as PortInfo)?.Port ?? "";
        if (requirePort && port.Length == 0) throw new ArgumentException("Connect an adapter and select a COM port.");
        var settings = new SerialSettings
        {
            Port = port,
            Baud = Protocol.Number(BaudBox.Text),
            Parity = ParityBox.SelectedValue?.ToString() ?? "Even",
            StopBits = StopBox.SelectedValue?.ToString() ?? "One",
            DataBits = 8,
            Timeout = Protocol.Number(TimeoutBox.Text),
            Retries = Protocol.Number(RetryBox.Text),
            GapMs = Protocol.Number(GapBox.Text),
            Rts = RtsBox.IsChecked == true,
            Dtr = DtrBox.IsChecked == true,
            LocalEcho = EchoBox.IsChecked == true,
            Handshake = HandshakeBox.SelectedValue?.ToString() ?? "None"
        };
        settings.Validate();
        return settings;
    }
    void ApplySerial(SerialSettings settings)
    {
        // Records the saved port as profilePort so later refreshes keep it. If that port is not in
        // the list, the selection becomes null.
        profilePort = settings.Port.Length == 0 ? null : settings.Port;
        PortBox.SelectedItem = ports.FirstOrDefault(p => p.Port == settings.Port);
        BaudBox.Text = settings.Baud.ToString(); ParityBox.SelectedValue = settings.Parity;
        StopBox.SelectedValue = settings.StopBits; TimeoutBox.Text = settings.Timeout.ToString();
        RetryBox.Text = settings.Retries.ToString(); GapBox.Text = settings.GapMs.ToString();
        HandshakeBox.SelectedValue = settings.Handshake;
        RtsBox.IsChecked = settings.Rts; DtrBox.IsChecked = settings.Dtr; EchoBox.IsChecked = settings.LocalEcho;
    }

    /// <summary>
    /// Toggles between connect and disconnect and does nothing while busy, polling or scanning. The
    /// wire is opened on a worker thread so a slow open does not freeze the window. If the window
    /// closed during the open, the new wire is disposed instead of kept. Each branch sets exactly
    /// one of activeTcp and activeSettings. Opening a port does not prove a device answers, so the
    /// texts ask for a read.
    /// </summary>
    async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (busy || polling is not null || scanning is not null) return;
        if (client is not null) { Disconnect(); return; }
        try
        {
            if (IsTcp)
            {
                var tcp = GetTcp();
                busy = true; UpdateControls(); Status($"Connecting to {tcp.Host}:{tcp.Port}…");
                var wire = await Task.Run(() => new TcpWire(tcp));
                if (closed) { wire.Dispose(); return; }
                client = new ModbusClient(wire, tcp.Retries);
                activeTcp = tcp;
                activeSettings = null;
                demo = false;
                AttachTrace();
                SetUi(ConnectionTitle, "TCP connected");
                SetUi(ConnectionDetail, $"{tcp.Host}:{tcp.Port} · Modbus TCP");
                Status("TCP connected. Read a register to confirm the Modbus device.");
                AddLog("INFO", $"Connected TCP {tcp.Host}:{tcp.Port}");
                return;
            }
            var settings = GetSerial();
            busy = true; UpdateControls();
            var serialWire = await Task.Run(() => new SerialWire(settings));
            if (closed) { serialWire.Dispose(); return; }
            client = new ModbusClient(serialWire, settings.Retries);
            activeSettings = settings;
            activeTcp = null;
            demo = false;
            AttachTrace();
            SetUi(ConnectionTitle, "Port open");
            // Builds framing from the first parity letter and the stop-bit label, for example
            // "Even" and "1" giving "8E1".
            SetUi(ConnectionDetail, $"{settings.Port} · {settings.Baud} · 8{settings.Parity[0]}{StopBox.Text}");
            Status("Port is open. A Modbus device has not been confirmed yet.");
            AddLog("INFO", $"Opened {settings.Port}, {settings.Baud}, {settings.Parity}, {settings.StopBits}");
        }
        catch (Exception exception) { Status("Connection failed: " + exception.Message, true); }
        finally { busy = false; UpdateControls(); }
    }

    /// <summary>
    /// Trace is raised on the worker thread that runs the request, so log lines are queued to the
    /// dispatcher. Each call adds a new handler, and it is called once per newly created client.
    /// </summary>
    void AttachTrace()
    {
        if (client is not null)
            client.Trace += (direction, bytes) => Dispatcher.BeginInvoke(new Action(() => AddLog(direction, Convert.ToHexString(bytes).SplitIntoPairs())));
    }
    /// <summary>
    /// Disposes the client and clears all connection state, returning the controls to their
    /// disconnected state.
    /// </summary>
    void Disconnect()
    {
        client?.Dispose(); client = null; activeSettings = null; activeTcp = null; demo = false;
        SetUi(ConnectionTitle, "Disconnected"); SetUi(ConnectionDetail, "Connection released"); Status("Connection closed."); AddLog("INFO", "Connection closed."); UpdateControls();
    }
    /// <summary>
    /// Replaces any existing client with a demo client using 0 retries, and resets both unit boxes
    /// to 1 to match the virtual device.
    /// </summary>
    void ActivateDemo()
    {
        client?.Dispose(); client = new ModbusClient(new DemoWire(), 0); demo = true; activeSettings = null; activeTcp = null;
        UnitBox.Text = "1"; WriteUnit.Text = "1"; AttachTrace();
        SetUi(ConnectionTitle, "DEMO · virtual device"); SetUi(ConnectionDetail, "No real serial port is used · ID 1");
        Status("Demo mode. Values are simulated; writes only change demo memory."); AddLog("DEMO", "Virtual device: 65536 registers and coils, unit ID 1."); UpdateControls();
    }
    async void Demo_Click(object sender, RoutedEventArgs e) { ActivateDemo(); await ReadOnce(CancellationToken.None); }

    /// <summary>
    /// Single place that derives every enabled state from connected, busy, polling and scanning.
    /// The poll button stays enabled while busy if polling is active, because it is then the stop
    /// button. Discovery is offered only for RTU and only while disconnected.
    /// </summary>
    void UpdateControls()
    {
        var discovering = scanning is not null;
        var polled = polling is not null;
        var connected = client is not null;
        ConnectionSettings.IsEnabled = !connected && !busy && !discovering;
        ConnectButton.IsEnabled = !busy && !discovering && !polled;
        ConnectButton.Content = Localizer.TranslateText(connected ? "Disconnect" : IsTcp ? "Connect TCP" : "Connect port");
        DemoButton.IsEnabled = !connected && !busy && !discovering; ReadButton.IsEnabled = connected && !busy && !polled;
        PollButton.IsEnabled = connected && !discovering && (!busy || polled); PollButton.Content = Localizer.TranslateText(polled ? "■  Stop polling" : "▶  Start polling");
        WriteButton.IsEnabled = connected && !busy && !polled && !discovering; ScanButton.IsEnabled = !IsTcp && !connected && !busy && !discovering;
        AutoSetupButton.IsEnabled = !connected && !busy && !discovering; StopScanButton.IsEnabled = discovering;
    }
    /// <summary>
    /// Errors get the warmer colour and are also logged. Translation happens inside SetUi and
    /// AddLog.
    /// </summary>
    void Status(string message, bool error = false)
    {
        SetUi(StatusText, message); StatusText.Foreground = (WpfBrush)new BrushConverter().ConvertFrom(error ? "#F7B880" : "#9DADC2")!;
        if (error) AddLog("ERROR", message);
    }
    /// <summary>
    /// Keeps at most 2000 lines, dropping the oldest. The whole text box is rebuilt from the queue
    /// on every call. Messages are translated as they are added, so a later language switch does
    /// not change lines already logged.
    /// </summary>
    void AddLog(string kind, string message)
    {
        if (closed) return;
        log.Enqueue($"{DateTime.Now:HH:mm:ss.fff}  {kind,-5}  {Localizer.TranslateText(message)}");
        while (log.Count > 2000) log.Dequeue();
        TrafficLog.Text = string.Join(Environment.NewLine, log); TrafficLog.ScrollToEnd();
    }
    /// <summary>
    /// Shows the client's last round-trip time and its sent, received and error counters.
    /// </summary>
    void UpdateStats()
    {
        if (client is null) return;
        LatencyText.Text = $"{client.LastMs:F1} ms"; CountText.Text = $"{client.Sent} / {client.Received} / {client.Errors}";
    }

    /// <summary>
    /// Item index to function code, for example index 2 gives FC01.
    /// </summary>
    int ReadFc() => new[] { 3, 4, 1, 2 }[ReadFunction.SelectedIndex];
    /// <summary>
    /// AddressBase index 1 means the user types one-based addresses. Example: display address 1
    /// with base 1 gives protocol address 0.
    /// </summary>
    int RawAddress() => Protocol.Number(AddressBox.Text) - AddressBase.SelectedIndex;
    /// <summary>
    /// Accepts a comma as the decimal separator, so "0,1" parses as 0.1. NaN and infinities are
    /// rejected.
    /// </summary>
    static double Real(string s) => double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : throw new ArgumentException("Scale and offset must be finite numbers.");
    /// <summary>
    /// Reads once on a worker thread, holding busy so reads and writes cannot overlap. The client
    /// is captured first because Disconnect can null the field during the await. Protocol.Read runs
    /// first only to check its arguments, so an invalid range is reported without sending anything.
    /// The last* snapshot is recorded only after data arrives. Cancellation from polling is
    /// reported as a stop, not an error.
    /// </summary>
    async Task ReadOnce(CancellationToken token)
    {
        if (client is null || busy) return;
        busy = true; UpdateControls();
        try
        {
            var current = client;
            var unit = Protocol.Number(UnitBox.Text);
            var fc = ReadFc();
            var address = RawAddress();
            var count = Protocol.Number(QuantityBox.Text);
            Protocol.Read(unit, fc, address, count, ActiveTcp);
            lastData = await Task.Run(() => current.Read(unit, fc, address, count, token), token);
            // lastPort holds "DEMO", the COM port or host:port, and is reused by CSV export.
            lastAddress = address; lastFunction = fc; lastUnit = unit; lastRead = DateTimeOffset.Now; lastDemo = demo; lastTransport = ActiveTcp ? "TCP" : "RTU"; lastPort = demo ? "DEMO" : !ActiveTcp ? activeSettings?.Port ?? "" : $"{activeTcp!.Host}:{activeTcp.Port}";
            RenderRows();
            SetUi(ConnectionTitle, demo ? "DEMO · virtual device" : "Device responding");
            Status($"{(demo ? "DEMO · " : "")}{count} values read · ID {unit} · FC{fc:00} · address {address}.");
        }
        catch (OperationCanceledException) { Status("Polling stopped."); }
        catch (Exception exception) { SetUi(ReadStamp, "Read failed · showing the last successful reading"); Status(exception.Message, true); }
        finally { busy = false; UpdateStats(); UpdateControls(); }
    }
    /// <summary>
    /// Turns lastData into grid rows. Bit functions (FC01/02) take one value per row; register
    /// functions step by the format's word width. Example: 16 words as Float32 step i = 0, 2, …,
    /// 14, giving 8 rows. Returns without change when nothing has been read. Scale or offset text
    /// that cannot be parsed throws before the rows are cleared.
    /// </summary>
    void RenderRows()
    {
        if (FormatBox?.SelectedItem is null || OrderBox?.SelectedItem is null || lastData.Length == 0) return;
        var format = FormatBox.SelectedItem.ToString()!;
        var order = OrderBox.SelectedItem.ToString()!;
        var scale = Real(ScaleBox.Text);
        var offset = Real(OffsetBox.Text);
        var bit = lastFunction <= 2;
        var width = bit ? 1 : ValueCodec.Width(format);
        rows.Clear();
        // Reference prefixes per function: FC03 at address 10 gives 40011, FC04 gives 3xxxx
        // through the default arm.
        var reference = lastFunction switch { 1 => 1, 2 => 10001, 3 => 40001, _ => 30001 };
        for (var i = 0; i < lastData.Length; i += width)
        {
            var address = lastAddress + i;
            var value = bit ? lastData[i] == 1 ? "1 · ON" : "0 · OFF" : ValueCodec.Decode(lastData, i, format, order, scale, offset);
            // The row keeps both the display address (with base) and the raw protocol address, the
            // hex of the raw words behind the value, and a translated value because bit labels are
            // text.
            rows.Add(new RegisterRow(address + AddressBase.SelectedIndex, (reference + address).ToString("D5"), Localizer.TranslateText(value), string.Join(" ", lastData.Skip(i).Take(width).Select(v => v.ToString("X4"))), bit ? Localizer.TranslateText("Bit") : format, address));
        }
        SetUi(ReadStamp, $"{(lastDemo ? "DEMO · " : "")}{lastRead:HH:mm:ss} · ID {lastUnit} · FC{lastFunction:00} · {rows.Count} rows");
    }
    async void Read_Click(object sender, RoutedEventArgs e) => await ReadOnce(CancellationToken.None);
    /// <summary>
    /// Toggles polling: a second click cancels the running loop. The delay must be 50–3600000 ms.
    /// The loop reads, then waits, until the token is cancelled. ReadOnce handles cancellation of
    /// its own read, and cancelling the delay ends the loop here. The finally block always disposes
    /// and clears polling and restores the controls.
    /// </summary>
    async void Poll_Click(object sender, RoutedEventArgs e)
    {
        if (polling is not null) { polling.Cancel(); return; }
        int interval;
        try { interval = Protocol.Number(PollBox.Text); if (interval < 50 || interval > 3_600_000) throw new ArgumentException("Poll delay must be 50–3600000 ms."); }
        catch (Exception exception) { Status(exception.Message, true); return; }
        polling = new CancellationTokenSource(); var token = polling.Token; UpdateControls();
        try { while (!token.IsCancellationRequested) { await ReadOnce(token); await Task.Delay(interval, token); } }
        catch (OperationCanceledException) { }
        finally { polling.Dispose(); polling = null; Status("Polling stopped."); UpdateControls(); }
    }
    /// <summary>
    /// Changing format or order only re-renders the stored data; no new request is sent.
    /// </summary>
    void Format_Changed(object sender, SelectionChangedEventArgs e) { try { RenderRows(); } catch (Exception exception) { Status(exception.Message, true); } }
    void Scale_Changed(object sender, RoutedEventArgs e) { try { RenderRows(); } catch (Exception exception) { Status(exception.Message, true); } }
    void Register_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Copies the protocol (zero-based) address and the unit of the last read into the write
        // fields.
        if (RegisterGrid.SelectedItem is RegisterRow row) { WriteAddress.Text = row.RawAddress.ToString(); WriteUnit.Text = lastUnit.ToString(); }
    }
    /// <summary>
    /// Builds a write from the unit, address and function fields, with values split on whitespace,
    /// ';' or ','. The checked cast throws on values outside 0–65535, including negatives.
    /// Protocol.Write checks the request before the confirmation dialog, which lists at most 32
    /// values and defaults to No. The write runs on a worker thread under busy and reports only the
    /// acknowledgement, so read back to verify.
    /// </summary>
    async void Write_Click(object sender, RoutedEventArgs e)
    {
        if (client is null || busy || polling is not null) return;
        try
        {
            var unit = Protocol.Number(WriteUnit.Text);
            var address = Protocol.Number(WriteAddress.Text);
            var fc = new[] { 6, 16, 5, 15 }[WriteFunction.SelectedIndex];
            var parts = WriteValues.Text.Split([' ', '\t', '\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries);
            var values = parts.Select(s => checked((ushort)Protocol.Number(s))).ToArray();
            Protocol.Write(unit, fc, address, values, ActiveTcp);
            var shown = string.Join(" ", values.Take(32)); if (values.Length > 32) shown += $" … ({values.Length} total)";
            var target = demo ? "DEMO" : !ActiveTcp ? activeSettings?.Port ?? "" : $"TCP {activeTcp!.Host}:{activeTcp.Port}";
            var text = $"{(demo ? "DEMO — no physical device is changed" : "Write to a physical device")}\n\nConnection: {target}\nUnit ID: {unit}\nFunction: {fc:00}\nProtocol address (zero-based): {address}\nQuantity: {values.Length}\nValues: {shown}\n\nSend this write request?";
            if (Localizer.Show(this, text, "Confirm write", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            busy = true; UpdateControls();
            var current = client;
            await Task.Run(() => current.Write(unit, fc, address, values));
            Status($"{(demo ? "DEMO · " : "")}Write acknowledged: ID {unit}, FC{fc:00}, address {address}, {values.Length} values. Read back to verify.");
        }
        catch (Exception exception) { Status("Write: " + exception.Message, true); }
        finally { busy = false; UpdateStats(); UpdateControls(); }
    }
    /// <summary>
    /// In TCP mode this only connects. For RTU it refreshes ports, inspects drivers and installs
    /// one if needed when no port exists, then fills the discovery tab for a wide scan. busy is
    /// released in finally before RunDiscovery, because RunDiscovery returns early while busy is
    /// set.
    /// </summary>
    async void AutoSetup_Click(object sender, RoutedEventArgs e)
    {
        if (client is not null || busy || scanning is not null) return;
        if (IsTcp) { Connect_Click(sender, e); return; }
        busy = true; UpdateControls();
        try
        {
            Status("Checking connected adapters and driver requirements…");
            await RefreshPorts();
            if (ports.Count == 0)
            {
                var dependencies = await Task.Run(Dependencies.Inspect);
                if (dependencies.Status == "missing")
                    dependencies = await Dependencies.InstallRequiredDriver(this);
                await RefreshPorts();
                if (ports.Count == 0) { Status("No COM ports are available. " + dependencies.Message, true); return; }
            }
            Tabs.SelectedIndex = 2;
            AllUsbBox.IsChecked = true;
            // Full RTU unit range with five common baud rates and framing index 0, the
            // four-framing set.
            ScanFrom.Text = "1"; ScanTo.Text = "247";
            ScanBauds.Text = "9600,19200,38400,57600,115200";
            ScanFraming.SelectedIndex = 0;
        }
        catch (Exception exception) { Status("Auto setup: " + exception.Message, true); return; }
        finally { busy = false; UpdateControls(); }
        await RunDiscovery(true);
    }

    async void Scan_Click(object sender, RoutedEventArgs e) => await RunDiscovery(false);
    /// <summary>
    /// Scans ports × bauds × framings × unit IDs and stops at the first response. All inputs are
    /// checked before scanning starts. The scan runs on a worker thread under a cancellable
    /// scanning token. Progress and traffic are marshalled back to the UI. On success the found
    /// settings are written into the fields but not connected, unless auto setup is confirmed.
    /// </summary>
    async Task RunDiscovery(bool autoSetup)
    {
        if (client is not null || busy || scanning is not null) return;
        if (IsTcp) { Status("Select Modbus RTU for COM-port discovery. For TCP, enter a target IP / host and port, then connect.", false); return; }
        try
        {
            var baseline = GetSerial(false);
            // "All USB" scans every listed port, in order, not only USB ones; otherwise only the
            // selected port.
            var candidates = AllUsbBox.IsChecked == true ? PortInfo.Order(ports) : PortBox.SelectedItem is PortInfo one ? [one] : [];
            if (candidates.Count == 0) throw new ArgumentException("No COM ports are available. Connect an adapter and check its driver.");
            var from = Protocol.Number(ScanFrom.Text);
            var to = Protocol.Number(ScanTo.Text);
            var timeout = Protocol.Number(ScanTimeout.Text);
            var address = Protocol.Number(ScanAddress.Text);
            var fc = ScanFunction.SelectedIndex == 0 ? 3 : 4;
            if (from is < 1 or > 247 || to is < 1 or > 247 || from > to || timeout is < 50 or > 30_000) throw new ArgumentException("Discovery IDs must be 1–247, first ≤ last, and timeout 50–30000 ms.");
            var bauds = ScanBauds.Text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(Protocol.Number).Distinct().ToArray();
            if (bauds.Length == 0 || bauds.Any(b => b is < 300 or > 6_000_000)) throw new ArgumentException("Enter at least one baud rate between 300 and 6000000.");
            // Framing index 0 tries four common parity/stop combinations; other indexes use the
            // baseline framing only.
            var framings = ScanFraming.SelectedIndex == 0
                ? new[] { (Parity: "Even", Stop: "One"), (Parity: "None", Stop: "Two"), (Parity: "None", Stop: "One"), (Parity: "Odd", Stop: "One") }
                : [(baseline.Parity, baseline.StopBits)];
            // Validates the probe request (first ID, quantity 1, RTU rules) so a bad probe address
            // fails before any port is opened.
            Protocol.Read(from, fc, address, 1, false);
            // For example, 2 ports × 5 bauds × 4 framings × 247 IDs = 9880 requests. At 200 ms per
            // request (+5), the status below estimates 9880 × 205 / 1000 ≈ 2025 s.
            var total = candidates.Count * bauds.Length * framings.Length * (to - from + 1);
            var currentUnit = int.TryParse(UnitBox.Text, out var uv) ? uv : 1;
            scanning = new CancellationTokenSource(); var token = scanning.Token;
            UpdateControls(); ScanProgress.Value = 0;
            SetUi(ScanStatus, $"Up to {total} requests · timeout estimate {total * (timeout + 5) / 1000.0:F0} s. Stops at the first response.");
            var progress = new Progress<(int, string)>(p => { ScanProgress.Value = 100.0 * p.Item1 / total; SetUi(ScanStatus, p.Item2); });
            var plan = new DiscoveryPlan(candidates, bauds, framings, from, to, currentUnit, fc, address, baseline with { Timeout = timeout });
            var found = await Task.Run(() => ModbusDiscovery.FindFirst(plan, wireFactory, token,
                p => ((IProgress<(int, string)>)progress).Report((p.Completed, $"{p.Completed}/{p.Total} · {p.Settings.Port} · {p.Settings.Baud} / {p.Settings.Parity}/{p.Settings.StopBits} · ID {p.Unit}")),
                (dir, data) => Dispatcher.BeginInvoke(new Action(() => AddLog("SCAN " + dir, Convert.ToHexString(data).SplitIntoPairs()))),
                message => Dispatcher.BeginInvoke(new Action(() => AddLog("SCAN", message)))), token);
            if (found is not null)
            {
                // The applied timeout is at least 500 ms, even if the scan used a shorter probe
                // timeout, and retries come from the baseline fields.
                ApplySerial(found.Settings with { Timeout = Math.Max(500, timeout), Retries = baseline.Retries });
                UnitBox.Text = found.Unit.ToString(); WriteUnit.Text = found.Unit.ToString();
                ReadFunction.SelectedIndex = fc == 3 ? 0 : 1;
                // Converts the protocol probe address back to a display address for the current
                // base.
                AddressBox.Text = (address + AddressBase.SelectedIndex).ToString();
                SetUi(ScanStatus, $"FOUND · {found.Settings.Port} · {found.Settings.Baud} · {found.Settings.Parity}/{found.Settings.StopBits} · ID {found.Unit}. {found.Exception ?? "Register responded."}");
                Status("Device found. Settings have been applied; click Connect port.");
                AddLog("FOUND", ScanStatus.Text);
                // Connect_Click returns while scanning is non-null. BeginInvoke defers the connect
                // until after the finally block below has cleared scanning.
                if (autoSetup && Localizer.Show(this, $"Confirmed Modbus response\n\nPort: {found.Settings.Port}\nAdapter: {candidates.First(p => p.Port == found.Settings.Port).Name}\nBaud: {found.Settings.Baud}\nFormat: 8 data bits, {found.Settings.Parity} parity, {found.Settings.StopBits} stop bits\nUnit ID: {found.Unit}\nProbe address: {address}\n\n{found.Exception ?? "The probe register is readable."}\n\nUse these settings and open the port?", "Auto setup · device found", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
                    Dispatcher.BeginInvoke(new Action(() => { Tabs.SelectedIndex = 0; Connect_Click(this, new RoutedEventArgs()); }));
            }
            else { ScanProgress.Value = 100; SetUi(ScanStatus, "No response in this range. Check wiring and try the device manual settings or another probe address."); }
        }
        catch (OperationCanceledException) { SetUi(ScanStatus, "Discovery stopped. Probe ports have been released."); }
        catch (Exception exception) { Status("Discovery: " + exception.Message, true); }
        finally { scanning?.Dispose(); scanning = null; UpdateControls(); }
    }
    /// <summary>
    /// Cancels the scan token; discovery then reports that probe ports were released.
    /// </summary>
    void StopScan_Click(object sender, RoutedEventArgs e) => scanning?.Cancel();

    /// <summary>
    /// Captures the current fields as a profile. The inactive transport gets default settings, so
    /// only the active one needs valid input. The result is validated before it is returned.
    /// </summary>
    Profile CaptureProfile()
    {
        var profile = new Profile { Transport = IsTcp ? "TCP" : "RTU", Serial = IsTcp ? new SerialSettings() : GetSerial(false), Tcp = IsTcp ? GetTcp() : new TcpSettings(), Unit = Protocol.Number(UnitBox.Text), Function = ReadFc(), Address = RawAddress(), Quantity = Protocol.Number(QuantityBox.Text), AddressBase = AddressBase.SelectedIndex, Format = FormatBox.SelectedItem.ToString()!, Order = OrderBox.SelectedItem.ToString()!, Scale = Real(ScaleBox.Text), Offset = Real(OffsetBox.Text), PollMs = Protocol.Number(PollBox.Text) };
        ValidateProfile(profile);
        return profile;
    }
    /// <summary>
    /// Rejects any profile with an unknown version, transport, address base, format, byte order or
    /// non-finite scale or offset, or a poll delay outside 50–3600000 ms. Only the active
    /// transport's settings are validated. The read request is checked with that transport's rules.
    /// </summary>
    static void ValidateProfile(Profile p)
    {
        if (p.Version != 1 || p.Serial is null || p.Tcp is null || p.Transport is not ("RTU" or "TCP") || p.AddressBase is not 0 and not 1 || !ValueCodec.Formats.Contains(p.Format) || !new[] { "ABCD", "BADC", "CDAB", "DCBA" }.Contains(p.Order) || !double.IsFinite(p.Scale) || !double.IsFinite(p.Offset) || p.PollMs is < 50 or > 3_600_000) throw new ArgumentException("Unsupported profile format or values.");
        if (p.Transport == "TCP") p.Tcp.Validate(); else p.Serial.Validate();
        Protocol.Read(p.Unit, p.Function, p.Address, p.Quantity, p.Transport == "TCP");
    }
    void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The profile is captured and validated before the dialog opens, so invalid fields are
            // reported without asking for a file name.
            var profile = CaptureProfile();
            var dialog = new SaveFileDialog { Filter = Localizer.TranslateText("Modrelix profile (*.json)|*.json"), FileName = "Modrelix-profile.json" };
            if (dialog.ShowDialog(this) == true) { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true })); Status("Profile saved."); }
        }
        catch (Exception exception) { Status(exception.Message, true); }
    }
    /// <summary>
    /// Refuses to load while connected, busy or scanning. Files over 256 KB are rejected before
    /// reading, JSON nesting is limited to 16 levels, and validation runs before any field changes,
    /// so a bad file leaves the window untouched. Ports are refreshed before ApplySerial so the
    /// saved port can be matched. Nothing connects automatically.
    /// </summary>
    async void LoadProfile_Click(object sender, RoutedEventArgs e)
    {
        if (client is not null || busy || scanning is not null) { Status("Disconnect and stop discovery before opening a profile.", true); return; }
        try
        {
            var dialog = new OpenFileDialog { Filter = Localizer.TranslateText("Modbus profile (*.json)|*.json") };
            if (dialog.ShowDialog(this) != true) return;
            busy = true; UpdateControls();
            if (new FileInfo(dialog.FileName).Length > 256L * 1024L) throw new ArgumentException("Profile files must not exceed 256 KB.");
            var raw = File.ReadAllText(dialog.FileName);
            var p = JsonSerializer.Deserialize<Profile>(raw, new JsonSerializerOptions { MaxDepth = 16 }) ?? throw new ArgumentException("Empty profile."); ValidateProfile(p);
            await RefreshPorts();
            TransportBox.SelectedIndex = p.Transport == "TCP" ? 1 : 0; ApplyTransport(); ApplyTcp(p.Tcp);
            ApplySerial(p.Serial); AddressBase.SelectedIndex = p.AddressBase; UnitBox.Text = p.Unit.ToString(); WriteUnit.Text = p.Unit.ToString();
            // Reverse of ReadFc's index map; the displayed address adds the profile's base to the
            // stored protocol address.
            ReadFunction.SelectedIndex = Array.IndexOf(new[] { 3, 4, 1, 2 }, p.Function); AddressBox.Text = (p.Address + p.AddressBase).ToString(); QuantityBox.Text = p.Quantity.ToString();
            ScaleBox.Text = p.Scale.ToString(CultureInfo.InvariantCulture); OffsetBox.Text = p.Offset.ToString(CultureInfo.InvariantCulture); FormatBox.SelectedItem = p.Format; OrderBox.SelectedItem = p.Order; PollBox.Text = p.PollMs.ToString(); RenderRows();
            Status(p.Transport == "TCP" || ports.Any(x => x.Port == p.Serial.Port) ? "Profile loaded. No connection is opened automatically." : "Profile loaded. The saved COM port is unavailable; check the selected port.");
        }
        catch (Exception exception) { Status("Loading profile: " + exception.Message, true); }
        finally { busy = false; UpdateControls(); }
    }
    /// <summary>
    /// Needs rows from a read. It re-renders first, so the file matches the current format, scale
    /// and offset. Each row carries the snapshot of the last successful read (time, mode, port,
    /// unit, function). Cells are joined with ';' after passing through CsvSafety.Cell, and the
    /// file is written as UTF-8 with a byte-order mark.
    /// </summary>
    void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (rows.Count == 0) { Status("Read registers before exporting.", true); return; }
            RenderRows();
            var dialog = new SaveFileDialog { Filter = Localizer.TranslateText("CSV (*.csv)|*.csv"), FileName = $"modbus-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
            if (dialog.ShowDialog(this) != true) return;
            var lines = new List<string> { "timestamp;mode;port;unit;function;protocol_address;display_address;reference;value;raw_hex;format;order;scale;offset" };
            lines.AddRange(rows.Select(r => string.Join(";", new object?[] { lastRead?.ToString("O"), lastDemo ? "DEMO" : lastTransport, lastPort, lastUnit, lastFunction, r.RawAddress, r.Address, r.Reference, r.Value, r.Hex, r.Type, OrderBox.SelectedItem, ScaleBox.Text, OffsetBox.Text }.Select(CsvSafety.Cell))));
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true)); Status("CSV saved with connection details and reading timestamp.");
        }
        catch (Exception exception) { Status(exception.Message, true); }
    }
    void ExportLog_Click(object sender, RoutedEventArgs e)
    {
        // Saves the queued log lines (at most 2000) as UTF-8 with a byte-order mark.
        try { var d = new SaveFileDialog { Filter = Localizer.TranslateText("Text (*.txt)|*.txt"), FileName = $"modbus-traffic-{DateTime.Now:yyyyMMdd-HHmmss}.txt" }; if (d.ShowDialog(this) == true) File.WriteAllLines(d.FileName, log, new UTF8Encoding(true)); }
        catch (Exception exception) { Status(exception.Message, true); }
    }
    void ClearLog_Click(object sender, RoutedEventArgs e) { log.Clear(); TrafficLog.Clear(); }
    /// <summary>
    /// Closing is refused while any operation runs. Poll and scan are cancelled, and the user must
    /// close again once they finish. After that, closed stops refreshes and logging, the language
    /// handler is removed, and the connection is released.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (busy || polling is not null || scanning is not null) { polling?.Cancel(); scanning?.Cancel(); e.Cancel = true; Status("Stopping the current operation. Close the window again once it has finished."); return; }
        closed = true; Localizer.Changed -= RefreshLanguage; portTimer.Stop(); client?.Dispose();
    }

    /// <summary>
    /// Used by the self-test; the failure text becomes the exception message written to the result
    /// file.
    /// </summary>
    internal static void Require(bool condition, string text)
    {
        if (!condition) throw new Exception(text);
    }
    /// <summary>
    /// Renders the whole window at 96 DPI into a PNG. The size is the content's actual size plus
    /// its margins, rounded up to whole pixels.
    /// </summary>
    void CaptureVisual(string target)
    {
        var content = (FrameworkElement)Content;
        var width = (int)Math.Ceiling(content.ActualWidth + content.Margin.Left + content.Margin.Right);
        var height = (int)Math.Ceiling(content.ActualHeight + content.Margin.Top + content.Margin.Bottom);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(target);
        encoder.Save(stream);
    }
}
