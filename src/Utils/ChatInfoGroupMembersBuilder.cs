/*
 * Builds the chat info member strip. It holds at most eight entries with IsMember set, in input
 * order, then an add tile unless the group is private and the user is not the owner, then a remove
 * tile for an owner when totalMemberCount exceeds one, for ten items at most.
 */
using System.Collections.Generic;
using System.Linq;
using PigeonChat.Models;

namespace PigeonChat.Utils;

public static class ChatInfoGroupMembersBuilder
{
    public const int MaxDisplayedMembers = 8;

    /// <summary>Web <c>chatInfoDrawer.vue</c> memberColumns：≤8 成员 + 加人（非私有群或群主）+ 减（群主）。</summary>
    public static IReadOnlyList<ChatInfoGroupMemberItem> Build(
        IReadOnlyList<ChatInfoGroupMemberItem> members,
        bool isOwner,
        bool isPrivateGroup,
        int totalMemberCount)
    {
        var list = new List<ChatInfoGroupMemberItem>(MaxDisplayedMembers + 2);
        foreach (var member in members
                     .Where(x => x.IsMember)
                     .Take(MaxDisplayedMembers))
        {
            list.Add(member);
        }

        var showInvite = !isPrivateGroup || isOwner;
        if (showInvite)
            list.Add(ChatInfoGroupMemberItem.CreateAdd());

        if (isOwner && totalMemberCount > 1)
            list.Add(ChatInfoGroupMemberItem.CreateRemove());

        return list;
    }
}
