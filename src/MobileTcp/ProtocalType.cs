/*
 * Numeric protocol command codes split by direction. Client holds codes 0–5 and Server holds codes
 * 50–54, so the two ranges never overlap and a code alone shows which side sent it.
 */
namespace PigeonChat.MobileTcp;

/// <summary>对齐 cl.rs.protocol.ProtocalType，客户端 → 服务端 / 服务端 → 客户端 指令。</summary>
public static class ProtocalType
{
    public static class Client
    {
        public const int Login = 0;
        public const int KeepAlive = 1;
        public const int CommonData = 2;
        public const int Logout = 3;
        public const int Received = 4;
        public const int Echo = 5;
    }

    public static class Server
    {
        public const int LoginResponse = 50;
        public const int KeepAliveResponse = 51;
        public const int ErrorResponse = 52;
        public const int EchoResponse = 53;
        public const int Kickout = 54;
    }
}
