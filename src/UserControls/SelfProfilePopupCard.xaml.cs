/*
 * Shows the signed-in user's avatar, name and ID, using the login setting's id when Id is not
 * positive, and showing the id when the name is blank.
 */
using PigeonChat.MobileTcp;
using PigeonChat.Models;
using System.Windows.Media;

namespace PigeonChat.UserControls;

public partial class SelfProfilePopupCard : System.Windows.Controls.UserControl
{
    public SelfProfilePopupCard()
    {
        InitializeComponent();
    }

    public void Bind(User user, ImageSource avatar)
    {
        var userId = user.Id > 0 ? user.Id.ToString() : MobileTcpDebugLoginSettings.LoginUserId;
        PopupAvatar.Source = avatar;
        PopupName.Text = string.IsNullOrWhiteSpace(user.Name) ? userId : user.Name;
        PopupUserId.Text = "ID：" + userId;
    }
}
