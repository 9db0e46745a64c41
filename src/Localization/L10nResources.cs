/*
 * Copies localized UI text into the WPF application's shared resource dictionary so XAML can find
 * it by key. Each constant is one dictionary key that starts with "L10n.". Apply fetches the
 * matching text through L10n.S and passes key and text to Set, which overwrites an existing entry
 * or adds a new one. The id given to L10n.S is the key without its prefix, with an underscore
 * after the area: MomentsLikeKey, "L10n.MomentsLike", is filled from L10n.S("Moments_Like"). Text
 * is read only while Apply runs, so Apply must run again whenever L10n.S would return different
 * text.
 */
using System.Linq;
using System.Windows;

namespace PigeonChat.Localization
{
    /// <summary>将 "L10n." 前缀的资源键映射到当前 <see cref="L10n.S"/> 的文本，供 XAML <code>{DynamicResource}</code> 使用。</summary>
    public static class L10nResources
    {
        /// <summary>
        /// XAML matches these key strings, not the constant names, so changing a value means
        /// changing every XAML reference that spells it out. A DynamicResource that names a key
        /// which is never written raises no error at run time. The target property simply gets no
        /// text, which makes a mismatch easy to miss.
        /// </summary>
        public const string SearchPlaceholderKey = "L10n.SearchPlaceholder";
        public const string GlobalSearchHintKey = "L10n.GlobalSearchHint";
        public const string GlobalSearchEmptyKey = "L10n.GlobalSearchEmpty";

        /// <summary>
        /// Each key declared in this class has exactly one Set call in Apply. A new key needs its
        /// own Set line there as well, or it never reaches the application resources and its XAML
        /// references stay empty.
        /// </summary>
        public const string NavMessagesKey = "L10n.NavMessages";
        public const string NavContactsKey = "L10n.NavContacts";
        public const string NavSettingsKey = "L10n.NavSettings";
        /// <summary>
        /// Entries in Application.Resources are visible to every element in the app, so these
        /// shared Common texts serve all windows at once, and changing one of them changes it
        /// everywhere it is used.
        /// </summary>
        public const string CommonMoreKey = "L10n.CommonMore";
        public const string CommonSendKey = "L10n.CommonSend";
        public const string CommonPinKey = "L10n.CommonPin";
        public const string CommonUnpinKey = "L10n.CommonUnpin";
        public const string CommonCancelKey = "L10n.CommonCancel";
        public const string CommonOkKey = "L10n.CommonOk";
        public const string CommonCloseKey = "L10n.CommonClose";
        public const string CommonBackKey = "L10n.CommonBack";
        public const string CommonDeleteKey = "L10n.CommonDelete";
        public const string CommonRefreshKey = "L10n.CommonRefresh";

        /// <summary>
        /// The Moments keys and the two Emoji keys are kept together both here and in Apply. The
        /// Emoji ids use their own Emoji_ area rather than Moments_, so their ids do not take the
        /// Moments prefix.
        /// </summary>
        public const string MomentsTitleKey = "L10n.MomentsTitle";
        public const string MomentsAlbumKey = "L10n.MomentsAlbum";
        public const string MomentsDetailKey = "L10n.MomentsDetail";
        public const string MomentsEmptyHintKey = "L10n.MomentsEmptyHint";
        public const string MomentsEmptyKey = "L10n.MomentsEmpty";
        public const string MomentsInteractionsKey = "L10n.MomentsInteractions";
        public const string MomentsLoadMoreKey = "L10n.MomentsLoadMore";
        public const string MomentsLikeKey = "L10n.MomentsLike";
        public const string MomentsCommentKey = "L10n.MomentsComment";
        public const string MomentsCommentHintKey = "L10n.MomentsCommentHint";
        public const string MomentsPublishTitleKey = "L10n.MomentsPublishTitle";
        public const string MomentsPublishHintKey = "L10n.MomentsPublishHint";
        public const string MomentsPublishBtnKey = "L10n.MomentsPublishBtn";
        public const string MomentsRemindWhoKey = "L10n.MomentsRemindWho";
        public const string MomentsWhoCanSeeKey = "L10n.MomentsWhoCanSee";
        public const string MomentsVisibilityPublicKey = "L10n.MomentsVisibilityPublic";
        public const string MomentsAddImageKey = "L10n.MomentsAddImage";
        public const string MomentsAddVideoKey = "L10n.MomentsAddVideo";
        public const string MomentsEmojiKey = "L10n.MomentsEmoji";
        public const string EmojiRecentlyUsedKey = "L10n.EmojiRecentlyUsed";
        public const string EmojiAllKey = "L10n.EmojiAll";

        public const string GroupPickerWindowTitleKey = "L10n.GroupPickerWindowTitle";
        public const string GroupPickerCreateTitleKey = "L10n.GroupPickerCreateTitle";
        public const string GroupPickerEmptyFriendsKey = "L10n.GroupPickerEmptyFriends";

        public const string ForwardWindowTitleKey = "L10n.ForwardWindowTitle";
        public const string ForwardPickOneKey = "L10n.ForwardPickOne";
        public const string ForwardTabRecentKey = "L10n.ForwardTabRecent";
        public const string ForwardTabFriendsKey = "L10n.ForwardTabFriends";
        public const string ForwardTabGroupsKey = "L10n.ForwardTabGroups";
        public const string GroupPickerTransferTitleKey = "L10n.GroupPickerTransferTitle";

        /// <summary>
        /// Apply writes both keys of opposite pairs such as ProfileBlockKey and ProfileUnblockKey.
        /// A view that switches between them therefore finds either text already present without
        /// another Apply call.
        /// </summary>
        public const string ProfileEditRemarkKey = "L10n.ProfileEditRemark";
        public const string ProfileMuteOnKey = "L10n.ProfileMuteOn";
        public const string ProfileAutoDeleteKey = "L10n.ProfileAutoDelete";
        public const string ProfileAddFriendKey = "L10n.ProfileAddFriend";
        public const string ProfileBlockKey = "L10n.ProfileBlock";
        public const string ProfileUnblockKey = "L10n.ProfileUnblock";
        public const string ProfileClearHistoryKey = "L10n.ProfileClearHistory";
        public const string ProfileDeleteFriendKey = "L10n.ProfileDeleteFriend";
        public const string ProfileSectionGuestKey = "L10n.ProfileSectionGuest";
        public const string ProfileSectionFriendKey = "L10n.ProfileSectionFriend";
        public const string ProfileRemarkKey = "L10n.ProfileRemark";
        public const string ProfileMoreDetailsKey = "L10n.ProfileMoreDetails";
        public const string ProfileSignatureKey = "L10n.ProfileSignature";
        public const string ProfileChatKey = "L10n.ProfileChat";
        public const string ProfileVoiceCallKey = "L10n.ProfileVoiceCall";
        public const string ProfileVideoCallKey = "L10n.ProfileVideoCall";
        public const string ProfileSendMessageKey = "L10n.ProfileSendMessage";
        public const string ProfileVoiceChatKey = "L10n.ProfileVoiceChat";
        public const string ProfileVideoChatKey = "L10n.ProfileVideoChat";

        /// <summary>
        /// The AutoClear keys hold display text only. Nothing in this class ties them to a number
        /// of days, so the period a label names is not checked against any setting here.
        /// </summary>
        public const string AutoClear1DayKey = "L10n.AutoClear1Day";
        public const string AutoClear7DaysKey = "L10n.AutoClear7Days";
        public const string AutoClear30DaysKey = "L10n.AutoClear30Days";
        public const string AutoClearNeverKey = "L10n.AutoClearNever";

        /// <summary>
        /// Keys are looked up by their string, so every view that names "L10n.ChatInfoPinChat"
        /// shares one entry and one text, and there is no per-window copy to update.
        /// </summary>
        public const string ChatInfoAddKey = "L10n.ChatInfoAdd";
        public const string ChatInfoGroupMembersKey = "L10n.ChatInfoGroupMembers";
        public const string ChatInfoRenameGroupKey = "L10n.ChatInfoRenameGroup";
        public const string ChatInfoGroupTypeKey = "L10n.ChatInfoGroupType";
        public const string ChatInfoGroupPublicKey = "L10n.ChatInfoGroupPublic";
        public const string ChatInfoGroupPrivateKey = "L10n.ChatInfoGroupPrivate";
        public const string ChatInfoGroupNoticeKey = "L10n.ChatInfoGroupNotice";
        public const string ChatInfoMuteNotificationsKey = "L10n.ChatInfoMuteNotifications";
        public const string ChatInfoPinChatKey = "L10n.ChatInfoPinChat";
        public const string ChatInfoSearchChatKey = "L10n.ChatInfoSearchChat";
        public const string ChatInfoDismissGroupKey = "L10n.ChatInfoDismissGroup";
        public const string ChatInfoLeaveGroupKey = "L10n.ChatInfoLeaveGroup";
        public const string ChatInfoTransferGroupKey = "L10n.ChatInfoTransferGroup";
        /// <summary>
        /// Despite its Profile prefix, this key is declared and written with the ChatInfo block.
        /// Lookup depends only on the key string and on the id passed to L10n.S,
        /// Profile_SourceStranger, so its place in either list does not matter.
        /// </summary>
        public const string ProfileSourceStrangerKey = "L10n.ProfileSourceStranger";

        /// <summary>
        /// Apply writes all 23 Main keys in the same order they are declared, so checking this list
        /// against its Set calls is a line-by-line comparison.
        /// </summary>
        public const string MainPinTopKey = "L10n.MainPinTop";
        public const string MainMinimizeKey = "L10n.MainMinimize";
        public const string MainMaximizeKey = "L10n.MainMaximize";
        public const string MainProfileKey = "L10n.MainProfile";
        public const string MainFriendRequestsKey = "L10n.MainFriendRequests";
        public const string MainDeleteChatKey = "L10n.MainDeleteChat";
        public const string MainEmptyNewFriendsKey = "L10n.MainEmptyNewFriends";
        public const string MainViewFriendProfileKey = "L10n.MainViewFriendProfile";
        public const string MainCallKey = "L10n.MainCall";
        public const string MainChatInfoKey = "L10n.MainChatInfo";
        public const string MainGuestVoipBlockedKey = "L10n.MainGuestVoipBlocked";
        public const string MainAddAsFriendKey = "L10n.MainAddAsFriend";
        public const string MainScrollToBottomKey = "L10n.MainScrollToBottom";
        public const string MainImageVideoKey = "L10n.MainImageVideo";
        public const string MainScreenshotKey = "L10n.MainScreenshot";
        public const string MainFileKey = "L10n.MainFile";
        public const string MainContactCardKey = "L10n.MainContactCard";
        public const string MainUserCardKey = "L10n.MainUserCard";
        public const string MainGroupCardKey = "L10n.MainGroupCard";
        public const string MainForwardKey = "L10n.MainForward";
        public const string MainInitializingKey = "L10n.MainInitializing";
        public const string MainSyncHintKey = "L10n.MainSyncHint";
        public const string MainNetworkUnavailableKey = "L10n.MainNetworkUnavailable";

        /// <summary>
        /// These three Common keys are declared apart from the first Common block but use the same
        /// Common_ id area. The split has no effect on lookup.
        /// </summary>
        public const string CommonLoadingKey = "L10n.CommonLoading";
        public const string CommonLoadFailedKey = "L10n.CommonLoadFailed";
        public const string CommonNoResultsKey = "L10n.CommonNoResults";

        /// <summary>
        /// The gender keys supply only the two labels. This class holds no mapping from a stored
        /// gender value to either key.
        /// </summary>
        public const string SettingsTitleKey = "L10n.SettingsTitle";
        public const string SettingsProfileSaveKey = "L10n.SettingsProfileSave";
        public const string SettingsProfileGenderMaleKey = "L10n.SettingsProfileGenderMale";
        public const string SettingsProfileGenderFemaleKey = "L10n.SettingsProfileGenderFemale";

        /// <summary>
        /// ChatInfoSearchKey is distinct from ChatInfoSearchChatKey declared earlier. Both the keys
        /// and their ids, ChatInfo_Search and ChatInfo_SearchChat, differ, so each can carry its
        /// own text and each must be set separately.
        /// </summary>
        public const string ChatInfoSearchKey = "L10n.ChatInfoSearch";
        public const string ChatInfoGroupProfileKey = "L10n.ChatInfoGroupProfile";

        /// <summary>
        /// The Bubble ids keep the item name unchanged after the Bubble_ area: BubbleTapVoiceKey,
        /// "L10n.BubbleTapVoice", is filled from L10n.S("Bubble_TapVoice").
        /// </summary>
        public const string BubbleTapContactCardKey = "L10n.BubbleTapContactCard";
        public const string BubbleTapFileKey = "L10n.BubbleTapFile";
        public const string BubbleTapImageKey = "L10n.BubbleTapImage";
        public const string BubbleTapLocationKey = "L10n.BubbleTapLocation";
        public const string BubbleTapReplayKey = "L10n.BubbleTapReplay";
        public const string BubbleTapVideoKey = "L10n.BubbleTapVideo";
        public const string BubbleTapVoiceKey = "L10n.BubbleTapVoice";
        public const string BubbleEditedKey = "L10n.BubbleEdited";
        public const string BubbleViewProfileKey = "L10n.BubbleViewProfile";
        public const string BubbleSendVoiceKey = "L10n.BubbleSendVoice";

        /// <summary>
        /// AddFriendCharLimitHintKey holds only hint text. The limit it describes is not applied
        /// anywhere in this class.
        /// </summary>
        public const string AddFriendVerifyPlaceholderKey = "L10n.AddFriendVerifyPlaceholder";
        public const string AddFriendCharLimitHintKey = "L10n.AddFriendCharLimitHint";
        public const string AddFriendSendRequestKey = "L10n.AddFriendSendRequest";

        /// <summary>
        /// Each of these three keys forms an area of its own. Their ids still follow the underscore
        /// rule, using the areas Browser_, HistSearch_ and ContactPick_.
        /// </summary>
        public const string BrowserQqLoginKey = "L10n.BrowserQqLogin";
        public const string HistSearchPlaceholderKey = "L10n.HistSearchPlaceholder";
        public const string ContactPickTitleKey = "L10n.ContactPickTitle";

        public const string FindFriendTitleKey = "L10n.FindFriendTitle";
        public const string FindFriendIdPlaceholderKey = "L10n.FindFriendIdPlaceholder";
        public const string FindFriendStartSearchKey = "L10n.FindFriendStartSearch";

        /// <summary>
        /// The id for RemarkEditRemarkNameLabelKey keeps the repeated Remark as well,
        /// RemarkEdit_RemarkNameLabel, because the id follows the key name as it stands rather than
        /// a shortened form.
        /// </summary>
        public const string RemarkEditRemarkNameLabelKey = "L10n.RemarkEditRemarkNameLabel";
        public const string FriendReqAcceptKey = "L10n.FriendReqAccept";
        public const string FriendReqRejectKey = "L10n.FriendReqReject";

        /// <summary>
        /// GroupEditNoticeOwnerOnlyKey is a message only. No ownership check exists in this class,
        /// and the length hints beside it likewise enforce nothing, because Set stores text as
        /// given.
        /// </summary>
        public const string GroupEditGroupNameLabelKey = "L10n.GroupEditGroupNameLabel";
        public const string GroupEditNameMaxHintKey = "L10n.GroupEditNameMaxHint";
        public const string GroupEditNoticeMaxHintKey = "L10n.GroupEditNoticeMaxHint";
        public const string GroupEditNoticeOwnerOnlyKey = "L10n.GroupEditNoticeOwnerOnly";

        public const string ImgPrevTitleKey = "L10n.ImgPrevTitle";
        public const string ImgPrevPrevKey = "L10n.ImgPrevPrev";
        public const string ImgPrevNextKey = "L10n.ImgPrevNext";

        /// <summary>
        /// Paired keys such as VideoPlayPlayKey and VideoPlayPauseKey, or VideoPlayMuteKey and
        /// VideoPlayUnmuteKey, are both written on every Apply. A toggling view therefore finds
        /// either text present.
        /// </summary>
        public const string VideoPlayTitleKey = "L10n.VideoPlayTitle";
        public const string VideoPlayPlayKey = "L10n.VideoPlayPlay";
        public const string VideoPlayPauseKey = "L10n.VideoPlayPause";
        public const string VideoPlayMuteKey = "L10n.VideoPlayMute";
        public const string VideoPlayUnmuteKey = "L10n.VideoPlayUnmute";

        /// <summary>
        /// The Reg placeholder keys hold prompt text only. Nothing here checks what is typed into
        /// the fields they label.
        /// </summary>
        public const string RegTitleKey = "L10n.RegTitle";
        public const string RegUploadAvatarKey = "L10n.RegUploadAvatar";
        public const string RegUserRegisterKey = "L10n.RegUserRegister";
        public const string RegUsernamePlaceholderKey = "L10n.RegUsernamePlaceholder";
        public const string RegPasswordPlaceholderKey = "L10n.RegPasswordPlaceholder";
        public const string RegPhonePlaceholderKey = "L10n.RegPhonePlaceholder";
        public const string RegVerifyPlaceholderKey = "L10n.RegVerifyPlaceholder";
        public const string RegGetVerifyCodeKey = "L10n.RegGetVerifyCode";
        public const string RegRegisterNowKey = "L10n.RegRegisterNow";
        public const string RegLoginAccountKey = "L10n.RegLoginAccount";
        public const string RegAcceptTermsKey = "L10n.RegAcceptTerms";

        /// <summary>
        /// UserInfoCreateTimeKey gives a label only. No date value or date format is stored under
        /// it.
        /// </summary>
        public const string UserInfoTitleKey = "L10n.UserInfoTitle";
        public const string UserInfoEditUserInfoKey = "L10n.UserInfoEditUserInfo";
        public const string UserInfoAccountKey = "L10n.UserInfoAccount";
        public const string UserInfoPhoneKey = "L10n.UserInfoPhone";
        public const string UserInfoGenderKey = "L10n.UserInfoGender";
        public const string UserInfoEmailKey = "L10n.UserInfoEmail";
        public const string UserInfoRegionKey = "L10n.UserInfoRegion";
        public const string UserInfoCreateTimeKey = "L10n.UserInfoCreateTime";

        public const string TrtcWindowTitleKey = "L10n.TrtcWindowTitle";
        public const string TrtcInviteMembersKey = "L10n.TrtcInviteMembers";

        /// <summary>
        /// Apply writes every key in one pass, so after a language switch all bound text changes
        /// together. DynamicResource references resolve when first looked up and again when an
        /// entry changes, so Apply may run before or after windows load.
        /// </summary>
        public static void Apply()
        {
            var app = Application.Current;
            // When no WPF Application exists in the process, Application.Current is null. Apply
            // then returns without calling L10n.S or touching any resources, and text stays as it
            // was.
            if (app is null) return;
            // The Set calls are independent of one another. If L10n.S throws for some id, Apply
            // stops there. Keys written before that point keep their new text, and the rest keep
            // whatever they held before.
            Set(app, SearchPlaceholderKey, L10n.S("Search_Placeholder"));
            Set(app, GlobalSearchHintKey, L10n.S("GlobalSearch_Hint"));
            Set(app, GlobalSearchEmptyKey, L10n.S("GlobalSearch_Empty"));
            Set(app, NavMessagesKey, L10n.S("Nav_Messages"));
            Set(app, NavContactsKey, L10n.S("Nav_Contacts"));
            Set(app, NavSettingsKey, L10n.S("Nav_Settings"));
            Set(app, CommonMoreKey, L10n.S("Common_More"));
            Set(app, CommonSendKey, L10n.S("Common_Send"));
            Set(app, CommonPinKey, L10n.S("Common_Pin"));
            Set(app, CommonUnpinKey, L10n.S("Common_Unpin"));
            Set(app, CommonCancelKey, L10n.S("Common_Cancel"));
            Set(app, CommonOkKey, L10n.S("Common_Ok"));
            Set(app, CommonCloseKey, L10n.S("Common_Close"));
            Set(app, CommonBackKey, L10n.S("Common_Back"));
            Set(app, CommonDeleteKey, L10n.S("Common_Delete"));
            Set(app, CommonRefreshKey, L10n.S("Common_Refresh"));
            Set(app, MomentsTitleKey, L10n.S("Moments_Title"));
            Set(app, MomentsAlbumKey, L10n.S("Moments_Album"));
            Set(app, MomentsDetailKey, L10n.S("Moments_Detail"));
            Set(app, MomentsEmptyHintKey, L10n.S("Moments_EmptyHint"));
            Set(app, MomentsEmptyKey, L10n.S("Moments_Empty"));
            Set(app, MomentsInteractionsKey, L10n.S("Moments_Interactions"));
            Set(app, MomentsLoadMoreKey, L10n.S("Moments_LoadMore"));
            Set(app, MomentsLikeKey, L10n.S("Moments_Like"));
            Set(app, MomentsCommentKey, L10n.S("Moments_Comment"));
            Set(app, MomentsCommentHintKey, L10n.S("Moments_CommentHint"));
            Set(app, MomentsPublishTitleKey, L10n.S("Moments_PublishTitle"));
            Set(app, MomentsPublishHintKey, L10n.S("Moments_PublishHint"));
            Set(app, MomentsPublishBtnKey, L10n.S("Moments_PublishBtn"));
            Set(app, MomentsRemindWhoKey, L10n.S("Moments_RemindWho"));
            Set(app, MomentsWhoCanSeeKey, L10n.S("Moments_WhoCanSee"));
            Set(app, MomentsVisibilityPublicKey, L10n.S("Moments_VisibilityPublic"));
            Set(app, MomentsAddImageKey, L10n.S("Moments_AddImage"));
            Set(app, MomentsAddVideoKey, L10n.S("Moments_AddVideo"));
            Set(app, MomentsEmojiKey, L10n.S("Moments_Emoji"));
            Set(app, EmojiRecentlyUsedKey, L10n.S("Emoji_RecentlyUsed"));
            Set(app, EmojiAllKey, L10n.S("Emoji_All"));
            Set(app, GroupPickerWindowTitleKey, L10n.S("GroupPicker_WindowTitle"));
            Set(app, GroupPickerCreateTitleKey, L10n.S("GroupPicker_CreateTitle"));
            Set(app, GroupPickerEmptyFriendsKey, L10n.S("GroupPicker_EmptyFriends"));
            // GroupPickerTransferTitleKey is written here next to the other GroupPicker keys,
            // although its constant is declared among the Forward keys. Placement has no effect,
            // because each Set touches only its own key.
            Set(app, GroupPickerTransferTitleKey, L10n.S("GroupPicker_TransferTitle"));
            Set(app, ForwardWindowTitleKey, L10n.S("Forward_WindowTitle"));
            Set(app, ForwardPickOneKey, L10n.S("Forward_PickOne"));
            Set(app, ForwardTabRecentKey, L10n.S("Forward_TabRecent"));
            Set(app, ForwardTabFriendsKey, L10n.S("Forward_TabFriends"));
            Set(app, ForwardTabGroupsKey, L10n.S("Forward_TabGroups"));
            Set(app, ProfileEditRemarkKey, L10n.S("Profile_EditRemark"));
            Set(app, ProfileMuteOnKey, L10n.S("Profile_MuteOn"));
            Set(app, ProfileAutoDeleteKey, L10n.S("Profile_AutoDelete"));
            Set(app, ProfileAddFriendKey, L10n.S("Profile_AddFriend"));
            Set(app, ProfileBlockKey, L10n.S("Profile_Block"));
            Set(app, ProfileUnblockKey, L10n.S("Profile_Unblock"));
            Set(app, ProfileClearHistoryKey, L10n.S("Profile_ClearHistory"));
            Set(app, ProfileDeleteFriendKey, L10n.S("Profile_DeleteFriend"));
            Set(app, ProfileSectionGuestKey, L10n.S("Profile_SectionGuest"));
            Set(app, ProfileSectionFriendKey, L10n.S("Profile_SectionFriend"));
            Set(app, ProfileRemarkKey, L10n.S("Profile_Remark"));
            Set(app, ProfileMoreDetailsKey, L10n.S("Profile_MoreDetails"));
            Set(app, ProfileSignatureKey, L10n.S("Profile_Signature"));
            Set(app, ProfileChatKey, L10n.S("Profile_Chat"));
            Set(app, ProfileVoiceCallKey, L10n.S("Profile_VoiceCall"));
            Set(app, ProfileVideoCallKey, L10n.S("Profile_VideoCall"));
            Set(app, ProfileSendMessageKey, L10n.S("Profile_SendMessage"));
            Set(app, ProfileVoiceChatKey, L10n.S("Profile_VoiceChat"));
            Set(app, ProfileVideoChatKey, L10n.S("Profile_VideoChat"));
            // Each AutoClear id keeps the digits of its key: AutoClear1DayKey,
            // "L10n.AutoClear1Day", reads L10n.S("AutoClear_1Day").
            Set(app, AutoClear1DayKey, L10n.S("AutoClear_1Day"));
            Set(app, AutoClear7DaysKey, L10n.S("AutoClear_7Days"));
            Set(app, AutoClear30DaysKey, L10n.S("AutoClear_30Days"));
            Set(app, AutoClearNeverKey, L10n.S("AutoClear_Never"));
            Set(app, ChatInfoAddKey, L10n.S("ChatInfo_Add"));
            Set(app, ChatInfoGroupMembersKey, L10n.S("ChatInfo_GroupMembers"));
            Set(app, ChatInfoRenameGroupKey, L10n.S("ChatInfo_RenameGroup"));
            Set(app, ChatInfoGroupTypeKey, L10n.S("ChatInfo_GroupType"));
            Set(app, ChatInfoGroupPublicKey, L10n.S("ChatInfo_GroupPublic"));
            Set(app, ChatInfoGroupPrivateKey, L10n.S("ChatInfo_GroupPrivate"));
            Set(app, ChatInfoGroupNoticeKey, L10n.S("ChatInfo_GroupNotice"));
            Set(app, ChatInfoMuteNotificationsKey, L10n.S("ChatInfo_MuteNotifications"));
            Set(app, ChatInfoPinChatKey, L10n.S("ChatInfo_PinChat"));
            Set(app, ChatInfoSearchChatKey, L10n.S("ChatInfo_SearchChat"));
            Set(app, ChatInfoDismissGroupKey, L10n.S("ChatInfo_DismissGroup"));
            Set(app, ChatInfoLeaveGroupKey, L10n.S("ChatInfo_LeaveGroup"));
            Set(app, ChatInfoTransferGroupKey, L10n.S("ChatInfo_TransferGroup"));
            Set(app, ProfileSourceStrangerKey, L10n.S("Profile_SourceStranger"));
            Set(app, MainPinTopKey, L10n.S("Main_PinTop"));
            Set(app, MainMinimizeKey, L10n.S("Main_Minimize"));
            Set(app, MainMaximizeKey, L10n.S("Main_Maximize"));
            Set(app, MainProfileKey, L10n.S("Main_Profile"));
            Set(app, MainFriendRequestsKey, L10n.S("Main_FriendRequests"));
            Set(app, MainDeleteChatKey, L10n.S("Main_DeleteChat"));
            Set(app, MainEmptyNewFriendsKey, L10n.S("Main_EmptyNewFriends"));
            Set(app, MainViewFriendProfileKey, L10n.S("Main_ViewFriendProfile"));
            Set(app, MainCallKey, L10n.S("Main_Call"));
            Set(app, MainChatInfoKey, L10n.S("Main_ChatInfo"));
            Set(app, MainGuestVoipBlockedKey, L10n.S("Main_GuestVoipBlocked"));
            Set(app, MainAddAsFriendKey, L10n.S("Main_AddAsFriend"));
            Set(app, MainScrollToBottomKey, L10n.S("Main_ScrollToBottom"));
            Set(app, MainImageVideoKey, L10n.S("Main_ImageVideo"));
            Set(app, MainScreenshotKey, L10n.S("Main_Screenshot"));
            Set(app, MainFileKey, L10n.S("Main_File"));
            Set(app, MainContactCardKey, L10n.S("Main_ContactCard"));
            Set(app, MainUserCardKey, L10n.S("Main_UserCard"));
            Set(app, MainGroupCardKey, L10n.S("Main_GroupCard"));
            Set(app, MainForwardKey, L10n.S("Main_Forward"));
            Set(app, MainInitializingKey, L10n.S("Main_Initializing"));
            Set(app, MainSyncHintKey, L10n.S("Main_SyncHint"));
            Set(app, MainNetworkUnavailableKey, L10n.S("Main_NetworkUnavailable"));
            Set(app, CommonLoadingKey, L10n.S("Common_Loading"));
            Set(app, CommonLoadFailedKey, L10n.S("Common_LoadFailed"));
            Set(app, CommonNoResultsKey, L10n.S("Common_NoResults"));
            Set(app, SettingsTitleKey, L10n.S("Settings_Title"));
            Set(app, SettingsProfileSaveKey, L10n.S("Settings_ProfileSave"));
            Set(app, SettingsProfileGenderMaleKey, L10n.S("Settings_ProfileGenderMale"));
            Set(app, SettingsProfileGenderFemaleKey, L10n.S("Settings_ProfileGenderFemale"));
            Set(app, ChatInfoSearchKey, L10n.S("ChatInfo_Search"));
            Set(app, ChatInfoGroupProfileKey, L10n.S("ChatInfo_GroupProfile"));
            Set(app, BubbleTapContactCardKey, L10n.S("Bubble_TapContactCard"));
            Set(app, BubbleTapFileKey, L10n.S("Bubble_TapFile"));
            Set(app, BubbleTapImageKey, L10n.S("Bubble_TapImage"));
            Set(app, BubbleTapLocationKey, L10n.S("Bubble_TapLocation"));
            Set(app, BubbleTapReplayKey, L10n.S("Bubble_TapReplay"));
            Set(app, BubbleTapVideoKey, L10n.S("Bubble_TapVideo"));
            Set(app, BubbleTapVoiceKey, L10n.S("Bubble_TapVoice"));
            Set(app, BubbleEditedKey, L10n.S("Bubble_Edited"));
            Set(app, BubbleViewProfileKey, L10n.S("Bubble_ViewProfile"));
            Set(app, BubbleSendVoiceKey, L10n.S("Bubble_SendVoice"));
            Set(app, AddFriendVerifyPlaceholderKey, L10n.S("AddFriend_VerifyPlaceholder"));
            Set(app, AddFriendCharLimitHintKey, L10n.S("AddFriend_CharLimitHint"));
            Set(app, AddFriendSendRequestKey, L10n.S("AddFriend_SendRequest"));
            Set(app, BrowserQqLoginKey, L10n.S("Browser_QqLogin"));
            Set(app, HistSearchPlaceholderKey, L10n.S("HistSearch_Placeholder"));
            Set(app, ContactPickTitleKey, L10n.S("ContactPick_Title"));
            Set(app, FindFriendTitleKey, L10n.S("FindFriend_Title"));
            Set(app, FindFriendIdPlaceholderKey, L10n.S("FindFriend_IdPlaceholder"));
            Set(app, FindFriendStartSearchKey, L10n.S("FindFriend_StartSearch"));
            Set(app, RemarkEditRemarkNameLabelKey, L10n.S("RemarkEdit_RemarkNameLabel"));
            Set(app, FriendReqAcceptKey, L10n.S("FriendReq_Accept"));
            Set(app, FriendReqRejectKey, L10n.S("FriendReq_Reject"));
            Set(app, GroupEditGroupNameLabelKey, L10n.S("GroupEdit_GroupNameLabel"));
            Set(app, GroupEditNameMaxHintKey, L10n.S("GroupEdit_NameMaxHint"));
            Set(app, GroupEditNoticeMaxHintKey, L10n.S("GroupEdit_NoticeMaxHint"));
            Set(app, GroupEditNoticeOwnerOnlyKey, L10n.S("GroupEdit_NoticeOwnerOnly"));
            Set(app, ImgPrevTitleKey, L10n.S("ImgPrev_Title"));
            Set(app, ImgPrevPrevKey, L10n.S("ImgPrev_Prev"));
            Set(app, ImgPrevNextKey, L10n.S("ImgPrev_Next"));
            Set(app, VideoPlayTitleKey, L10n.S("VideoPlay_Title"));
            Set(app, VideoPlayPlayKey, L10n.S("VideoPlay_Play"));
            Set(app, VideoPlayPauseKey, L10n.S("VideoPlay_Pause"));
            Set(app, VideoPlayMuteKey, L10n.S("VideoPlay_Mute"));
            Set(app, VideoPlayUnmuteKey, L10n.S("VideoPlay_Unmute"));
            // Registration keys are set like all the others. Apply depends on no account or login
            // state, so this text exists before anyone signs in.
            Set(app, RegTitleKey, L10n.S("Reg_Title"));
            Set(app, RegUploadAvatarKey, L10n.S("Reg_UploadAvatar"));
            Set(app, RegUserRegisterKey, L10n.S("Reg_UserRegister"));
            Set(app, RegUsernamePlaceholderKey, L10n.S("Reg_UsernamePlaceholder"));
            Set(app, RegPasswordPlaceholderKey, L10n.S("Reg_PasswordPlaceholder"));
            Set(app, RegPhonePlaceholderKey, L10n.S("Reg_PhonePlaceholder"));
            Set(app, RegVerifyPlaceholderKey, L10n.S("Reg_VerifyPlaceholder"));
            Set(app, RegGetVerifyCodeKey, L10n.S("Reg_GetVerifyCode"));
            Set(app, RegRegisterNowKey, L10n.S("Reg_RegisterNow"));
            Set(app, RegLoginAccountKey, L10n.S("Reg_LoginAccount"));
            Set(app, RegAcceptTermsKey, L10n.S("Reg_AcceptTerms"));
            Set(app, UserInfoTitleKey, L10n.S("UserInfo_Title"));
            Set(app, UserInfoEditUserInfoKey, L10n.S("UserInfo_EditUserInfo"));
            Set(app, UserInfoAccountKey, L10n.S("UserInfo_Account"));
            Set(app, UserInfoPhoneKey, L10n.S("UserInfo_Phone"));
            Set(app, UserInfoGenderKey, L10n.S("UserInfo_Gender"));
            Set(app, UserInfoEmailKey, L10n.S("UserInfo_Email"));
            Set(app, UserInfoRegionKey, L10n.S("UserInfo_Region"));
            Set(app, UserInfoCreateTimeKey, L10n.S("UserInfo_CreateTime"));
            // These two Set calls close the list. Any key added to the class needs its own line
            // here, or its DynamicResource references stay empty.
            Set(app, TrtcWindowTitleKey, L10n.S("Trtc_WindowTitle"));
            Set(app, TrtcInviteMembersKey, L10n.S("Trtc_InviteMembers"));
        }

        /// <summary>
        /// Set checks Contains first so that Apply can run any number of times. On the first run
        /// each key is added, and later runs replace the stored text through the indexer. Replacing
        /// an entry in Application.Resources makes WPF refresh every DynamicResource that names
        /// that key, so open windows show the new text without being reloaded.
        /// </summary>
        private static void Set(Application app, string key, string value)
        {
            // Contains looks only at keys, not values, so the stored text is replaced even when it
            // already equals the new value.
            if (app.Resources.Contains(key))
                app.Resources[key] = value;
            else
                app.Resources.Add(key, value);
        }
    }
}
