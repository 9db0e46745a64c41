/*
 * Each test builds one or more ProgramRun objects, and each one loads its own copy of the program
 * assembly into a collectible load context and reaches its localization types only through
 * reflection. Because of this, saved settings and statics from one run cannot leak into the next,
 * except through the language file on disk. The constructor and Dispose clear that file and put
 * back the thread's UI cultures, since the tests change both to stand in for the Windows language.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using PigeonChat.Localization;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The language tests start the program's localization as App.OnStartup does, each time in a fresh
/// copy of PigeonChat.dll (its statics start unloaded, as in a new process), against the settings
/// file in the test folder that TestEnvironment set up.
/// </summary>
[Collection("LocalServers")]
public sealed class LocalizationTests : IDisposable
{
    /// <summary>
    /// This folder lies under TestEnvironment's temporary root, so the tests can write and delete
    /// it freely, for example to plant an unreadable file.
    /// </summary>
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PigeonChat", "app-language.json");

    /// <summary>
    /// Both cultures are captured when the test class is constructed, so Dispose can restore
    /// whatever the tests set.
    /// </summary>
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    public LocalizationTests()
    {
        // Creating the folder first keeps File.Delete from throwing when the folder does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.Delete(StorePath);
    }

    public void Dispose()
    {
        File.Delete(StorePath);
        CultureInfo.CurrentUICulture = _uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
    }

    [Fact]
    public void SwitchingLanguage_ChangesTexts_RaisesLanguageChanged_AndSurvivesRestart()
    {
        // Set before ProgramRun, because its constructor captures the UI culture as the Windows
        // language.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        using (var run = new ProgramRun())
        {
            // en-US has no table of its own, so it is expected to be reported as the neutral "en".
            Assert.Equal("en", run.CultureName);
            Assert.Equal("Cancel", run.S("Common_Cancel"));
            var raised = 0;
            run.OnLanguageChanged((_, _) => raised++);

            run.SetCulture("zh-CN");
            Assert.Equal(1, raised);
            Assert.Equal("取消", run.S("Common_Cancel"));
            Assert.Equal("zh", run.ProtocolLanguage);

            // Choosing the language already in use is neither saved again nor announced.
            run.SetCulture("zh-CN");
            Assert.Equal(1, raised);
        }

        // A new process starts again from the Windows language.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        using (var restarted = new ProgramRun())
        {
            // The Windows language is en-US again, yet zh-CN comes back, so the earlier choice was
            // read from StorePath.
            Assert.Equal("zh-CN", restarted.CultureName);
            Assert.Equal("取消", restarted.S("Common_Cancel"));
        }
    }

    [Fact]
    public void FollowingTheSystem_PicksTheWindowsLanguage_AndAnUnreadableFileIsIgnored()
    {
        File.WriteAllText(StorePath, "{not json");
        // zh-TW is expected to map to zh-CN, and the broken JSON written above must not stop
        // startup.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("zh-TW");
        using (var run = new ProgramRun())
        {
            Assert.Equal("zh-CN", run.CultureName);
        }

        File.Delete(StorePath);
        // de-DE has no table, so the run is expected to fall back to "en".
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        using (var run = new ProgramRun())
        {
            Assert.Equal("en", run.CultureName);
            Assert.Equal("Cancel", run.S("Common_Cancel"));
        }
    }

    [Fact]
    public void MissingTexts_FallBackToTheDefaultLanguage_ThenToTheKey()
    {
        using var run = new ProgramRun();
        // A language with no table of its own: every text comes from the default language.
        run.SetCulture("fr-FR");
        // The culture name keeps the requested fr-FR, while the texts and the protocol language
        // come from en.
        Assert.Equal("fr-FR", run.CultureName);
        Assert.Equal("Cancel", run.S("Common_Cancel"));
        Assert.Equal("en", run.ProtocolLanguage);
        Assert.Equal("No_Such_Key", run.S("No_Such_Key"));
    }

    [Fact]
    public void F_FillsThePlaceholders()
    {
        using var run = new ProgramRun();
        foreach (var culture in new[] { "en", "zh-CN" })
        {
            run.SetCulture(culture);
            var text = run.F("Login_StatusRequestingRetry", 2, 5);
            // \D+ accepts any words between the two numbers, so one pattern fits both the English
            // and the Chinese wording.
            Assert.Matches(@"2\D+5", text);
            Assert.DoesNotContain("{", text);
        }
    }

    /// <summary>
    /// Every key that src/ passes to L10n.S/F (or to the helpers that forward a key to them) has a
    /// text in both languages; texts read with S carry no placeholder, and texts read with F are
    /// valid format strings.
    /// </summary>
    [Fact]
    public void EveryKeyUsedInSource_HasATextInBothLanguages()
    {
        var src = FindSourceFolder();
        var uses = new Dictionary<string, string>();
        // The group m is only filled for direct L10n calls, so keys passed to the three helpers
        // are counted as F. Only string-literal keys are matched.
        var call = new Regex(@"(?:L10n\.(?<m>[SF])|SetStatus|ShowLocalized|ShowConfirm)\(\s*""(?<key>\w+)""");
        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            foreach (Match match in call.Matches(File.ReadAllText(file)))
            {
                // A key read with S anywhere must carry no placeholder.
                var kind = match.Groups["m"].Value == "S" ? "S" : "F";
                // S always overwrites and F only fills an empty slot, so a key read with S
                // anywhere stays S whatever order the files come in.
                if (kind == "S" || !uses.ContainsKey(match.Groups["key"].Value))
                    uses[match.Groups["key"].Value] = kind;
            }
        }

        // A low count means the scan missed the source folder rather than that keys are missing.
        Assert.True(uses.Count > 500, "only " + uses.Count + " keys found under " + src);
        // Every static non-public field of L10nTexts is taken as a language table, and the next
        // assert requires exactly En and ZhCn.
        var tables = typeof(L10n).Assembly.GetType("PigeonChat.Localization.L10nTexts", true)!
            .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .ToDictionary(f => f.Name, f => (IReadOnlyDictionary<string, string>)f.GetValue(null)!);
        Assert.Equal(new[] { "En", "ZhCn" }, tables.Keys.Order());
        var faults = new List<string>();
        foreach (var (language, texts) in tables)
        {
            foreach (var (key, kind) in uses)
            {
                if (!texts.TryGetValue(key, out var text))
                    faults.Add(language + " lacks " + key);
                else if (kind == "S" && text.Contains("{0"))
                    faults.Add(language + " " + key + " has a placeholder but is read with S");
                else
                    _ = string.Format(text, new object[10]);
            }
        }

        Assert.Empty(faults);
    }

    private static string FindSourceFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // This walks up from the test output folder to the first folder that contains
        // src/PigeonChat.csproj.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "PigeonChat.csproj")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "src");
    }

    /// <summary>One start of the program's localization in its own copy of PigeonChat.dll.</summary>
    private sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The context is collectible so that Dispose can unload this copy.
        /// </summary>
        private readonly AssemblyLoadContext _context = new("pigeonchat-run", isCollectible: true);
        private readonly Assembly _program;

        public ProgramRun()
        {
            // Loading the same file path into a new context gives fresh statics. The three calls
            // that follow must keep this order: capture the culture, load the settings, then
            // initialize.
            _program = _context.LoadFromAssemblyPath(typeof(L10n).Assembly.Location);
            Call("AppLanguageCatalog", "CaptureWindowsUiCulture");
            Call("AppLocalizationSettings", "EnsureLoaded");
            Call("L10n", "Initialize");
        }

        public string CultureName => ((CultureInfo)Get("Culture")).Name;

        public string ProtocolLanguage => (string)Get("ProtocolLanguage");

        public string S(string key) => (string)Call("L10n", "S", key)!;

        public string F(string key, params object[] args) => (string)Call("L10n", "F", key, args)!;

        public void SetCulture(string name) => Call("AppLocalizationSettings", "SetCultureAndNotify", name);

        /// <summary>
        /// The event is static, so it is attached with a null target.
        /// </summary>
        public void OnLanguageChanged(EventHandler handler) =>
            Type("AppLocalizationSettings").GetEvent("LanguageChanged")!.AddEventHandler(null, handler);

        public void Dispose() => _context.Unload();

        private object Get(string property) => Type("L10n").GetProperty(property)!.GetValue(null)!;

        private object? Call(string type, string method, params object?[] args) =>
            Type(type).GetMethod(method)!.Invoke(null, args);

        /// <summary>
        /// Types are looked up in the loaded copy, because the test's own typeof(L10n) refers to a
        /// different, shared copy.
        /// </summary>
        private Type Type(string name) => _program.GetType("PigeonChat.Localization." + name, true)!;
    }
}
