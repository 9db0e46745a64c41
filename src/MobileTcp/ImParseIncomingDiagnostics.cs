/*
 * Writes one log line, through MobileTcpDebugLoginService's static logger, for an incoming friend
 * or group message that parsing discarded.
 */
namespace PigeonChat.MobileTcp;

internal static class ImParseIncomingDiagnostics
{
    public static void LogFriendDrop(Protocal protocal, string reason, int? messageType = null, string? detail = null)
    {
        LogDrop("friend", protocal, reason, messageType, detail);
    }

    public static void LogGroupDrop(Protocal protocal, string reason, int? messageType = null, string? detail = null)
    {
        LogDrop("group", protocal, reason, messageType, detail);
    }

    private static void LogDrop(string channel, Protocal protocal, string reason, int? messageType, string? detail)
    {
        // A null or empty fingerprint is logged as "?" so the fp field never appears blank.
        string fp = string.IsNullOrEmpty(protocal.FingerPrint) ? "?" : protocal.FingerPrint;
        // Each optional part carries its own leading comma, so a missing type or blank detail
        // leaves no empty field; messageType 3 adds ", ty=3".
        string ty = messageType.HasValue ? $", ty={messageType.Value}" : string.Empty;
        string extra = string.IsNullOrWhiteSpace(detail) ? string.Empty : $", {detail}";
        MobileTcpDebugLoginService.LogStatic(
            $"parse {channel} drop: {reason}{ty}, typeu={protocal.Typeu}, from={protocal.From}, to={protocal.To}, fp={fp}{extra}");
    }
}
