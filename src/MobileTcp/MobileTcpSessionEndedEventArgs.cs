/*
 * Describes why a mobile TCP session ended, with an optional numeric code and detail text.
 */
namespace PigeonChat.MobileTcp;

public sealed class MobileTcpSessionEndedEventArgs(
    MobileTcpSessionEndReason reason,
    int? code,
    string? detail)
{
    public MobileTcpSessionEndReason Reason { get; } = reason;
    public int? Code { get; } = code;
    public string? Detail { get; } = detail;
}
