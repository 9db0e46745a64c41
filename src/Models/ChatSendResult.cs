/*
 * Reports the outcome of sending a chat message and is built through Ok or Fail.
 */
namespace PigeonChat.Models;

public sealed class ChatSendResult
{
    public bool Success { get; init; }
    public string? FingerPrint { get; init; }
    public string? ErrorMessage { get; init; }
    public long DateMs { get; init; }

    public static ChatSendResult Ok(string? fingerPrint = null, long dateMs = 0) =>
        new() { Success = true, FingerPrint = fingerPrint, DateMs = dateMs };

    /// <summary>
    /// A failure carries only its message, so FingerPrint stays null and DateMs stays 0.
    /// </summary>
    public static ChatSendResult Fail(string message) =>
        new() { Success = false, ErrorMessage = message };
}
