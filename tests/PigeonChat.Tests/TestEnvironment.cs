using System.Runtime.CompilerServices;

namespace PigeonChat.Tests;

/// <summary>
/// Before any test runs, the program's settings and account folders (LocalApplicationData and
/// ApplicationData, which on Linux follow XDG_DATA_HOME and XDG_CONFIG_HOME) and HOME (where .NET
/// keeps the CurrentUser certificate stores on Linux) are pointed at a fresh temporary folder, so no
/// test reads or writes the real user's files.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "pigeonchat-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers an empty path for a folder that does not exist.
        foreach (var (name, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("HOME", "home") })
        {
            var path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(name, path);
        }
    }
}
