/*
 * Hosts the timeline control in its own window. The constructor passes the control this owner
 * window and the header data, and maps the control's back request to Close. ShowOwned opens an
 * owned, modeless instance.
 */
using System.Windows;
using System.Windows.Media;

namespace PigeonChat.Views
{
    /// <summary>
    /// 朋友圈独立窗口（从聊天列表「朋友圈」菜单打开）。
    /// </summary>
    public partial class MomentsWindow : BaseWindow
    {
        public MomentsWindow(string myNickname = null, ImageSource headerAvatar = null, string avatarFileName = null)
        {
            InitializeComponent();
            Timeline.AttachOwner(this);
            Timeline.ConfigureHeader(myNickname, headerAvatar, avatarFileName);
            Timeline.BackRequested += Close;
            Loaded += MomentsWindow_Loaded;
        }

        private async void MomentsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaching the handler keeps activation to the first Loaded event only.
            Loaded -= MomentsWindow_Loaded;
            await Timeline.ActivateAsync();
        }

        public static void ShowOwned(
            Window owner,
            string myNickname = null,
            ImageSource headerAvatar = null,
            string avatarFileName = null)
        {
            var win = new MomentsWindow(myNickname, headerAvatar, avatarFileName) { Owner = owner };
            win.Show();
        }
    }
}
