/*
 * Models the contact-card JSON carried in a message's extraInfo and turns it into preview text.
 * Parsing goes through FromJson, which returns null instead of throwing. The Resolve helpers
 * accept that null and fill in localized placeholders, so display code never has to check fields
 * itself. CreateForOutgoing builds the card for sending and supplies a default description when
 * none is given.
 */
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>名片消息体 extraInfo。</summary>
public sealed class ContactMeta
{
    /// <summary>
    /// These are the type discriminator values; the helpers below treat any value other than
    /// TypeGroup as a user card.
    /// </summary>
    public const int TypeUser = 0;
    public const int TypeGroup = 1;

    [JsonPropertyName("type")]
    public int Type { get; set; }

    [JsonPropertyName("uid")]
    public string? Uid { get; set; }

    [JsonPropertyName("nickName")]
    public string? NickName { get; set; }

    [JsonPropertyName("desc")]
    public string? Desc { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    public string ToJson() => AppJson.Serialize(this);

    public static ContactMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only text that starts with '{' after trimming is tried as JSON, so plain strings and
        // arrays return null without reaching the deserializer; any deserialization exception also
        // yields null.
        var text = json.Trim();
        if (!text.StartsWith("{", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<ContactMeta>(text);
        }
        catch
        {
            return null;
        }
    }

    public static bool TryParse(string? json, out ContactMeta? meta)
    {
        var parsed = FromJson(json);
        if (parsed is not null)
        {
            meta = parsed;
            return true;
        }

        // On failure meta is still set to an empty instance, so callers can read it without a null
        // check; only the return value signals success.
        meta = new ContactMeta();
        return false;
    }

    /// <summary>
    /// A null meta, or a blank or missing nickname, shows the localized undefined placeholder;
    /// otherwise the nickname is trimmed.
    /// </summary>
    public static string ResolveNickName(ContactMeta? meta) =>
        string.IsNullOrWhiteSpace(meta?.NickName) ? L10n.S("Preview_Undefined") : meta!.NickName!.Trim();

    public static string ResolveDesc(ContactMeta? meta)
    {
        if (meta is null)
        {
            return string.Empty;
        }

        // A non-blank Desc wins. Otherwise the text is a localized uid or group-id prefix followed
        // by the trimmed uid, with the undefined placeholder in place of a blank uid.
        if (!string.IsNullOrWhiteSpace(meta.Desc))
        {
            return meta.Desc.Trim();
        }

        var prefix = meta.Type == TypeGroup ? L10n.S("Preview_GroupIdPrefix") : L10n.S("Preview_UidPrefix");
        var uid = string.IsNullOrWhiteSpace(meta.Uid) ? L10n.S("Preview_Undefined") : meta.Uid.Trim();
        return prefix + uid;
    }

    public static string ResolveTypeText(int type) =>
        type == TypeGroup ? L10n.S("Preview_GroupCard") : L10n.S("Preview_UserCard");

    public static string BuildDefaultDesc(int type, string? uid)
    {
        var id = string.IsNullOrWhiteSpace(uid) ? L10n.S("Preview_Undefined") : uid.Trim();
        return type == TypeGroup ? L10n.F("Preview_GroupIdFormat", id) : L10n.F("Preview_UidFormat", id);
    }

    public static ContactMeta CreateForOutgoing(
        int type,
        string? uid,
        string? nickName,
        string? avatarFileName,
        string? desc = null) =>
        new()
        {
            Type = type,
            Uid = uid,
            NickName = nickName,
            Avatar = avatarFileName,
            Desc = string.IsNullOrWhiteSpace(desc) ? BuildDefaultDesc(type, uid) : desc
        };
}
