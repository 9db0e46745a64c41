namespace PigeonChat.MobileTcp;

/// <summary>对齐 IM.job.ImJobDispatch 业务代码。</summary>
public static class ImJobDispatchConst
{
    /* logic 业务代码 */
    public const int LogicRegister = 1,
        LogicRoster = 2,
        LogicSns = 3,
        LogicMessages = 4,
        LogicDeleteFriend = 5,
        LogicProfile = 10,
        LogicMoments = 28;
}
