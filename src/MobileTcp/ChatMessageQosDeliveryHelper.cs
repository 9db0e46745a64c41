/*
 * Turns QoS outcomes into stored send statuses and UI notifications, keyed by message fingerprint.
 * Each path writes to the local database first and then raises SendStatusChanged. The write is
 * skipped when DatabaseKeyManager is not initialized, and a failed write is logged, but the event
 * is raised either way. An acknowledgement also stores the ack server time as the message date.
 */
using PigeonChat.LocalDb;
using PigeonChat.Models;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// QoS 应答（got 带 fp）与送达丢失（Lost）统一落库并回调 UI
/// </summary>
public static class ChatMessageQosDeliveryHelper
{
    /// <summary>
    /// The arguments are the message fingerprint and the new ChatMessageSendStatus value.
    /// </summary>
    public static event Action<string, int> SendStatusChanged;

    public static void ApplyBeReceived(string fingerPrint, long sm)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return;

        // An sm of zero or less means no server time came with the ack, so ServerClock.NowMs() is
        // used.
        long ackServerTime = sm > 0 ? sm : ServerClock.NowMs();
        UpdateLocalBeReceived(fingerPrint, ackServerTime);
        Raise(fingerPrint, ChatMessageSendStatus.BeReceived);
    }

    public static void ApplySendFailed(string fingerPrint)
    {
        if (string.IsNullOrWhiteSpace(fingerPrint))
            return;

        UpdateLocal(fingerPrint, ChatMessageSendStatus.SendFailed);
        Raise(fingerPrint, ChatMessageSendStatus.SendFailed);
    }

    public static void ApplyLost(IReadOnlyList<Protocal> lostMessages)
    {
        if (lostMessages.Count == 0)
            return;

        foreach (var message in lostMessages)
        {
            var fingerPrint = message.FingerPrint;
            if (string.IsNullOrWhiteSpace(fingerPrint))
                continue;

            // Lost add-friend request, agree and reject packets are logged only. No message status
            // changes for them.
            if (IsControlTypeu(message.Typeu))
            {
                MobileTcpDebugLoginService.LogStatic(
                    $"qos lost control ignored for ui fp={fingerPrint}, typeu={message.Typeu}.");
                continue;
            }

            UpdateLocal(fingerPrint, ChatMessageSendStatus.SendFailed);
            Raise(fingerPrint, ChatMessageSendStatus.SendFailed);
            MobileTcpDebugLoginService.LogStatic(
                $"qos delivery failed fp={fingerPrint}, typeu={message.Typeu}.");
        }
    }

    private static void UpdateLocalBeReceived(string fingerPrint, long ackServerTime)
    {
        if (!DatabaseKeyManager.IsInitialized)
            return;

        try
        {
            LocalDbService.TryUpdateOutgoingSendStatusAndDate(
                MobileTcpDebugLoginSettings.LoginUserId,
                fingerPrint,
                ChatMessageSendStatus.BeReceived,
                ackServerTime);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"qos update sendStatus+date failed fp={fingerPrint}, date={ackServerTime}, err={ex.Message}.");
        }
    }

    private static void UpdateLocal(string fingerPrint, int sendStatus)
    {
        if (!DatabaseKeyManager.IsInitialized)
            return;

        try
        {
            LocalDbService.TryUpdateOutgoingSendStatus(
                MobileTcpDebugLoginSettings.LoginUserId,
                fingerPrint,
                sendStatus);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"qos update sendStatus failed fp={fingerPrint}, status={sendStatus}, err={ex.Message}.");
        }
    }

    private static void Raise(string fingerPrint, int sendStatus)
    {
        try
        {
            // Handler exceptions are logged so they never reach the QoS caller. Because this is a
            // multicast invoke, a throwing handler still stops the handlers after it.
            SendStatusChanged?.Invoke(fingerPrint, sendStatus);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("qos SendStatusChanged handler error: " + ex.Message);
        }
    }

    private static bool IsControlTypeu(int typeu)
    {
        return typeu == UserProtocalsType.Mt05OfAddFriendRequestAToServer
            || typeu == UserProtocalsType.Mt08OfProcessAddFriendReqBToServerAgree
            || typeu == UserProtocalsType.Mt09OfProcessAddFriendReqBToServerReject;
    }
}
