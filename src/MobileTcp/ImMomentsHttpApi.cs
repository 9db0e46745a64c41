/*
 * Sends moments requests as a JSON envelope POSTed to either a read or a write controller, and
 * unpacks the replies. PostWriteAsync and PostReadAsync only choose the base URL; PostAsync builds
 * the envelope and returns the parsed top-level object. Callers then pass that object to
 * ParseBizJson, which extracts the inner business object. IsBizSuccess and GetBizMessage interpret
 * that inner object. Every failure is logged and returned as null instead of being thrown; this
 * includes cancellation, because PostAsync catches all exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

/// <summary>
/// IM 朋友圈 HTTP 封装（1009）。
/// </summary>
public static class ImMomentsHttpApi
{
    /// <summary>
    /// One shared client serves every request. A request exceeding the 45-second timeout is caught
    /// in PostAsync and ends as null.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(45)
    };

    public static Task<JsonObject?> PostWriteAsync(
        int actionId,
        string? newData,
        string token,
        CancellationToken cancellationToken = default)
    {
        return PostAsync(MobileTcpConst.HttpMomentsWriteControllerUrl, actionId, newData, token, cancellationToken);
    }

    public static Task<JsonObject?> PostReadAsync(
        int actionId,
        string? newData,
        string token,
        CancellationToken cancellationToken = default)
    {
        return PostAsync(MobileTcpConst.HttpMomentsReadControllerUrl, actionId, newData, token, cancellationToken);
    }

    public static JsonObject? ParseBizJson(JsonObject? server)
    {
        // The outer reply must carry success == true; otherwise there is no business object.
        if (server == null || server.GetBoolOrNull("success") != true)
        {
            return null;
        }

        var returnNode = server["returnValue"];
        if (returnNode == null || returnNode.IsNullOrNullKind())
        {
            return null;
        }

        try
        {
            // returnValue may be JSON text, which is parsed here, or an embedded object. A blank
            // string gives null, and a parse error is logged and gives null.
            if (returnNode.IsStringKind())
            {
                var text = returnNode.GetScalarString();
                return string.IsNullOrWhiteSpace(text) ? null : AppJson.ParseObject(text);
            }

            return returnNode.AsObjectOrNull();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"moments parse returnValue failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Code must be zero. If the business object has no "success" key, the code alone decides; if
    /// the key is present, it must also be true. For example, {"code":0} passes, but
    /// {"code":"0","success":false} fails.
    /// </summary>
    public static bool IsBizSuccess(JsonObject? biz)
    {
        if (biz == null)
        {
            return false;
        }

        if (!IsBizCodeZero(biz))
        {
            return false;
        }

        if (!biz.ContainsKey("success"))
        {
            return true;
        }

        return biz.GetBoolOrNull("success") == true;
    }

    /// <summary>朋友圈 Biz 层以 <c>code=0</c> 表示成功（与 success 字段并存）。</summary>
    public static bool IsBizCodeZero(JsonObject? biz)
    {
        // Zero is accepted either as the string "0" or as a JSON number.
        if (biz?.GetString("code") == "0")
        {
            return true;
        }

        if (biz?["code"] is JsonNode codeNode && codeNode.IsNumberKind())
        {
            return codeNode.GetValue<int>() == 0;
        }

        return false;
    }

    public static string? GetBizMessage(JsonObject? biz)
    {
        // "message" is preferred; "msg" is used only when "message" is absent.
        return biz?["message"]?.ToString() ?? biz?["msg"]?.ToString();
    }

    private static async Task<JsonObject?> PostAsync(
        string rootUrl,
        int actionId,
        string? newData,
        string token,
        CancellationToken cancellationToken)
    {
        // Null newData or token is sent as an empty string. newData is a string field, so callers
        // must serialize their payload beforehand.
        var root = new JsonObject
        {
            ["doInput"] = true,
            ["processorId"] = ImMomentsConst.ProcessorMoments,
            ["jobDispatchId"] = ImJobDispatchConst.LogicMoments,
            ["actionId"] = actionId,
            ["newData"] = newData ?? string.Empty,
            ["token"] = token ?? string.Empty,
            ["device"] = MobileTcpConst.PcDeviceType
        };

        // Trimming trailing slashes means a base URL with or without "/" yields exactly one slash
        // before rest_post.
        var url = rootUrl.TrimEnd('/') + "/rest_post";
        MobileTcpDebugLoginService.LogStatic(
            $"moments http POST action={actionId} url={url} newData={Truncate(newData, 400)}");

        try
        {
            using var content = new StringContent(
                root.ToJsonString(),
                Encoding.UTF8,
                "application/json");
            using var response = await HttpClient.PostAsync(url, content, cancellationToken);
            // The body is read before the status check so a failed response's body can be logged.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"moments http fail status={(int)response.StatusCode} body={Truncate(responseText, 400)}");
                return null;
            }

            var parsed = AppJson.ParseObject(responseText);
            MobileTcpDebugLoginService.LogStatic(
                $"moments http ok action={actionId} body={Truncate(responseText, 500)}");
            return parsed;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"moments http error action={actionId}: {ex.Message}");
            return null;
        }
    }

    private static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Text longer than max keeps its first max characters plus "...": a 450-character body
        // with max 400 logs 400 characters and the ellipsis.
        return text.Length <= max ? text : text[..max] + "...";
    }
}
