/*
 * Chooses the conversation an outgoing message goes to from a snapshot of the UI selection held in
 * ChatSendSelectionContext. In IM mode the active chat (ActiveDataId plus its single-chat flag) is
 * checked first, then SelectedConversation; outside IM mode the friend or group list index is
 * applied to LegacyFriends or LegacyGroups. ResolveCurrentTarget picks the friend or group
 * resolver by WithFriend, and ValidateChatTargetSelected reports through similar checks whether a
 * target is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PigeonChat.Models;

namespace PigeonChat.Services;

public static class ChatSendContextResolver
{
    public static ChatSendTarget? ResolveFriendTarget(ChatSendSelectionContext context)
    {
        if (context.UseImMode)
        {
            if (context.ActiveIsSingleChat && !string.IsNullOrWhiteSpace(context.ActiveDataId))
            {
                // A null ActiveAlarmType falls back to the User receiver type.
                var alarmType = context.ActiveAlarmType ?? (int)NoticeReceiverType.User;
                return new ChatSendTarget
                {
                    SessionId = context.ActiveDataId,
                    DisplayName = string.IsNullOrWhiteSpace(context.ActiveDisplayName)
                        ? context.ActiveDataId
                        : context.ActiveDisplayName,
                    AlarmType = alarmType,
                    IsGroup = false
                };
            }

            var conversation = context.SelectedConversation;
            // The == true comparison treats a null conversation as not being a single chat.
            if (conversation?.IsSingleChat == true)
            {
                // Friend targets take the conversation's own AlarmType, whereas group targets
                // always use the Group receiver type.
                return new ChatSendTarget
                {
                    SessionId = conversation.DataId,
                    DisplayName = conversation.Name ?? conversation.DataId,
                    AlarmType = conversation.AlarmType,
                    IsGroup = false
                };
            }

            return null;
        }

        // A null list or an index outside 0..Count-1 yields no target; for example, index -1 means
        // nothing is selected.
        if (context.LegacyFriends == null || context.FriendListSelectedIndex < 0
            || context.FriendListSelectedIndex >= context.LegacyFriends.Count)
        {
            return null;
        }

        var friend = context.LegacyFriends[context.FriendListSelectedIndex];
        // Legacy ids are converted to strings for SessionId, and a null name falls back to that
        // same string.
        return new ChatSendTarget
        {
            SessionId = friend.Id.ToString(),
            DisplayName = friend.Name ?? friend.Id.ToString(),
            AlarmType = (int)NoticeReceiverType.User,
            IsGroup = false
        };
    }

    public static ChatSendTarget? ResolveGroupTarget(ChatSendSelectionContext context)
    {
        if (context.UseImMode)
        {
            // Only an active chat that is not a single chat counts as a group here.
            if (!context.ActiveIsSingleChat && !string.IsNullOrWhiteSpace(context.ActiveDataId))
            {
                return new ChatSendTarget
                {
                    SessionId = context.ActiveDataId,
                    DisplayName = string.IsNullOrWhiteSpace(context.ActiveDisplayName)
                        ? context.ActiveDataId
                        : context.ActiveDisplayName,
                    AlarmType = (int)NoticeReceiverType.Group,
                    IsGroup = true
                };
            }

            var conversation = context.SelectedConversation;
            if (conversation != null && !conversation.IsSingleChat)
            {
                return new ChatSendTarget
                {
                    SessionId = conversation.DataId,
                    DisplayName = conversation.Name ?? conversation.DataId,
                    AlarmType = (int)NoticeReceiverType.Group,
                    IsGroup = true
                };
            }

            return null;
        }

        if (context.LegacyGroups == null || context.GroupListSelectedIndex < 0
            || context.GroupListSelectedIndex >= context.LegacyGroups.Count)
        {
            return null;
        }

        var group = context.LegacyGroups[context.GroupListSelectedIndex];
        return new ChatSendTarget
        {
            SessionId = group.Id.ToString(),
            DisplayName = group.Name ?? group.Id.ToString(),
            AlarmType = (int)NoticeReceiverType.Group,
            IsGroup = true
        };
    }

    public static ChatSendTarget? ResolveCurrentTarget(ChatSendSelectionContext context)
    {
        // WithFriend alone decides which resolver runs, so a selected group is ignored while
        // WithFriend is true.
        return context.WithFriend ? ResolveFriendTarget(context) : ResolveGroupTarget(context);
    }

    public static bool ValidateChatTargetSelected(ChatSendSelectionContext context)
    {
        if (context.WithFriend)
        {
            if (context.UseImMode)
            {
                if (context.ActiveIsSingleChat && !string.IsNullOrWhiteSpace(context.ActiveDataId))
                {
                    return true;
                }

                // In IM mode the index must fall within ConversationCount and the selected
                // conversation must be a single chat, as ResolveFriendTarget requires.
                if (context.FriendListSelectedIndex >= 0 && context.FriendListSelectedIndex < context.ConversationCount
                    && context.SelectedConversation?.IsSingleChat == true)
                {
                    return true;
                }

                return false;
            }

            return context.LegacyFriends != null
                   && context.FriendListSelectedIndex >= 0
                   && context.FriendListSelectedIndex < context.LegacyFriends.Count;
        }

        if (context.UseImMode)
        {
            if (!context.ActiveIsSingleChat && !string.IsNullOrWhiteSpace(context.ActiveDataId))
            {
                return true;
            }

            // Unlike the friend branch, this IM group check does not test GroupListSelectedIndex
            // or ConversationCount.
            var conversation = context.SelectedConversation;
            return conversation != null && !conversation.IsSingleChat;
        }

        return context.LegacyGroups != null
               && context.GroupListSelectedIndex >= 0
               && context.GroupListSelectedIndex < context.LegacyGroups.Count;
    }
}

/// <summary>
/// Immutable snapshot of the selection state, with init-only properties, read by every method in
/// ChatSendContextResolver.
/// </summary>
public sealed class ChatSendSelectionContext
{
    public bool UseImMode { get; init; }
    public bool WithFriend { get; init; }
    /// <summary>
    /// Indexes LegacyFriends outside IM mode; in IM mode ValidateChatTargetSelected checks it
    /// against ConversationCount instead.
    /// </summary>
    public int FriendListSelectedIndex { get; init; }
    public ConversationItem? SelectedConversation { get; init; }
    public string? ActiveDataId { get; init; }
    public bool ActiveIsSingleChat { get; init; }
    public int? ActiveAlarmType { get; init; }
    public string? ActiveDisplayName { get; init; }
    public int GroupListSelectedIndex { get; init; }
    /// <summary>
    /// Read only by ValidateChatTargetSelected, as the bound for FriendListSelectedIndex in IM
    /// mode.
    /// </summary>
    public int ConversationCount { get; init; }
    public IReadOnlyList<Friend>? LegacyFriends { get; init; }
    public IReadOnlyList<Group>? LegacyGroups { get; init; }
}
