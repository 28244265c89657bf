/*
 * Chooses and applies the WPF application's interface language, translating English interface text
 * through embedded JSON dictionaries. Initialize validates the resources, then picks a language
 * from the installed UI culture, a saved preference file and a --language argument, each later
 * source overriding the earlier one. SetLanguage switches language at run time, raises Changed and
 * can save the choice. TranslateText tries an exact match first, then placeholder templates whose
 * captured values it translates recursively; English text passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace ModbusStudio {
public record UiLanguage(string Code, string NativeName)
{
	public override string ToString() => NativeName;
}

public static class Localizer
{
	public static readonly IReadOnlyList<UiLanguage> Languages = new UiLanguage[] { new("en", "English"), new("et", "Eesti"), new("lv", "Latviešu"), new("lt", "Lietuvių"), new("pl", "Polski"), new("fi", "Suomi"), new("nb", "Norsk bokmål"), new("sv", "Svenska") };
	private static string PreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleVo", "Modrelix", "preferences.json");
	/// <summary>
	/// One dictionary per non-English language, keyed by English source text; English needs none
	/// because untranslated text is returned as is.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<string, string>> Dictionaries = Languages.Where(l => l.Code != "en").ToDictionary(l => l.Code, l => ReadResource($"Localization.{l.Code}.json"));
	/// <summary>
	/// Maps each application resource key to the English text that ApplyResources translates for
	/// it.
	/// </summary>
	private static readonly Dictionary<string, string> Keys = ReadResource("Localization.keys.json");
	/// <summary>
	/// Every entry whose key contains {0} becomes an anchored regex where each escaped {n} turns
	/// into a lazy named group pn, so a key "Read {0} of {1}" matches "Read 3 of 10" with p0 = 3
	/// and p1 = 10.
	/// </summary>
	private static readonly Dictionary<string, (Regex Pattern, string Text)[]> Templates = Dictionaries.ToDictionary(d => d.Key, d => d.Value.Where(p => p.Key.Contains("{0}")).Select(p => (new Regex(@"\A" + Regex.Replace(Regex.Escape(p.Key), @"\\\{(\d+)}", "(?<p$1>.*?)") + @"\z", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)), p.Value)).ToArray());
	public static string Language { get; private set; } = "en";
	public static event Action? Changed;
	/// <summary>
	/// Once ValidateResources passes, every language has this same count.
	/// </summary>
	public static int TranslationCount => Dictionaries["et"].Count;
	public static string? NormalizeLanguage(string? language) {
		if (string.IsNullOrWhiteSpace(language) || language.Length > 20)
			return null;
		// Keeps only the part before the first hyphen or underscore, so "nb-NO" becomes "nb" and
		// "SV_se" becomes "sv"; blank, over-20-character or unsupported input yields null.
		var code = language.Trim().ToLowerInvariant().Split('-', '_')[0];
		if (code == "no")
			code = "nb";
		return Languages.Any(l => l.Code == code) ? code : null;
	}
	/// <summary>
	/// Throws unless each dictionary has exactly the Estonian key set, each value is non-blank with
	/// the same placeholders as its key (sorted, so order may differ), and every text in Keys has a
	/// translation.
	/// </summary>
	internal static void ValidateResources() {
		var keys = Dictionaries["et"];
		foreach (var translated in Dictionaries.Values) {
			if (!translated.Keys.ToHashSet().SetEquals(keys.Keys))
				throw new InvalidOperationException("Incomplete localization resources.");
			foreach (var item in translated) {
				var source = Regex.Matches(item.Key, @"\{\d+}").Select(m => m.Value).Order().ToArray();
				var target = Regex.Matches(item.Value, @"\{\d+}").Select(m => m.Value).Order().ToArray();
				if (!source.SequenceEqual(target) || string.IsNullOrWhiteSpace(item.Value))
					throw new InvalidOperationException("Invalid localization placeholders.");
			}
			if (Keys.Values.Any(key => !translated.ContainsKey(key)))
				throw new InvalidOperationException("Missing UI translation.");
		}
	}
	private static Dictionary<string, string> ReadResource(string name) {
		using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModbusStudio." + name) ?? throw new InvalidOperationException("Missing localization resource: " + name);
		return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? throw new InvalidOperationException("Invalid localization resource.");
	}
	public static void Initialize(string[] args) {
		ValidateResources();
		Language = NormalizeLanguage(CultureInfo.InstalledUICulture.Name) ?? "en";
		Language = ReadPreference(PreferencePath) ?? Language;
		var index = Array.IndexOf(args, "--language");
		// A --language flag with no following value, or with an unsupported one, is ignored.
		if (index >= 0 && index + 1 < args.Length && NormalizeLanguage(args[index + 1]) is var requested && requested != null)
			Language = requested;
		ApplyResources();
	}
	/// <summary>
	/// Throws for an unsupported language before any state changes; returns false only when saving
	/// was requested and the write failed.
	/// </summary>
	public static bool SetLanguage(string language, bool save = true) {
		language = NormalizeLanguage(language) ?? throw new ArgumentException("Unsupported UI language.");
		Language = language;
		ApplyResources();
		Changed?.Invoke();
		return !save || WritePreference(PreferencePath, language);
	}
	internal static string? ReadPreference(string path) {
		try {
			// Missing, oversized, unreadable or malformed files all yield null instead of an
			// exception.
			if (!File.Exists(path) || new FileInfo(path).Length > 4096)
				return null;
			var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), new JsonSerializerOptions { MaxDepth = 4 });
			return NormalizeLanguage(values?.GetValueOrDefault("language"));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}
	internal static bool WritePreference(string path, string language) {
		if (NormalizeLanguage(language) is not { } safeLanguage)
			return false;
		language = safeLanguage;
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// Writing to a uniquely named temporary file and then moving it over the target keeps
			// an interrupted write from damaging an existing preference file; the finally removes
			// the temporary file if the move did not happen.
			var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, string> { ["language"] = language }));
				File.Move(temp, path, true);
			} finally { if (File.Exists(temp)) File.Delete(temp); }
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
	}
	private static void ApplyResources() {
		// Without a running WPF application nothing is applied, including the thread culture
		// below.
		if (Application.Current == null)
			return;
		ObleVo.Updates.UpdateText.Set(Language);
		foreach (var item in Keys)
			Application.Current.Resources[item.Key] = TranslateText(item.Value);
		CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(Language switch { "et" => "et-EE", "lv" => "lv-LV", "lt" => "lt-LT", "pl" => "pl-PL", "fi" => "fi-FI", "nb" => "nb-NO", "sv" => "sv-SE", _ => "en-US" });
	}
	public static string TranslateText(string text) => Translate(text, 0);
	private static string Translate(string text, int depth) {
		// Empty or very long text, and recursion deeper than five levels, are returned
		// untranslated.
		if (Language == "en" || text.Length == 0 || text.Length > 32768 || depth > 5)
			return text;
		if (Dictionaries[Language].TryGetValue(text, out var direct))
			return direct;
		// "DEMO · " is seven characters long; it is kept and only the rest is translated.
		if (text.StartsWith("DEMO · ", StringComparison.Ordinal))
			return "DEMO · " + Translate(text[7..], depth + 1);
		foreach (var (pattern, translation) in Templates[Language]) {
			Match match;
			// A template whose match times out is skipped; the first template that matches wins.
			try { match = pattern.Match(text); }
			catch (RegexMatchTimeoutException) { continue; }
			if (match.Success)
				return Regex.Replace(translation, @"\{(\d+)}", m => Translate(match.Groups["p" + m.Groups[1].Value].Value, depth + 1));
		}
		return text;
	}
	public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult result = MessageBoxResult.None)
		=> MessageBox.Show(TranslateText(text), TranslateText(caption), button, icon, result);
	public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult result = MessageBoxResult.None)
		=> MessageBox.Show(owner, TranslateText(text), TranslateText(caption), button, icon, result);
}
}
