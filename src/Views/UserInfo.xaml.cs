using MySqlConnector;
using PigeonChat.MobileTcp;
using PigeonChat.Utils;

namespace PigeonChat.Views;

/// <summary>
/// A user's profile from the legacy server's database (the friend request list opens it for the
/// requester, who is not a friend yet).
/// </summary>
public partial class UserInfo : BaseWindow
{
    /// <param name="userId">The user shown.</param>
    /// <param name="selfId">The logged-in user.</param>
    /// <param name="source">Where the window was opened from; the friend request list passes 1.</param>
    public UserInfo(int userId, int selfId, int source)
    {
        InitializeComponent();
        AccountText.Text = userId.ToString();
        Load(userId);
    }

    private void Load(int userId)
    {
        const string sql = "SELECT username, sign, avatar, create_time FROM bg_user WHERE id = @id LIMIT 1";
        using var command = new MySqlCommand(sql, DbUtil.GetConnection());
        command.Parameters.AddWithValue("@id", userId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return;

        var name = reader["username"]?.ToString();
        NameText.Text = string.IsNullOrWhiteSpace(name) ? userId.ToString() : name;
        SignText.Text = reader["sign"]?.ToString();
        CreateTimeText.Text = reader["create_time"]?.ToString();
        AvatarImage.Source = ImAvatarUiHelper.CreateLegacyUrlAvatar(reader["avatar"]?.ToString(), NameText.Text, userId.ToString());
    }
}
