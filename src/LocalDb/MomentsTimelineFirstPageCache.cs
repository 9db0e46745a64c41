/*
 * Stores the first page of the moments timeline per account in a file, so it can be shown before
 * the network responds. Save serializes the items and next cursor to JSON, protects the bytes with
 * Windows DPAPI for the current user, and writes them with a text prefix to a .bin file. Load
 * reverses this. When Load finds an older plain .json file, it reads it and rewrites it in the
 * protected form. Load, Save and Clear catch their own errors and log them, so a bad cache only
 * means starting without cached items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.LocalDb
{
    /// <summary>
    /// Local protected cache for the first moments timeline page, enabling instant cold-start.
    /// </summary>
    public static class MomentsTimelineFirstPageCache
    {
        /// <summary>
        /// This is what Load returns. NextCursorPostId is either null or positive, because both
        /// Load and Save turn zero and negative cursors into null.
        /// </summary>
        public sealed class Snapshot
        {
            public List<MomentItem> Items { get; init; } = new();

            public long? NextCursorPostId { get; init; }

            public bool HasItems => Items.Count > 0;
        }

        /// <summary>
        /// Marks a DPAPI-protected payload. The file holds this prefix followed by the Base64 of
        /// the protected bytes, which lets TryDecodePayload tell it apart from plain JSON.
        /// </summary>
        private const string ProtectedPrefix = "PCMTL1:";

        public static Snapshot? Load(string uid)
        {
            try
            {
                string path = GetCachePath(uid);
                // The protected .bin file is preferred. The plain .json file is read only when no
                // .bin file exists.
                if (!File.Exists(path))
                {
                    string legacyPath = GetLegacyPlainCachePath(uid);
                    if (!File.Exists(legacyPath))
                    {
                        return null;
                    }

                    path = legacyPath;
                }

                string stored = File.ReadAllText(path);
                if (!TryDecodePayload(stored, out string? json, out bool wasPlaintext) || string.IsNullOrWhiteSpace(json))
                {
                    // A blank or unrecognized payload is deleted so it is not retried at every
                    // start. When the path is the .bin file, TryDelete also removes any .json
                    // beside it. Exceptions from Base64 or DPAPI decoding skip this step and reach
                    // the catch, which leaves the file in place.
                    TryDelete(path);
                    return null;
                }

                var dto = AppJson.Deserialize<SnapshotDto>(json!);
                if (dto.Items == null)
                {
                    return null;
                }

                // Transparent migration: re-save legacy plaintext cache as protected blob.
                if (wasPlaintext)
                {
                    // Save always writes to the .bin path, so after this migration the plain file
                    // is gone and the next Load takes the protected branch. A .bin file that held
                    // plain JSON is rewritten the same way.
                    Save(uid, dto.Items, dto.NextCursorPostId);
                    TryDelete(GetLegacyPlainCachePath(uid));
                }

                long? next = dto.NextCursorPostId;
                if (next.HasValue && next.Value <= 0L)
                {
                    next = null;
                }

                return new Snapshot
                {
                    Items = dto.Items,
                    NextCursorPostId = next
                };
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("moments timeline cache load failed: " + ex.Message);
                return null;
            }
        }

        public static void Save(string uid, IReadOnlyList<MomentItem> items, long? nextCursorPostId)
        {
            try
            {
                string path = GetCachePath(uid);
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The items are copied into a new list. A cursor of zero or less is stored as
                // null, so 0 becomes null while 57 stays 57.
                var dto = new SnapshotDto
                {
                    Items = new List<MomentItem>(items),
                    NextCursorPostId = nextCursorPostId is > 0 ? nextCursorPostId : null
                };

                string plainJson = AppJson.Serialize(dto);
                string protectedBlob = ProtectToStorage(plainJson);
                File.WriteAllText(path, protectedBlob);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("moments timeline cache save failed: " + ex.Message);
            }
        }

        public static void Clear(string uid)
        {
            try
            {
                TryDelete(GetCachePath(uid));
                TryDelete(GetLegacyPlainCachePath(uid));
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic("moments timeline cache clear failed: " + ex.Message);
            }
        }

        private static string GetCachePath(string uid)
        {
            string dir = Path.Combine(AndroidDbPaths.GetAppDataDirectory(), "moments_timeline_cache");
            return Path.Combine(dir, "timeline_first_" + AndroidDbPaths.ShortHash(uid) + ".bin");
        }

        private static string GetLegacyPlainCachePath(string uid)
        {
            string dir = Path.Combine(AndroidDbPaths.GetAppDataDirectory(), "moments_timeline_cache");
            return Path.Combine(dir, "timeline_first_" + AndroidDbPaths.ShortHash(uid) + ".json");
        }

        private static string ProtectToStorage(string plainJson)
        {
            byte[] plain = Encoding.UTF8.GetBytes(plainJson);
            // With CurrentUser scope, only the same Windows user can unprotect the data, and
            // Unprotect must be given the same shared entropy bytes.
            byte[] protectedData = ProtectedData.Protect(plain, AppLocalCryptoEntropy.Shared, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(protectedData);
        }

        private static bool TryDecodePayload(string stored, out string? json, out bool wasPlaintext)
        {
            json = null;
            wasPlaintext = false;
            if (string.IsNullOrWhiteSpace(stored))
            {
                return false;
            }

            // Only two formats are accepted: the protected prefix, or trimmed text starting with
            // "{", which is read as legacy plain JSON. Anything else, including a blob that
            // decrypts to blank text, returns false.
            string trimmed = stored.Trim();
            if (trimmed.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            {
                string b64 = trimmed.Substring(ProtectedPrefix.Length);
                byte[] protectedData = Convert.FromBase64String(b64);
                byte[] plain = ProtectedData.Unprotect(protectedData, AppLocalCryptoEntropy.Shared, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(plain);
                return !string.IsNullOrWhiteSpace(json);
            }

            // Legacy plaintext JSON (pre-encrypt upgrade).
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                json = trimmed;
                wasPlaintext = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deleting a .bin path also deletes the .json file of the same name, so one call clears
        /// both forms. All errors are ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                string? other = null;
                if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    other = Path.ChangeExtension(path, ".json");
                }

                if (other != null && File.Exists(other))
                {
                    File.Delete(other);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Defines the shape of the stored JSON. The explicit snake_case names fix the field names
        /// on disk regardless of the C# property names.
        /// </summary>
        private sealed class SnapshotDto
        {
            [JsonPropertyName("items")]
            public List<MomentItem>? Items { get; set; }

            [JsonPropertyName("next_cursor_post_id")]
            public long? NextCursorPostId { get; set; }
        }
    }
}
