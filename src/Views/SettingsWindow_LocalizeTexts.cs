/*
 * Pushes the current culture into the window: flow direction from the culture's right-to-left
 * flag, and every label, nav text, button and hint from localized resource keys.
 * ApplyLocalizedTexts runs once in the constructor and again on each language change. It also
 * refreshes derived displays that hold formatted text: the app lock hint, the profile values, the
 * storage summary and the device row labels. Values that are not localized, such as the about link
 * texts and version numbers, are set here too, so all visible text is filled in one place.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Windows;
using PigeonChat.Localization;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void ApplyFlowDirection()
    {
        bool isRightToLeft = L10n.Culture.TextInfo.IsRightToLeft;
        FlowDirection = isRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The null check lets the window-level direction be applied even when SettingsPanel is not
        // available.
        if (SettingsPanel != null)
        {
            SettingsPanel.FlowDirection = FlowDirection;
        }
    }

    private void ApplyLocalizedTexts()
    {
        Title = L10n.S("Settings_Title");
        NavAccountText.Text = L10n.S("Settings_AccountStorage");
        NavLoginDevicesText.Text = L10n.S("Settings_LoginDevices");
        NavGeneralHeader.Text = L10n.S("Settings_General");
        NavLanguageText.Text = L10n.S("Settings_Language");
        NavColorModeText.Text = L10n.S("Settings_ColorMode");
        NavStorageText.Text = L10n.S("Settings_Storage");
        NavShortcutsText.Text = L10n.S("Settings_Shortcuts");
        NavNotificationsText.Text = L10n.S("Settings_Notifications");
        NavSecurityText.Text = L10n.S("Settings_Security");
        NavPluginsText.Text = L10n.S("Settings_Plugins");
        NavAboutText.Text = L10n.S("Settings_About");
        CloseSettingsButton.ToolTip = L10n.S("Settings_Close");
        LogoutButton.Content = L10n.S("Settings_Logout");
        AccountAvatarLabel.Text = L10n.S("Settings_ProfileChangeAvatar");
        RequireQrEveryLaunchTitle.Text = L10n.S("Settings_RequireQrLoginEveryLaunch");
        SecuritySectionTitle.Text = L10n.S("Settings_SecurityTitle");
        AppLockTitle.Text = L10n.S("Settings_AppLock");
        // Rewrites the hint in the new language and reapplies the enabled state, which depends on
        // Hello support and the busy flag.
        ApplyAppLockHintAndToggleState();
        AccountNicknameLabel.Text = L10n.S("Settings_ProfileNickname");
        AccountGenderLabel.Text = L10n.S("Settings_ProfileGender");
        AccountWhatsUpLabel.Text = L10n.S("Settings_ProfileWhatsUp");
        // Re-renders the not-set, no-status and gender texts in the new language.
        BindAccountProfileValues();
        LoginDevicesSectionTitle.Text = L10n.S("Settings_LoginDevices");
        LoginDevicesThisDeviceTitle.Text = L10n.S("Settings_DevicesThisDevice");
        LoginDevicesOthersTitle.Text = L10n.S("Settings_DevicesOthers");
        LoginDevicesEmptyOthersText.Text = L10n.S("Settings_DevicesNoOthers");
        TerminateAllDevicesButton.Content = L10n.S("Settings_DevicesTerminateAll");
        StorageSectionTitle.Text = L10n.S("Settings_Storage");
        StorageHintText.Text = L10n.S("Settings_StorageHint");
        FileLocationTitle.Text = L10n.S("Settings_FileLocation");
        OpenStorageFolderButton.Content = L10n.S("Settings_Open");
        ClearStorageButton.Content = L10n.S("Settings_ClearStorage");
        LanguageSectionTitle.Text = L10n.S("Settings_Language");
        LanguageHintText.Text = L10n.S("Settings_LanguageHint");
        ColorModeSectionTitle.Text = L10n.S("Settings_ColorMode");
        ColorModeHintText.Text = L10n.S("Settings_ColorModeHint");
        ShortcutsSectionTitle.Text = L10n.S("Settings_Shortcuts");
        // The three shortcut descriptions are joined with the platform newline into one text
        // block.
        ShortcutsBodyText.Text = string.Join(
            Environment.NewLine,
            L10n.S("Settings_SendShortcut"),
            L10n.S("Settings_NewLineShortcut"),
            L10n.S("Settings_ScreenshotShortcut"));
        NotificationsSectionTitle.Text = L10n.S("Settings_Notifications");
        MessageAlertsTitle.Text = L10n.S("Settings_MessageAlerts");
        MessageAlertsHint.Text = L10n.S("Settings_MessageAlertsHint");
        PluginsSectionTitle.Text = L10n.S("Settings_Plugins");
        PluginsBodyText.Text = L10n.S("Settings_PluginsPlaceholder");
        AboutSectionTitle.Text = L10n.S("Settings_AboutTitle");
        // The version text is formatted from the client's version name and version number
        // constants.
        AboutVersionText.Text = L10n.F(
            "Settings_Version",
            MobileTcpConst.PcClientVersionName,
            MobileTcpConst.PcClientVersion);
        AboutIntroText.Text = L10n.S("Settings_AboutIntro");
        AboutWebsiteLabel.Text = L10n.S("Settings_AboutWebsiteLabel");
        AboutWebsiteLink.Text = AboutWebsiteUrl;
        AboutEmailLabel.Text = L10n.S("Settings_AboutEmailLabel");
        AboutEmailLink.Text = AboutContactEmail;
        // This runs after BindAccountProfileValues and overrides its value: a blank nickname falls
        // back to the user's Name, and the untitled text shows only when both are blank.
        AccountName.Text = string.IsNullOrWhiteSpace(_nickname)
            ? (string.IsNullOrWhiteSpace(_user.Name) ? L10n.S("Settings_Untitled") : _user.Name)
            : _nickname;
        // Shows the phone if present, otherwise a positive numeric id, otherwise the login uid.
        // For example, no phone and Id 42 give "42", formatted with the invariant culture.
        string? accountIdText = !string.IsNullOrWhiteSpace(_user.Phone)
            ? _user.Phone
            : _user.Id > 0
                ? _user.Id.ToString(CultureInfo.InvariantCulture)
                : _accountUid;
        AccountId.Text = L10n.F("Settings_AccountId", accountIdText);
        // The storage list and device rows hold prebuilt localized strings, so they are rebuilt
        // here to pick up the new language.
        RefreshStorageSummary();
        RefreshLoginDevicesLocalizedLabels();
    }
}
