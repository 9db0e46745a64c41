using PigeonChat.Infrastructure;

namespace PigeonChat.MobileTcp;

/// <summary>对齐 cl.action.ProtocalFactory：构造客户端发出的各类协议包。</summary>
public static class ProtocalFactory
{
    /// <summary>Packets for the server itself are addressed to "0" (MobileTcpConst.ServerUserId).</summary>
    private const string ServerUserId = "0";

    /// <summary>登录包：dataContent 为 LoginInfo 的 JSON。</summary>
    public static Protocal CreateLogin(LoginInfo loginInfo)
    {
        return new Protocal
        {
            Type = ProtocalType.Client.Login,
            DataContent = AppJson.Serialize(loginInfo),
            From = loginInfo.LoginUserId,
            To = ServerUserId
        };
    }

    /// <summary>心跳包；服务端以 KeepAliveResponse（51）应答。</summary>
    public static Protocal CreateKeepAlive(string fromUserId, int terminalType)
    {
        return new Protocal
        {
            Type = ProtocalType.Client.KeepAlive,
            DataContent = AppJson.Serialize(new { terminalType }),
            From = fromUserId,
            To = ServerUserId
        };
    }

    /// <summary>
    /// 通用数据包（type 2）。With needResponse the packet asks for a Received answer and needs a
    /// fingerprint, so a blank one is replaced by a fresh one.
    /// </summary>
    public static Protocal CreateCommonData(
        string dataContent,
        string fromUserId,
        string toUserId,
        bool needResponse,
        string? fingerPrint,
        int typeu = -1)
    {
        return new Protocal
        {
            Type = ProtocalType.Client.CommonData,
            Typeu = typeu,
            DataContent = dataContent,
            From = fromUserId,
            To = toUserId,
            QoS = needResponse,
            FingerPrint = needResponse && string.IsNullOrWhiteSpace(fingerPrint) ? Protocal.GenFingerPrint() : fingerPrint
        };
    }

    /// <summary>
    /// QoS 应答（type 4）：dataContent carries the fingerprint of the packet being acknowledged.
    /// </summary>
    public static Protocal CreateReceivedBack(string? fromUserId, string? toUserId, string? fingerPrint, bool bridge)
    {
        return new Protocal
        {
            Type = ProtocalType.Client.Received,
            DataContent = fingerPrint,
            From = fromUserId,
            To = toUserId,
            Bridge = bridge
        };
    }
}
