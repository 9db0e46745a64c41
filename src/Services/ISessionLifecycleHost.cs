using System.Windows;

namespace PigeonChat.Services;

/// <summary>
/// MainChatWindow 暴露给 SessionLifecycleService 的最小契约："退出登录 / 返回登录页 / 关闭主窗口" 三件事。
/// </summary>
public interface ISessionLifecycleHost
{
    /// <summary>
    /// May be null, so check it before using it as a dialog owner.
    /// </summary>
    Window? OwnerWindow { get; }

    /// <summary>显示 <see cref="Views.LoginWindow"/> 并关闭当前 Owner（MainChatWindow）；ShutdownMode 由调用方决定。</summary>
    void ShowLoginAndClose();
}
