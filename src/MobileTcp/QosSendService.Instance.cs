namespace PigeonChat.MobileTcp;

public sealed partial class QosSendService
{
    /// <summary>The app's daemon: resends go through the login service's current connection.</summary>
    public static QosSendService Instance { get; } = new QosSendService(
        () => MobileTcpDebugLoginService.Instance.Client,
        TimeSpan.FromMilliseconds(CheckIntervalMs),
        MaxResendCount);
}
