using System.Windows;

namespace PigeonChat.Services;

/// <summary>
/// MainWindow 暴露给 SessionLifecycleCoordinator 的最小契约："退出登录 / 返回登录页 / 关闭主窗口" 三件事。
/// </summary>
public interface ISessionLifecycleHost
{
    /// <summary>
    /// May be null, so check it before using it as a dialog owner.
    /// </summary>
    Window? OwnerWindow { get; }

    /// <summary>显示 <see cref="Views.Login"/> 并关闭当前 Owner（MainWindow）；ShutdownMode 由调用方决定。</summary>
    void ShowLoginAndClose();
}
