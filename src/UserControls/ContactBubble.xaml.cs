/*
 * Shows a shared contact or group card inside a chat as a received-message bubble, bound to a
 * `Message` through its `DataContext`. Each time a new message is bound, it starts an avatar load
 * and reapplies the bubble background. The load goes through the group path or the user path,
 * chosen by `ContactCardType`. A click hands the card to the hosting `MainWindow`: it opens a
 * join-group flow for groups and a profile for users. It passes along whatever avatar image has
 * loaded so far.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PigeonChat.Localization;
using PigeonChat.Models;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;
using PigeonChat.Themes;
using PigeonChat.Views;

namespace PigeonChat.UserControls;

public partial class ContactBubble : UserControl
{
    public ContactBubble()
    {
        InitializeComponent();
        // Rebinding reloads the avatar, so a bubble that gets a different message shows that
        // message's card.
        DataContextChanged += ContactBubble_DataContextChanged;
        // The background is set on load as well as on every `DataContext` change.
        Loaded += (_, _) => ApplyChrome();
    }

    private void ContactBubble_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        LoadAvatar();
        ApplyChrome();
    }

    private void ApplyChrome()
    {
        ThemeBrushes.Set(RootBorder, Border.BackgroundProperty, "WeChat.BubbleReceiveBrush");
    }

    /// <summary>联系人卡片头像仅经 <see cref="ImAvatarUiHelper"/> 加载。</summary>
    private void LoadAvatar()
    {
        if (DataContext is not Message message)
            return;

        // A null uid is passed to the loaders as an empty string.
        var uid = message.ContactCardUid ?? string.Empty;
        var nick = message.ContactCardNickName;
        var card = message.ContactCardAvatar;

        void Apply(ImageSource? source)
        {
            // `Apply` may be called from any thread, and `Invoke` runs the image assignment on
            // this control's UI thread.
            _ = Dispatcher.Invoke(() => AvatarImage.Source = source);
        }

        // Any card type other than `TypeGroup` goes through the user avatar loader.
        if (message.ContactCardType == ContactMeta.TypeGroup)
        {
            ImAvatarUiHelper.StartLoadGroupAvatar(Apply, uid, card, nick, Dispatcher);
            return;
        }

        ImAvatarUiHelper.StartLoadUserAvatar(Apply, uid, card, nick, Dispatcher);
    }

    private void RootBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not Message message)
            return;

        // A profile can only open inside `MainWindow`, and any other host gets an alert instead.
        if (Window.GetWindow(this) is not MainWindow mainWindow)
        {
            new AlertWindow(0).ShowDialog(L10n.S("Bubble_ContactProfileOpenFailed"), null);
            return;
        }

        e.Handled = true;

        if (message.ContactCardType == ContactMeta.TypeGroup)
        {
            if (string.IsNullOrWhiteSpace(message.ContactCardUid))
            {
                new AlertWindow(0).ShowDialog(L10n.S("Bubble_ContactOpenFailed"), null);
                return;
            }

            // `AvatarImage.Source` may still be null here if the avatar load has not finished.
            mainWindow.OpenJoinGroupFromContactCard(
                message.ContactCardUid,
                message.SenderId,
                message.Username,
                message.ContactCardNickName,
                message.ContactCardAvatar,
                AvatarImage.Source);
            return;
        }

        if (string.IsNullOrWhiteSpace(message.ContactCardUid))
        {
            new AlertWindow(0).ShowDialog(L10n.S("Bubble_ContactOpenFailed"), null);
            return;
        }

        mainWindow.OpenProfileFromContactCard(
            message.ContactCardUid,
            message.ContactCardNickName,
            AvatarImage.Source);
    }
}
