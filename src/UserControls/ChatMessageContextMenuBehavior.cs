/*
 * Hooks a message row's right-button release and hands its bound message to the shared popup
 * service, which decides whether anything opens.
 */
using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// 聊天消息行右键气泡菜单。
    /// </summary>
    public static class ChatMessageContextMenuBehavior
    {
        public static void Attach(UserControl control)
        {
            control.PreviewMouseRightButtonUp += OnPreviewMouseRightButtonUp;
        }

        private static void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: Message message } target)
            {
                return;
            }

            // Marking the release handled keeps handlers further along the route from also acting
            // on it; rows whose DataContext is not a Message fall through untouched.
            e.Handled = true;
            ChatMessageContextMenuService.Show(message, target);
        }
    }
}
