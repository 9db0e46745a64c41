/*
 * Checks that the theme colour keys the code looks up exist in both colour dictionaries, and that
 * every image and dictionary loaded by pack URI is compiled into PigeonChat.dll. Both tests find
 * the source tree from the test output folder and pull names out of source files with regular
 * expressions. The dictionary paths come from the pack URIs in AppThemeSettings.cs, so both tests
 * follow that file.
 */
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PigeonChat.Themes;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// The colour dictionaries and images the program loads by pack URI: the theme XAML is read as XML
/// from src/ (WPF does not run here), the built-in resources from PigeonChat.dll's .g.resources.
/// </summary>
public sealed class ThemeResourceTests
{
    /// <summary>
    /// Resolved once, when the class is first used, and shared by both tests and the path helper.
    /// </summary>
    private static readonly string Src = FindSrc();

    [Fact]
    public void BothColourDictionaries_HoldEveryKeyTheCodeLooksUp()
    {
        // Keys are the literal string constants of ThemeBrushes, plus any WeChat. or Moments. name
        // in a .cs or .xaml file. In code it must be the first quoted argument of FindBrush,
        // FindResource or ThemeBrushes.Set before a semicolon; in XAML it follows DynamicResource
        // or StaticResource.
        var keys = typeof(ThemeBrushes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral)
            .Select(f => (string)f.GetRawConstantValue()!)
            .Concat(Directory.EnumerateFiles(Src, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f),
                    @"(?:(?:FindBrush|FindResource|ThemeBrushes\.Set)\([^;""]*""|(?:Dynamic|Static)Resource )((?:WeChat|Moments)\.[\w.]+)")
                .Select(m => m.Groups[1].Value)))
            .ToHashSet();
        // Fails if the scan stops matching, so the dictionary checks can't pass on an empty key
        // set.
        Assert.Contains("Moments.TitleOnList", keys);

        var dictionaries = ThemeDictionaryPaths();
        // AppThemeSettings must name exactly two dictionary pack URIs.
        Assert.Equal(2, dictionaries.Count);
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        foreach (var path in dictionaries)
        {
            // Only x:Key attributes on the root's direct children count; an element without one
            // adds null.
            var defined = XDocument.Load(Path.Combine(Src, path + ".xaml")).Root!.Elements()
                .Select(e => (string?)e.Attribute(x + "Key")).ToHashSet();
            Assert.All(keys, key => Assert.True(defined.Contains(key), $"{path}.xaml lacks {key}"));
        }
    }

    [Fact]
    public void PackUriResources_AreBuiltIn()
    {
        // Icon names come from quoted file_type_*.png literals in ImFileIconHelper.cs.
        var wanted = Regex.Matches(File.ReadAllText(Path.Combine(Src, "MobileTcp", "ImFileIconHelper.cs")),
                @"""(file_type_\w+\.png)""")
            .Select(m => "images/filetypes/" + m.Groups[1].Value)
            .Append("images/nohead.jpg")
            .Concat(ThemeDictionaryPaths().Select(p => p.ToLowerInvariant() + ".baml"))
            .ToHashSet();
        // Guards the icon regex the same way the key check guards the key scan.
        Assert.Contains("images/filetypes/file_type_unknow.png", wanted);

        var program = typeof(ThemeBrushes).Assembly;
        using var reader = new ResourceReader(program.GetManifestResourceStream("PigeonChat.g.resources")!);
        var builtIn = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToHashSet();
        Assert.All(wanted, name => Assert.True(builtIn.Contains(name), $"{name} is not built in"));
    }

    /// <summary>The dictionaries' paths under src/, from the pack URIs AppThemeSettings swaps in.</summary>
    private static List<string> ThemeDictionaryPaths() =>
        Regex.Matches(File.ReadAllText(Path.Combine(Src, "Themes", "AppThemeSettings.cs")),
                @"""pack://application:,,,/([^""]+)\.xaml""")
            .Select(m => m.Groups[1].Value).ToList();

    private static string FindSrc()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders until one holds src/PigeonChat.csproj.
        while (!File.Exists(Path.Combine(dir!.FullName, "src", "PigeonChat.csproj")))
        {
            dir = dir.Parent;
        }

        return Path.Combine(dir.FullName, "src");
    }
}
