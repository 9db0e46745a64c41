/*
 * Holds one process-wide TCP connection to the legacy chat server and sends each Chat message over
 * it as UTF-8 JSON, with no length prefix or delimiter. GetClient creates and connects the client
 * lazily. GetStream has to run before Register or SendMessage, because Send writes to the stream
 * field and only GetStream sets it. A failed connect or send shows an alert, and confirming that
 * alert shuts the application down.
 */
using System.Net.Sockets;
using System.Text;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.Infrastructure;
using PigeonChat.Models;
using PigeonChat.Views;

namespace PigeonChat.Utils;

public static class SocketUtil
{
    /// <summary>
    /// Set once by GetClient and reused by every later call.
    /// </summary>
    private static TcpClient? _client;
    private static NetworkStream? _stream;

    /// <summary>
    /// 获取本次聊天专用socket
    /// </summary>
    public static TcpClient? GetClient()
    {
        if (_client is not null)
            return _client;
        try
        {
            // Assigned before Connect, so a client whose connect threw is still stored and
            // returned by this and later calls.
            _client = new();
            _client.Connect(AppSettings.LegacyServerHost, AppSettings.LegacyChatPort);
        }
        catch (Exception)
        {
            // Modal alert; its confirmation handler shuts the application down.
            var alertWindow = new AlertWindow(0);
            alertWindow.ConfirmationButtonClicked += (_, _) => { Application.Current.Shutdown(); };
            alertWindow.ShowDialog(L10n.S("Error_ChatServerConnection"));
        }

        return _client;
    }

    /// <summary>
    /// 获取socket数据流
    /// </summary>
    public static NetworkStream? GetStream()
    {
        // Each call refreshes the shared field that Send writes to.
        _stream = GetClient()?.GetStream();
        return _stream;
    }

    /// <summary>
    /// SOCKET：注册
    /// </summary>
    /// <param name="userId"></param>
    public static void Register(int userId)
    {
        // Type 0 with only UserId set is the registration message.
        Send(new Chat()
        {
            UserId = userId,
            Type = 0
        });
    }

    /// <summary>
    /// SOCKET：发送消息
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="friendId"></param>
    /// <param name="content"></param>
    /// <param name="type"></param>
    /// <param name="sendTime"></param>
    public static void SendMessage(int userId, int friendId, string content, MessageType type, string sendTime)
    {
        // Type carries the integer value of the MessageType, and sendTime is passed through
        // unchanged.
        Send(new Chat()
        {
            UserId = userId,
            FriendId = friendId,
            Content = content,
            Type = (int)type,
            SendTime = sendTime
        });
    }

    /// <summary>
    /// SOCKET发送消息
    /// </summary>
    private static void Send(Chat message)
    {
        try
        {
            // Serialization runs inside the try, so its exceptions lead to the same shutdown alert
            // as write failures.
            var messageByte = Encoding.UTF8
                .GetBytes(AppJson.Serialize(message));
            _stream!.Write(messageByte, 0, messageByte.Length);
        }
        catch (Exception)
        {
            // Both the stream and the client are closed before the alert is shown.
            _stream!.Close();
            _client!.Close();
            var alertWindow = new AlertWindow(0);
            alertWindow.ConfirmationButtonClicked += (_, _) => { Application.Current.Shutdown(); };
            alertWindow.ShowDialog(L10n.S("Error_ChatServerFault"));
        }
    }
}
