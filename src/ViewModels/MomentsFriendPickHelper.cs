/*
 * Builds the friend-picker rows for Moments from the logged-in user's local database. Only entries
 * with a non-blank user id and IsFriend equal to 1 are kept. If opening or reading the database
 * throws, the error is logged and an empty list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PigeonChat.LocalDb;
using PigeonChat.MobileTcp;
using PigeonChat.Views;

namespace PigeonChat.ViewModels;

/// <summary>朋友圈选人列表（仅已通过联系人，不含自己）。</summary>
public static class MomentsFriendPickHelper
{
    public static List<GroupMemberPickRow> LoadFriendPickRows()
    {
        var userId = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var localDb = LocalDbContext.Open(userId);
            return FriendRepository.LoadAll(localDb.Connection, userId)
                .Where(f => f is not null
                    && !string.IsNullOrWhiteSpace(f.UserId)
                    && f.IsFriend == 1)
                .Select(f => new GroupMemberPickRow(
                    f.UserId.Trim(),
                    string.IsNullOrWhiteSpace(f.DisplayName) ? f.UserId : f.DisplayName,
                    f.AvatarFileName,
                    null))
                .ToList();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"moments load friends failed: {ex.Message}");
            return new List<GroupMemberPickRow>();
        }
    }
}
