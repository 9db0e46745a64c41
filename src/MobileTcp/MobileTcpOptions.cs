/*
 * Connection settings for the mobile TCP client: server address, TLS use and certificate leniency,
 * the frame size cap, and the connect timeout.
 */
using System;

namespace PigeonChat.MobileTcp;

public sealed class MobileTcpOptions
{
    public string Host { get; set; } = MobileTcpConst.ImServerHost;
    public int Port { get; set; } = MobileTcpConst.ImServerPort;
    public bool UseSsl { get; set; } = true;
    public bool AllowUntrustedServerCertificate { get; set; } = false;
    public int MaxFrameBodyLength { get; set; } = MobileTcpConst.TcpFrameMaxBodyLength;
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
