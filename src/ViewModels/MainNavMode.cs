/*
 * Three left-bar navigation modes. Messages is 0 and therefore the enum's default.
 */
namespace PigeonChat.ViewModels;

public enum MainNavMode
{
    Messages,
    /// <summary>左栏底部「通讯录」：好友分组列表。</summary>
    Contacts,
    /// <summary>左栏「朋友圈」：同页体验中心（非互通动态流）。</summary>
    Moments,
}
