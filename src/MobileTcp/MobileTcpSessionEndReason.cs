/*
 * Three reasons a mobile TCP session ends, declared in this order.
 */
using System.Net.Sockets;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

public enum MobileTcpSessionEndReason
{
    Kickout,
    LoginRejected,
    InitFailed,
}
