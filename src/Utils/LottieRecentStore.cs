/*
 * Keeps a most-recent-first list of sticker names in a per-user text file, one name per line.
 * Record reads the file, moves the name to the front, truncates to MaxRecent and writes it back,
 * all under one lock. GetRecentEntries reads the names and maps them to catalog entries. File
 * errors are swallowed, so a failed read gives an empty list and a failed write is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp;

namespace PigeonChat.Utils;

/// <summary>表情包最近使用（按登录账号隔离，最多 8 个）。</summary>
public static class LottieRecentStore
{
    public const int MaxRecent = 8;
    private static readonly object Gate = new();

    public static IReadOnlyList<LottieEntry> GetRecentEntries()
    {
        var names = LoadNames();
        if (names.Count == 0)
        {
            return Array.Empty<LottieEntry>();
        }

        // Names missing from the default catalog are dropped, so the result can be shorter than
        // the stored list.
        var byName = LottieDefaultCatalog.Entries.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        var list = new List<LottieEntry>(names.Count);
        foreach (var name in names)
        {
            if (byName.TryGetValue(name, out var entry))
            {
                list.Add(entry);
            }
        }

        return list;
    }

    public static void Record(string? lottieName)
    {
        if (string.IsNullOrWhiteSpace(lottieName))
        {
            return;
        }

        lock (Gate)
        {
            var list = LoadNamesUnlocked();
            // Removing the name and then inserting it at index 0 moves an existing name to the
            // front instead of duplicating it. For example, [a,b,c] plus b gives [b,a,c].
            list.RemoveAll(n => string.Equals(n, lottieName, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, lottieName.Trim());
            while (list.Count > MaxRecent)
            {
                list.RemoveAt(list.Count - 1);
            }

            SaveNamesUnlocked(list);
        }
    }

    private static List<string> LoadNames()
    {
        lock (Gate)
        {
            return LoadNamesUnlocked();
        }
    }

    private static List<string> LoadNamesUnlocked()
    {
        try
        {
            var path = ResolvePath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new List<string>();
            }

            // Lines are trimmed, blanks are skipped and case-insensitive duplicates are dropped
            // (the first is kept). The result is then capped at MaxRecent, even if the file holds
            // more.
            return File.ReadAllLines(path)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxRecent)
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static void SaveNamesUnlocked(List<string> names)
    {
        try
        {
            var path = ResolvePath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllLines(path, names);
        }
        catch
        {
            // 最近使用为体验项，失败静默。
        }
    }

    private static string? ResolvePath()
    {
        var uid = MobileTcpDebugLoginSettings.LoginUserId;
        // With no logged-in user there is no file, so loading yields an empty list and saving does
        // nothing.
        if (string.IsNullOrWhiteSpace(uid))
        {
            return null;
        }

        // Only letters, digits, '-' and '_' are kept, so "u.12@x" becomes "u12x". An id with none
        // of these uses "default".
        var safe = new string(uid.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        if (string.IsNullOrWhiteSpace(safe))
        {
            safe = "default";
        }

        return Path.Combine(AndroidDbPaths.GetAppDataDirectory(), $"lottie_recent_{safe}.txt");
    }
}
