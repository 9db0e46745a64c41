using System.Reflection;
using System.Runtime.Loader;
using PigeonChat.Infrastructure;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The message-alert switch that ImMessagePromptService reads before any tone or toast. Each
/// ProgramRun is a fresh copy of PigeonChat.dll (its statics start unloaded, as in a new process)
/// against the settings file in the test folder that TestEnvironment set up.
/// </summary>
[Collection("LocalServers")]
public sealed class AppNotificationSettingsTests : IDisposable
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PigeonChat", "app-notifications.json");

    public AppNotificationSettingsTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.Delete(StorePath);
    }

    public void Dispose() => File.Delete(StorePath);

    [Fact]
    public void TurningAlertsOff_IsSaved_AndStaysOffAfterRestart()
    {
        using (var run = new ProgramRun())
        {
            Assert.True(run.AppToneOpen);
            run.SetAppToneOpen(false);
            Assert.False(run.AppToneOpen);
        }

        using (var restarted = new ProgramRun())
            Assert.False(restarted.AppToneOpen);
    }

    [Fact]
    public void StoredValue_IsReadInEitherCase_AndAnUnusableFileKeepsAlertsOn()
    {
        var cases = new (string Json, bool Expected)[]
        {
            ("{not json", true),
            ("{\"AppToneOpen\":1}", true),
            ("{\"appToneOpen\":false}", false),
            ("{\"AppToneOpen\":\"False\"}", false),
            // PascalCase wins over camelCase; an unparsable PascalCase string falls to camelCase.
            ("{\"AppToneOpen\":true,\"appToneOpen\":false}", true),
            ("{\"AppToneOpen\":\"off\",\"appToneOpen\":false}", false),
        };
        foreach (var (json, expected) in cases)
        {
            File.WriteAllText(StorePath, json);
            using var run = new ProgramRun();
            Assert.True(expected == run.AppToneOpen, json);
        }

        // Turning alerts back on rewrites the file in the PascalCase form.
        File.WriteAllText(StorePath, "{\"appToneOpen\":false}");
        using (var run = new ProgramRun())
            run.SetAppToneOpen(true);
        Assert.Equal("{\"AppToneOpen\":true}", File.ReadAllText(StorePath));
    }

    /// <summary>One start of the program's notification settings in its own copy of PigeonChat.dll.</summary>
    private sealed class ProgramRun : IDisposable
    {
        private readonly AssemblyLoadContext _context = new("pigeonchat-run", isCollectible: true);
        private readonly Type _settings;

        public ProgramRun() =>
            _settings = _context.LoadFromAssemblyPath(typeof(AppNotificationSettings).Assembly.Location)
                .GetType(typeof(AppNotificationSettings).FullName!, true)!;

        public bool AppToneOpen => (bool)_settings.GetProperty("AppToneOpen")!.GetValue(null)!;

        public void SetAppToneOpen(bool value)
        {
            try
            {
                _settings.GetMethod("SetAppToneOpen")!.Invoke(null, new object[] { value });
            }
            catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException)
            {
                // Turning alerts off ends by closing open toasts (MessageToastHost), which needs WPF;
                // WPF is absent on Linux, and the switch was saved before that step.
            }
        }

        public void Dispose() => _context.Unload();
    }
}
