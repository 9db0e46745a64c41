/*
 * Loads and edits the signed-in user's nickname, gender, status text and avatar. The fields
 * _nickname, _sex and _whatsUp are the window's copy; every change is mirrored into the shared
 * User object and rendered by BindAccountProfileValues. Server loads run asynchronously and are
 * applied on the dispatcher. Edits go through modal editor windows that receive the service update
 * call, so after a confirmed edit this code only stores the saved value. Each successful user
 * change raises ProfileChanged, and _profileBusy blocks new edits while an avatar upload runs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private async System.Threading.Tasks.Task LoadAccountProfileAsync()
    {
        try
        {
            ImFriendProfile? profile = await ImUserProfileService.LoadSelfProfileAsync();
            // When the service returns no profile, the current values are kept and only
            // re-rendered.
            if (profile == null)
            {
                BindAccountProfileValues();
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // A blank server nickname never overwrites the local one; a null status is
                // ignored, but an empty status clears it.
                if (!string.IsNullOrWhiteSpace(profile.Nickname))
                {
                    _nickname = profile.Nickname.Trim();
                    _user.Name = _nickname;
                }

                if (profile.WhatsUp != null)
                {
                    _whatsUp = profile.WhatsUp.Trim();
                    _user.Sign = _whatsUp;
                }

                if (!string.IsNullOrWhiteSpace(profile.Sex))
                {
                    // Normalizes sex: "0" stays "0" and any other non-blank value becomes "1".
                    // Gender then maps it to 0 or 1.
                    _sex = profile.Sex == "0" ? "0" : "1";
                    _user.Gender = _sex == "0" ? 0 : 1;
                }

                _avatarFileName = profile.AvatarFileName;
                if (!string.IsNullOrWhiteSpace(_avatarFileName))
                {
                    // Fetched without awaiting and without the default fallback, so the image
                    // already shown stays when nothing is found.
                    _ = ApplyAccountAvatarAsync(_avatarFileName!, replaceWithDefaultOnMiss: false);
                }

                BindAccountProfileValues();
            });
        }
        catch (System.Exception ex)
        {
            // Errors are only logged; the window keeps the values it already shows.
            MobileTcpDebugLoginService.LogStatic("load account profile failed: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task ApplyAccountAvatarAsync(
        string avatarFileName,
        bool replaceWithDefaultOnMiss)
    {
        try
        {
            // ConfigureAwait(false) may continue off the UI thread, which is why the control
            // updates below go through Dispatcher.InvokeAsync.
            ImageSource? image = await ImAvatarService
                .LoadUserAvatarAsync(_accountUid, avatarFileName, _nickname)
                .ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (image is not null)
                {
                    AccountAvatar.Source = image;
                    _user.Avatar = image;
                    return;
                }

                // Only the upload path asks for the generated default image on a miss; profile
                // loads keep the current image.
                if (replaceWithDefaultOnMiss)
                {
                    ImageSource fallback = ImAvatarService.GetDefaultAvatar(_nickname, _accountUid, 80);
                    AccountAvatar.Source = fallback;
                    _user.Avatar = fallback;
                }
            });
        }
        catch (System.Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("apply account avatar failed: " + ex.Message);
        }
    }

    private void AccountAvatarButton_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second upload or edit from starting while an upload is still in progress.
        if (_profileBusy)
        {
            return;
        }

        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = L10n.S("Settings_ProfileChangeAvatar"),
            Filter = "Image|*.jpg;*.jpeg;*.png;*.bmp;*.webp|All|*.*"
        };
        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        _ = UploadAvatarAsync(dialog.FileName);
    }

    private async System.Threading.Tasks.Task UploadAvatarAsync(string filePath)
    {
        // Held for the whole upload; the finally block clears it even after a failure or
        // exception.
        _profileBusy = true;
        try
        {
            (bool ok, string? fileName) = await ImUserProfileService.UploadAvatarAsync(filePath);
            if (!ok || string.IsNullOrWhiteSpace(fileName))
            {
                new AlertWindow(0).ShowDialog(L10n.S("Settings_ProfileSaveFailed"));
                return;
            }

            _avatarFileName = fileName;
            // The cache is tried first; a full load, which falls back to the default image, runs
            // only on a cache miss.
            ImageSource? image = ImAvatarService.TryLoadCached(fileName);
            if (image != null)
            {
                AccountAvatar.Source = image;
                _user.Avatar = image;
            }
            else
            {
                await ApplyAccountAvatarAsync(fileName, replaceWithDefaultOnMiss: true);
            }

            // Raised once the upload succeeded and a file name is stored, even if only the default
            // image could be shown.
            ProfileChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            new AlertWindow(0).ShowDialog(ex.Message);
        }
        finally
        {
            _profileBusy = false;
        }
    }

    private void AccountNicknameRow_Click(object sender, RoutedEventArgs e)
    {
        if (_profileBusy)
        {
            return;
        }

        // The editor receives the service update call, so this method never calls the service
        // itself; after a true result it copies SavedValue into the field and the User object.
        ProfileTextEditWindow editWindow = new ProfileTextEditWindow(
            L10n.S("Settings_ProfileNickname"),
            L10n.S("Settings_ProfileNickname"),
            _nickname,
            16,
            value => ImUserProfileService.UpdateNicknameAsync(value),
            false,
            false)
        {
            Owner = this
        };
        if (editWindow.ShowDialog() != true)
        {
            return;
        }

        _nickname = editWindow.SavedValue;
        _user.Name = _nickname;
        BindAccountProfileValues();
        ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AccountGenderRow_Click(object sender, RoutedEventArgs e)
    {
        if (_profileBusy)
        {
            return;
        }

        ProfileGenderEditWindow editWindow = new ProfileGenderEditWindow(
            _sex,
            sex => ImUserProfileService.UpdateSexAsync(sex))
        {
            Owner = this
        };
        if (editWindow.ShowDialog() != true)
        {
            return;
        }

        _sex = editWindow.SavedSex;
        // Gender mirrors the string value: "0" gives 0 and anything else gives 1.
        _user.Gender = _sex == "0" ? 0 : 1;
        BindAccountProfileValues();
        ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AccountWhatsUpRow_Click(object sender, RoutedEventArgs e)
    {
        if (_profileBusy)
        {
            return;
        }

        // Same flow as the nickname editor, but it updates the status text through
        // UpdateWhatsUpAsync.
        ProfileTextEditWindow editWindow = new ProfileTextEditWindow(
            L10n.S("Settings_ProfileWhatsUp"),
            L10n.S("Settings_ProfileWhatsUp"),
            _whatsUp,
            60,
            value => ImUserProfileService.UpdateWhatsUpAsync(value),
            false,
            true)
        {
            Owner = this
        };
        if (editWindow.ShowDialog() != true)
        {
            return;
        }

        _whatsUp = editWindow.SavedValue;
        _user.Sign = _whatsUp;
        BindAccountProfileValues();
        ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renders the profile with localized placeholders: a blank nickname or status shows a not-set
    /// text, and the female label shows only for "0".
    /// </summary>
    private void BindAccountProfileValues()
    {
        AccountNicknameValue.Text = string.IsNullOrWhiteSpace(_nickname)
            ? L10n.S("Settings_ProfileNotSet")
            : _nickname;
        AccountGenderValue.Text = _sex == "0"
            ? L10n.S("Settings_ProfileGenderFemale")
            : L10n.S("Settings_ProfileGenderMale");
        AccountWhatsUpValue.Text = string.IsNullOrWhiteSpace(_whatsUp)
            ? L10n.S("Settings_ProfileNoStatus")
            : _whatsUp;
        AccountName.Text = string.IsNullOrWhiteSpace(_nickname)
            ? L10n.S("Settings_Untitled")
            : _nickname;
    }
}
