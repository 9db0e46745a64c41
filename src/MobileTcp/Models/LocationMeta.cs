/*
 * Models a location message body and derives display text and a map search link from it. FromJson
 * accepts only brace-led JSON after trimming. ResolveTitle falls back to a localized title.
 * ResolveContent prefers the stored text, then formatted coordinates. HasCoordinates treats 0,0 as
 * no position.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;

namespace PigeonChat.MobileTcp.Models;

/// <summary>IM 位置消息（`I1::`）正文 JSON，对齐 Android 端 `LocationMessageBody`。</summary>
public sealed class LocationMeta
{
    [JsonPropertyName("locationTitle")]
    public string? LocationTitle { get; set; }

    [JsonPropertyName("locationContent")]
    public string? LocationContent { get; set; }

    [JsonPropertyName("latitude")]
    public double Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double Longitude { get; set; }

    [JsonPropertyName("prewviewImgFileName")]
    public string? PreviewImgFileName { get; set; }

    public static LocationMeta? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var trimmed = json.Trim();
        if (!trimmed.StartsWith('{'))
        {
            return null;
        }

        try
        {
            return AppJson.Deserialize<LocationMeta>(trimmed);
        }
        catch
        {
            return null;
        }
    }

    public static bool TryParse(string? json, out LocationMeta meta)
    {
        var parsed = FromJson(json);
        if (parsed != null)
        {
            meta = parsed;
            return true;
        }

        meta = new LocationMeta();
        return false;
    }

    public static bool HasCoordinates(LocationMeta? meta)
    {
        // Only both axes being zero counts as missing; a point such as 0, 12.5 still has
        // coordinates.
        return meta != null && (Math.Abs(meta.Latitude) > double.Epsilon || Math.Abs(meta.Longitude) > double.Epsilon);
    }

    public static string ResolveTitle(LocationMeta? meta)
    {
        // Null meta or a blank title yields the localized default title.
        return !string.IsNullOrWhiteSpace(meta?.LocationTitle)
            ? meta.LocationTitle!.Trim()
            : L10n.S("Preview_LocationTitle");
    }

    public static string ResolveContent(LocationMeta? meta)
    {
        if (meta == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(meta.LocationContent))
        {
            return meta.LocationContent.Trim();
        }

        if (!HasCoordinates(meta))
        {
            return string.Empty;
        }

        // Invariant culture keeps a dot as the decimal separator; for example, 1.5 and 2.25 give
        // "Lat:1.5  Lng:2.25".
        return string.Format(CultureInfo.InvariantCulture, "Lat:{0}  Lng:{1}", meta.Latitude, meta.Longitude);
    }

    public static string BuildGoogleMapsUrl(double latitude, double longitude)
    {
        // Invariant formatting followed by escaping keeps the comma-separated pair as one query
        // value, so a locale with decimal commas cannot split the coordinates.
        var query = string.Format(CultureInfo.InvariantCulture, "{0},{1}", latitude, longitude);
        return "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(query);
    }

    public string ToJson() => AppJson.Serialize(this);
}
