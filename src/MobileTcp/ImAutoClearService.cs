/*
 * Keeps per-conversation auto-clear time ranges for friend and group chats in the local database
 * and in process-wide caches, and uses them to stamp outgoing messages, compute expiry for stored
 * messages and soft-delete expired rows. Settings arrive by four routes: local user changes (saved
 * locally, then sent over HTTP), roster sync at login, MT66/MT67 server system commands, and
 * friend TY98 messages. Roster sync writes the database directly, while the other routes go
 * through SaveLocalSetting, which also updates both caches, and then may raise SettingChanged.
 * GetTimeRange and ResolveExpirePolicy read through TimeRangeCache and ExpirePolicyCache, whose
 * entries stay until InvalidateExpirePolicyCache or a local save replaces them. The Mark methods
 * run at most once a minute per key and refresh the conversation preview when rows change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.LocalDb;
using PigeonChat.Localization;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// IM 消息自动清除服务。
///
/// 约定：
///   <list type="number">
///     <item>1 = 一天、7 = 一周、30 = 一个月、0 = 永久</item>
///     <item>服务器用 36500 表示永久，本地统一转换为 0；定时回收按消息入库日期 + timeRange 计算</item>
///     <item>ValidTime 作为消息字段发送，永久时为未来占位值，客户端不将其作为过期判据</item>
///   </list>
/// </summary>
public static class ImAutoClearService
{
    /// <summary>服务器表示永久的天数。</summary>
    public const int NeverDaysForServer = 36500;

    /// <summary>
    /// Sort value in a system message that means the auto-clear time changed; both the MT66 (group)
    /// and MT67 (friend) handlers compare against it.
    /// </summary>
    public const int SortAutoClearMessageTimeChanged = 7;

    /// <summary>
    /// Maps a throttle key such as "account|f|peer" to the local UTC milliseconds of the last pass
    /// it allowed; entries are overwritten and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ExpireThrottleMs = new(StringComparer.Ordinal);

    /// <summary>
    /// 过期判定节流窗口（毫秒）。同一会话 × 同一账号在该窗口内只跑一次过期回收，
    /// 避免 UI 频繁订阅/打开会话时全表扫描 + DOM 更新。
    /// 窗口取 1 分钟：1 分钟内用户感知“消息确已过期”的偏差可接受，
    /// 同时大幅缩短 UI 层看到真实剩余时间的延迟，避免“到时间但还显示内容”的观感。
    /// </summary>
    private const long ExpireThrottleWindowMs = 60000;

    /// <summary>调试：1 天压成 1 分钟，用于本地验证回收链路。</summary>
    public const bool DebugTreatOneDayAsOneMinute = false;

    /// <summary>服务器基准时间（毫秒）。</summary>
    private static long ServerNowMs() => ServerClock.NowMs();

    /// <summary>
    /// Returns true and records the time when the key has no entry or its last pass is at least
    /// ExpireThrottleWindowMs old. Example: a pass at t=0 is stored; a call at t=30000 returns
    /// false, and a call at t=60000 returns true and stores 60000. This uses the local clock, not
    /// ServerNowMs.
    /// </summary>
    private static bool TryAcquireExpireSlot(string key)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (ExpireThrottleMs.TryGetValue(key, out var last) && (now - last) < ExpireThrottleWindowMs)
            return false;

        ExpireThrottleMs[key] = now;
        return true;
    }

    /// <summary>会话过期策略：是否参与回收，以及时间范围天数。</summary>
    private readonly record struct ExpirePolicy(bool Eligible, int Days);

    /// <summary>
    /// Keyed by "g:" or "f:" plus the conversation id, so a friend and a group with the same id
    /// keep separate policies.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ExpirePolicy> ExpirePolicyCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the trimmed conversation id; the value is the normalized day count, where 0 means
    /// never.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> TimeRangeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once a full warm-up has loaded every stored range; from then on a miss in TimeRangeCache
    /// means no setting exists, and no query is made.
    /// </summary>
    private static volatile bool TimeRangeFullyWarmed;

    /// <summary>会话归属可能变化时调用，避免沿用进程内过期策略缓存。</summary>
    public static void InvalidateExpirePolicyCache(string? conversationUid = null)
    {
        // A blank id clears both caches and the warmed flag. A specific id removes only its two
        // policy entries and leaves TimeRangeCache untouched.
        if (string.IsNullOrWhiteSpace(conversationUid))
        {
            ExpirePolicyCache.Clear();
            TimeRangeCache.Clear();
            TimeRangeFullyWarmed = false;
            return;
        }

        var user = conversationUid.Trim();
        ExpirePolicyCache.TryRemove(ExpirePolicyKey(user, false), out _);
        ExpirePolicyCache.TryRemove(ExpirePolicyKey(user, true), out _);
    }

    /// <summary>
    /// Raised with the conversation id and the normalized days after a change has been saved
    /// locally.
    /// </summary>
    public static event Action<string, int>? SettingChanged;

    /// <summary>根据时间范围&quot;整天&quot;计算过期毫秒（0 天等同永久）。</summary>
    public static long CalculateExpireAt(long baseTimeMs, int days)
    {
        // Zero or negative days mean never, so the expiry is 0 rather than a timestamp.
        if (days <= 0)
            return 0;
        // Casting to long before multiplying keeps 30 days (2,592,000,000 ms) from overflowing
        // int. Example: base 1,000,000 with 7 days gives 1,000,000 + 604,800,000 = 605,800,000.
        return baseTimeMs + ((long)days) * 24 * 60 * 60 * 1000;
    }

    /// <summary>服务器用 36500 表示永久，本地统一转换为 0。</summary>
    public static int NormalizeTimeRange(int autoClearMessageTime)
    {
        // Only the exact value 36500 maps to 0; every other value, including a negative one,
        // passes through unchanged.
        if (autoClearMessageTime == NeverDaysForServer)
            return 0;
        return autoClearMessageTime;
    }

    /// <summary>
    /// Values other than 1, 7 and 30 go through the format string; 14, for example, becomes the
    /// localized "14 days" pattern.
    /// </summary>
    private static string FormatRangeText(int timeRangeDays) => timeRangeDays switch
    {
        1 => L10n.S("AutoClear_1Day"),
        7 => L10n.S("AutoClear_7Days"),
        30 => L10n.S("AutoClear_30Days"),
        _ => L10n.F("AutoClear_DaysFormat", timeRangeDays),
    };

    /// <summary>聊天窗系统卡片展示文案。</summary>
    public static string FormatHintText(string? changedByNickName, int timeRangeDays)
    {
        // A missing or blank nickname is replaced by the localized peer fallback, so the hint
        // always has someone to name.
        var who = string.IsNullOrWhiteSpace(changedByNickName)
            ? L10n.S("AutoClear_PeerFallback")
            : changedByNickName.Trim();
        // Zero or negative days produce the "closed" hint instead of a range.
        if (timeRangeDays <= 0)
            return L10n.F("AutoClear_ClosedHint", who);
        return L10n.F("AutoClear_SetHint", who, FormatRangeText(timeRangeDays));
    }

    /// <summary>左侧会话列表标签文案。</summary>
    public static string? FormatConversationLabel(int timeRangeDays) => timeRangeDays switch
    {
        1 => "1D",
        7 => "1W",
        30 => "1M",
        _ => null,
    };

    /// <summary>群资料/好友资料面板等侧栏展示值（跟界面语言切换）。</summary>
    public static string FormatSidebarValue(int timeRangeDays) => timeRangeDays switch
    {
        1 => L10n.S("AutoClear_1Day"),
        7 => L10n.S("AutoClear_7Days"),
        30 => L10n.S("AutoClear_30Days"),
        _ => L10n.S("AutoClear_Never"),
    };

    /// <summary>
    /// Returns 0 for a blank id or an uninitialized database. Otherwise it serves from
    /// TimeRangeCache, then from the warmed flag, then from a single database read that it caches.
    /// </summary>
    public static int GetTimeRange(string? peerUid)
    {
        var user = peerUid?.Trim();
        if (string.IsNullOrEmpty(user) || !DatabaseKeyManager.IsInitialized)
            return 0;

        if (TimeRangeCache.TryGetValue(user, out var cached))
            return cached;

        // After a full warm-up, a miss means no stored setting, so 0 is cached to skip any later
        // database read for this id.
        if (TimeRangeFullyWarmed)
        {
            TimeRangeCache[user] = 0;
            return 0;
        }

        // The account comes from the login settings and is not checked for blank before the read.
        var account = MobileTcpDebugLoginSettings.LoginUserId;
        try
        {
            using var ctx = LocalDbContext.Open(account);
            var range = AutoClearSettingsRepository.GetTimeRange(ctx.Connection, account, user);
            TimeRangeCache[user] = range;
            return range;
        }
        catch (Exception ex)
        {
            // Failures are logged and return 0 without caching, so the next call tries the
            // database again.
            MobileTcpDebugLoginService.LogStatic($"auto-clear get timeRange failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Opens a read-only context first. Any exception, including one from the warm-up itself, falls
    /// back to a read-write open; a second failure is only logged.
    /// </summary>
    public static void WarmTimeRangeCache(string? accountUid)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
            return;
        try
        {
            using var ctx = LocalDbContext.OpenReadOnly(accountUid);
            WarmTimeRangeCache(ctx.Connection, accountUid);
        }
        catch
        {
            try
            {
                using var ctx = LocalDbContext.Open(accountUid);
                WarmTimeRangeCache(ctx.Connection, accountUid);
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"auto-clear warm timeRange cache failed: {ex.Message}");
            }
        }
    }

    /// <summary>在调用方已持有连接（含只读快照）时批量预热，供全量会话排序使用。</summary>
    public static void WarmTimeRangeCache(Microsoft.Data.Sqlite.SqliteConnection? connection, string accountUid)
    {
        // Existing cache entries are overwritten by stored rows but are not cleared, so ids that
        // are missing from the query keep their earlier cached values.
        if (connection == null || string.IsNullOrWhiteSpace(accountUid))
            return;

        foreach (var kv in AutoClearSettingsRepository.QueryAllTimeRanges(connection, accountUid))
            TimeRangeCache[kv.Key] = kv.Value;

        // Set only after the loop finishes, so an exception part-way leaves the flag false and
        // GetTimeRange keeps querying on misses.
        TimeRangeFullyWarmed = true;
    }

    /// <summary>
    /// The prefix keeps friend and group policies for the same id apart.
    /// </summary>
    private static string ExpirePolicyKey(string conversationUid, bool isGroupChat)
        => (isGroupChat ? "g:" : "f:") + conversationUid;

    /// <summary>
    /// Whatever policy is resolved is cached, including the ineligible fallback from a failed load.
    /// It stays until InvalidateExpirePolicyCache removes it or SaveLocalSetting overwrites it.
    /// </summary>
    private static ExpirePolicy ResolveExpirePolicy(string conversationUid, bool isGroupChat)
    {
        var key = ExpirePolicyKey(conversationUid, isGroupChat);
        if (ExpirePolicyCache.TryGetValue(key, out var cached))
            return cached;

        // Group chats are always eligible, and their days come from GetTimeRange. Friend chats are
        // eligible only when LoadFriendExpirePolicy confirms a friendship.
        var policy = isGroupChat
            ? new ExpirePolicy(true, GetTimeRange(conversationUid))
            : LoadFriendExpirePolicy(conversationUid);

        ExpirePolicyCache[key] = policy;
        return policy;
    }

    private static ExpirePolicy LoadFriendExpirePolicy(string peerUid)
    {
        var user = peerUid?.Trim();
        // The local user, a system admin, a blank id or an uninitialized database never take part
        // in auto-clear.
        if (string.IsNullOrEmpty(user) ||
            PigeonChat.Utils.PeerRelationHelper.IsLocalUser(user) ||
            PigeonChat.Utils.PeerRelationHelper.IsSystemAdmin(user) ||
            !DatabaseKeyManager.IsInitialized)
        {
            return new ExpirePolicy(false, 0);
        }

        var account = MobileTcpDebugLoginSettings.LoginUserId;
        if (string.IsNullOrWhiteSpace(account))
            return new ExpirePolicy(false, 0);

        try
        {
            using var ctx = LocalDbContext.Open(account);
            // A peer who is not a friend is ineligible, so messages from that peer never expire
            // here.
            if (!FriendRepository.IsFriend(ctx.Connection, account, user))
                return new ExpirePolicy(false, 0);

            var range = AutoClearSettingsRepository.GetTimeRange(ctx.Connection, account, user);
            // Stores the range it read so that GetTimeRange reuses it without another query.
            TimeRangeCache[user] = range;
            return new ExpirePolicy(true, range);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"auto-clear load friend policy failed: {ex.Message}");
            return new ExpirePolicy(false, 0);
        }
    }

    /// <summary>
    /// 发送新消息时统一补发 ValidTime，客户端清理仍以时间范围回首算为准。
    /// </summary>
    public static void ApplyValidTime(MsgBody4Friend body, string peerUid)
        => body.ValidTime = ResolveValidTimeForConversation(peerUid);

    /// <summary>
    /// Same as the friend overload; the group id is looked up in the same TimeRangeCache.
    /// </summary>
    public static void ApplyValidTime(MsgBody4Group body, string groupId)
        => body.ValidTime = ResolveValidTimeForConversation(groupId);

    /// <summary>基于服务器基准 + 时间范围&quot;整天&quot;语义；0 天时返回约 100 年后的永久占位。</summary>
    private static long ResolveValidTimeForConversation(string conversationUid)
    {
        // Uses the server clock so that ValidTime lines up with timestamps assigned by the server.
        var now = ServerNowMs();
        var days = GetTimeRange(conversationUid);
        // For "never", sends now + 3,153,600,000,000 ms (315,360,000 s × 10, about 100 years) as a
        // placeholder, which IsNeverValidTimeSentinel on the receiving side recognizes.
        if (days <= 0)
            return now + 315360000L * 1000 * 10;

        return CalculateExpireAt(now, days);
    }

    /// <summary>
    /// 收到「占位未来时间」不当作过期线，按消息日期 + 时间范围重算。
    /// </summary>
    public static long ResolveExpireTime(long? validTime, string conversationUid, long messageDateMs, bool isGroup = false)
    {
        // Ineligible conversations return 0 before ValidTime is looked at, so even a real
        // ValidTime is ignored for them.
        var policy = ResolveExpirePolicy(conversationUid, isGroup);
        if (!policy.Eligible)
            return 0;

        // A positive ValidTime below the sentinel range is used as the expiry as it stands. A
        // missing, zero or sentinel value falls through to a recomputation from the message date.
        if (validTime is > 0 && !IsNeverValidTimeSentinel(validTime.Value, messageDateMs))
            return validTime.Value;

        // Example: message date 1,000,000 with 1 day gives 1,000,000 + 86,400,000 = 87,400,000;
        // with 0 days the result is 0 (never).
        var days = policy.Days;
        if (days <= 0)
            return 0;

        return CalculateExpireAt(messageDateMs, days);
    }

    private static bool IsNeverValidTimeSentinel(long validTimeMs, long messageDateMs)
    {
        // 接近或大于「消息时间 + 3153600000000」（约 100 年）的占位视为永久哨兵，按 0 天处理。
        var healthyBase = messageDateMs > 0 ? messageDateMs : ServerNowMs();
        // The threshold is the base plus about 100 years, matching the placeholder built in
        // ResolveValidTimeForConversation.
        var sentinelThreshold = healthyBase + 3153600000000L;
        // A one-day margin allows for a message date later than the send time. A placeholder made
        // at send time S, with message date M, counts as never while M − S ≤ 86,400,000 ms.
        return validTimeMs >= sentinelThreshold - 86400000L;
    }

    /// <summary>
    /// Returns false for a blank id or a failed HTTP update. It throws when the peer is not a
    /// friend or when days is not 0, 1, 7 or 30.
    /// </summary>
    public static async Task<bool> SetFriendAutoClearDaysAsync(
        string? friendUid,
        int days,
        CancellationToken cancellationToken = default)
    {
        var peer = friendUid?.Trim();
        if (string.IsNullOrEmpty(peer))
            return false;

        if (!PigeonChat.Utils.PeerRelationHelper.IsFriend(peer))
            throw new InvalidOperationException(L10n.S("AutoClear_FriendsOnly"));

        if (days is not (0 or 1 or 7 or 30))
            throw new ArgumentOutOfRangeException(nameof(days), L10n.S("AutoClear_InvalidRange"));

        var account = MobileTcpDebugLoginSettings.LoginUserId;

        // The local save happens before the request. When the HTTP update fails, the new value
        // stays saved locally while the method returns false and SettingChanged is not raised.
        SaveLocalSetting(account, peer, 0, days);
        // The server expects 36500 for never, so a local 0 is converted before sending.
        var serverDays = days == 0 ? NeverDaysForServer : days;
        if (!await ImHttpApi.UpdateFriendAutoClearTimeAsync(account, peer, serverDays, cancellationToken))
            return false;

        // Raised only after the server accepted the change.
        SettingChanged?.Invoke(peer, days);
        MobileTcpDebugLoginService.LogStatic($"auto-clear set ok peer={peer}, days={days}, serverDays={serverDays}");
        return true;
    }

    /// <summary>
    /// Like the friend version, but the ownership check runs first and the conversation type saved
    /// is 2.
    /// </summary>
    public static async Task<bool> SetGroupAutoClearDaysAsync(
        string? groupId,
        int days,
        CancellationToken cancellationToken = default)
    {
        var gid = groupId?.Trim();
        if (string.IsNullOrEmpty(gid))
            return false;

        if (days is not (0 or 1 or 7 or 30))
            throw new ArgumentOutOfRangeException(nameof(days), L10n.S("AutoClear_InvalidRange"));

        var account = MobileTcpDebugLoginSettings.LoginUserId;

        // 本地先判群主，避免白发请求；HTTP 仍会做服务器侧校验
        if (DatabaseKeyManager.IsInitialized)
        {
            // The local owner check runs only when the database is initialized. An exception from
            // opening the context is not caught here and reaches the caller.
            using var ctx = LocalDbContext.Open(account);
            if (!GroupRepository.IsGroupOwner(ctx.Connection, account, gid))
                throw new InvalidOperationException(L10n.S("AutoClear_NoPermission"));
        }

        SaveLocalSetting(account, gid, 2, days);
        var serverDays = days == 0 ? NeverDaysForServer : days;
        // The argument order here is group id, then account, which differs from the friend call.
        if (!await ImHttpApi.UpdateGroupAutoClearTimeAsync(gid, account, serverDays, cancellationToken))
            return false;

        SettingChanged?.Invoke(gid, days);
        MobileTcpDebugLoginService.LogStatic($"group auto-clear set ok gid={gid}, days={days}, serverDays={serverDays}");
        return true;
    }

    /// <summary>
    /// conversationType is 0 for friend chats and 2 for group chats in every caller here. The
    /// expire time stored is now plus the range, or 0 for never.
    /// </summary>
    public static void SaveLocalSetting(string accountUid, string conversationUid, int conversationType, int timeRangeDays)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(conversationUid))
            return;

        var now = ServerNowMs();
        var expireAt = CalculateExpireAt(now, timeRangeDays);
        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            AutoClearSettingsRepository.UpsertSetting(ctx.Connection, accountUid, conversationUid, conversationType, timeRangeDays, now, expireAt);
            // Both caches are updated only after a successful upsert, and the policy is set to
            // eligible whatever the conversation's friend status.
            var isGroupChat = conversationType == 2;
            ExpirePolicyCache[ExpirePolicyKey(conversationUid, isGroupChat)] = new ExpirePolicy(true, timeRangeDays);
            // TimeRangeCache is keyed by the trimmed id, while the policy key above uses the id as
            // passed in.
            TimeRangeCache[conversationUid.Trim()] = timeRangeDays;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"auto-clear local save failed: {ex.Message}");
        }
    }

    /// <summary>Roster 快速登录：从好友列表同步时间范围到本地。</summary>
    public static void SyncFromRosterFriends(string accountUid, IEnumerable<ImRosterFriend> friends)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
            return;

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var now = ServerNowMs();
            // One open context serves the whole list. An exception stops the loop, so friends
            // later in the list are not saved, and the error is logged.
            foreach (var friend in friends)
            {
                // Null entries, entries without a user id and entries without a time value are
                // skipped, so a missing value never overwrites a stored setting.
                if (friend?.UserId is null)
                    continue;
                if (!friend.AutoClearMessageTime.HasValue)
                    continue;

                var days = NormalizeTimeRange(friend.AutoClearMessageTime.Value);
                var expireAt = CalculateExpireAt(now, days);
                // Written straight to the database. Neither cache nor SettingChanged is touched,
                // so cached values read earlier stay until they are invalidated.
                AutoClearSettingsRepository.UpsertSetting(ctx.Connection, accountUid, friend.UserId, 0, days, now, expireAt);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"auto-clear roster sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 从群列表同步时间范围到本地。
    /// </summary>
    public static void SyncFromRosterGroups(string accountUid, IEnumerable<ImGroupInfo> groups)
    {
        // Mirrors SyncFromRosterFriends for groups, saving with conversation type 2.
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
            return;

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var now = ServerNowMs();
            foreach (var group in groups)
            {
                if (group?.GroupId is null)
                    continue;
                if (!group.AutoClearMessageTime.HasValue)
                    continue;

                var days = NormalizeTimeRange(group.AutoClearMessageTime.Value);
                var expireAt = CalculateExpireAt(now, days);
                AutoClearSettingsRepository.UpsertSetting(ctx.Connection, accountUid, group.GroupId, 2, days, now, expireAt);
            }
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"auto-clear group roster sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false only when the protocol is not a type-2 MT66 frame with content. Once it is
    /// one, it returns true even when parsing fails, and systemMessage then stays null.
    /// </summary>
    public static bool TryHandleMt66(Protocal protocal, out ImIncomingGroupMessage? systemMessage)
    {
        systemMessage = null;
        if (protocal.Type != 2 || protocal.Typeu != UserProtocalsType.Mt66OfGroupSyscmdCommonInfoFromServer || string.IsNullOrWhiteSpace(protocal.DataContent))
            return false;

        // The group body wraps a second JSON payload in Message, which is parsed as the system
        // message below.
        var body = MsgBody4Group.FromJson(protocal.DataContent);
        if (body == null || string.IsNullOrWhiteSpace(body.ToGroupId))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 parse body failed");
            return true;
        }

        var groupId = body.ToGroupId;
        var systemMsg = GroupSystemMessage.FromJson(body.Message);
        if (systemMsg == null)
        {
            MobileTcpDebugLoginService.LogStatic("MT66 system msg parse failed");
            return true;
        }

        // Sorts other than auto-clear are handed to their own services, which set systemMessage
        // and the return value themselves.
        if (systemMsg.Sort == GroupSystemMessage.SortCreateGroup)
            return ImCreateGroupService.TryApplyMt66CreateGroup(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortInviteMembers)
            return ImGroupMemberManageService.TryApplyMt66InviteMembers(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupNameChanged)
            return ImGroupNameService.TryApplyMt66GroupNameChanged(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupNoticeChanged)
            return ImGroupNoticeService.TryApplyMt66GroupNoticeChanged(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupAvatarChanged)
            return ImGroupAvatarService.TryApplyMt66GroupAvatarChanged(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupTypeChanged)
            return ImGroupTypeService.TryApplyMt66GroupTypeChanged(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupOwnerChanged)
            return ImGroupTransferService.TryApplyMt66OwnerChanged(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortRemoveMembers)
            return ImGroupLeaveService.TryApplyMt66RemoveMembers(protocal, body, systemMsg, out systemMessage);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupDismissed)
            return ImGroupDismissService.TryApplyMt66Dismissed(protocal, body, systemMsg, out systemMessage);

        // Unknown sorts are logged and consumed with no system message.
        if (systemMsg.Sort != SortAutoClearMessageTimeChanged)
        {
            MobileTcpDebugLoginService.LogStatic($"MT66 ignore sort={systemMsg.Sort}, reason={systemMsg.Reason}");
            return true;
        }

        if (!TryBuildAutoClearHint(systemMsg, out var days, out var hint))
        {
            MobileTcpDebugLoginService.LogStatic("MT66 autoClear fields invalid");
            return true;
        }

        var account = MobileTcpDebugLoginSettings.LoginUserId;
        // The setting is saved and announced before the chat hint is built, so the caches already
        // hold the new range when the UI renders it.
        SaveLocalSetting(account, groupId, 2, days);
        SettingChanged?.Invoke(groupId, days);

        // A missing fingerprint becomes an empty string, and a blank parent fingerprint falls back
        // to the message's own fingerprint.
        var fp = protocal.FingerPrint ?? string.Empty;
        var parentFp = string.IsNullOrWhiteSpace(body.ParentFingerPrint) ? fp : body.ParentFingerPrint;
        // Sender falls back from the body to the protocol From field; a sender equal to the
        // current account marks the message as a multi-device sync.
        var from = body.FromUserId ?? protocal.From ?? string.Empty;
        // SenderDisplayName trims the nickname, which TryBuildAutoClearHint has already required
        // to be non-blank. ServerTimestamp prefers the protocol time when it is positive.
        systemMessage = new ImIncomingGroupMessage
        {
            FingerPrint = fp,
            ProtocolFingerPrint = fp,
            ParentFingerPrint = parentFp,
            FromUserId = from,
            GroupId = groupId,
            SenderDisplayName = systemMsg.ChangedByNickName?.Trim() ?? from,
            PlainText = hint,
            MessageType = MobileTcpConst.MsgTypeSystemInfo,
            ServerTimestamp = protocal.Sm > 0 ? protocal.Sm : ServerNowMs(),
            IsSelfMultiDeviceSync = string.Equals(from, account, StringComparison.Ordinal),
        };

        MobileTcpDebugLoginService.LogStatic($"MT66 auto-clear applied gid={groupId}, days={days}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    /// <summary>
    /// 已持久化的历史系统消息按当前 UI 语言重算展示文案；不支持的 sort 保留原文。
    /// </summary>
    public static string ResolveGroupSystemDisplayText(string? groupId, string? plainText, bool applyLocalSetting = false)
    {
        // Null or blank text is returned as is, with null becoming an empty string.
        if (string.IsNullOrWhiteSpace(plainText))
            return plainText ?? string.Empty;

        // Tries the group JSON shape first, then the user shape converted to a group message. Text
        // that neither can parse is returned unchanged.
        var systemMsg = GroupSystemMessage.FromJson(plainText)
            ?? ToGroupSystemMessage(UserSystemMessage.FromJson(plainText));
        if (systemMsg == null)
            return plainText;

        if (systemMsg.Sort == GroupSystemMessage.SortCreateGroup)
            return ImCreateGroupService.FormatCreatedHint(systemMsg.OwnerNickName);

        if (systemMsg.Sort == GroupSystemMessage.SortInviteMembers)
            return ImGroupMemberManageService.FormatInviteHint(systemMsg.Invited, systemMsg.BeInvited);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupNameChanged)
            return ImGroupNameService.FormatNameChangedHint(systemMsg.ChangedByNickName, systemMsg.NewGroupName);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupNoticeChanged)
            return ImGroupNoticeService.FormatNoticeChangedHint(systemMsg.ChangedByNickName, systemMsg.GroupNotice);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupAvatarChanged)
            return ImGroupAvatarService.FormatAvatarChangedHint(systemMsg.ChangedByNickName);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupTypeChanged)
            return ImGroupTypeService.FormatTypeChangedHint(systemMsg.ChangedByNickName, systemMsg.GroupType);

        if (systemMsg.Sort == GroupSystemMessage.SortGroupDismissed)
            return ImGroupDismissService.FormatDismissedHint(systemMsg.DismissedByNickName);

        // Any sort not matched above and not equal to the auto-clear sort returns the stored text
        // unchanged.
        if (systemMsg.Sort != SortAutoClearMessageTimeChanged)
            return plainText;

        if (!TryBuildAutoClearHint(systemMsg, out var days, out var hint))
            return plainText;

        // Only when the caller asks for it and gives a group id is the parsed range saved again
        // and SettingChanged raised; otherwise only the text is rebuilt.
        if (applyLocalSetting && !string.IsNullOrWhiteSpace(groupId))
        {
            SaveLocalSetting(MobileTcpDebugLoginSettings.LoginUserId, groupId, 2, days);
            SettingChanged?.Invoke(groupId, days);
        }

        return hint;
    }

    /// <summary>
    /// Copies only the four fields the auto-clear path reads, so other sort-specific fields stay at
    /// their defaults.
    /// </summary>
    private static GroupSystemMessage? ToGroupSystemMessage(UserSystemMessage? msg)
    {
        if (msg == null)
            return null;

        return new GroupSystemMessage
        {
            Sort = msg.Sort,
            Reason = msg.Reason,
            ChangedByNickName = msg.ChangedByNickName,
            AutoClearMessageTime = msg.AutoClearMessageTime,
        };
    }

    private static bool TryBuildAutoClearHint(GroupSystemMessage systemMsg, out int timeRange, out string hint)
    {
        timeRange = 0;
        hint = string.Empty;

        // Needs a non-blank nickname and a numeric AutoClearMessageTime string. For example, "abc"
        // fails, while "36500" succeeds as 0 and yields the closed hint.
        if (string.IsNullOrWhiteSpace(systemMsg.ChangedByNickName)
            || string.IsNullOrWhiteSpace(systemMsg.AutoClearMessageTime)
            || !int.TryParse(systemMsg.AutoClearMessageTime, out var rawDays))
            return false;

        timeRange = NormalizeTimeRange(rawDays);
        hint = FormatHintText(systemMsg.ChangedByNickName, timeRange);
        return true;
    }

    /// <summary>
    /// Friend counterpart of TryHandleMt66 that handles only the auto-clear sort. It returns true
    /// for every MT67 frame with content, even when nothing is applied.
    /// </summary>
    public static bool TryHandleMt67(Protocal protocal, out ImIncomingFriendMessage? systemMessage)
    {
        systemMessage = null;
        if (protocal.Type != 2 || protocal.Typeu != UserProtocalsType.Mt67OfUserSyscmdCommonInfoFromServer || string.IsNullOrWhiteSpace(protocal.DataContent))
            return false;

        var body = MsgBody4Friend.FromJson(protocal.DataContent);
        if (body == null || string.IsNullOrWhiteSpace(body.FromUserId) || string.IsNullOrWhiteSpace(body.ToUserId))
        {
            MobileTcpDebugLoginService.LogStatic("MT67 parse body failed");
            return true;
        }

        var systemMsg = UserSystemMessage.FromJson(body.Message);
        // A missing system message or any other sort is logged and consumed without a hint.
        if (systemMsg == null || systemMsg.Sort != SortAutoClearMessageTimeChanged)
        {
            MobileTcpDebugLoginService.LogStatic($"MT67 ignore sort={systemMsg?.Sort}, reason={systemMsg?.Reason}");
            return true;
        }

        if (string.IsNullOrWhiteSpace(systemMsg.ChangedByNickName)
            || string.IsNullOrWhiteSpace(systemMsg.AutoClearMessageTime)
            || !int.TryParse(systemMsg.AutoClearMessageTime, out var rawDays))
        {
            MobileTcpDebugLoginService.LogStatic("MT67 autoClear fields invalid");
            return true;
        }

        var account = MobileTcpDebugLoginSettings.LoginUserId;
        // When this account sent the change, the peer is the recipient; otherwise it is the
        // sender. Example: account A and From=A, To=B give peer B.
        var peer = string.Equals(account, body.FromUserId, StringComparison.Ordinal)
            ? body.ToUserId
            : body.FromUserId;
        var days = NormalizeTimeRange(rawDays);

        // The friend setting is saved with type 0 and announced before the hint message is built.
        SaveLocalSetting(account, peer, 0, days);
        SettingChanged?.Invoke(peer, days);

        var serverTime = protocal.Sm > 0 ? protocal.Sm : ServerNowMs();
        var hint = FormatHintText(systemMsg.ChangedByNickName, days);
        // The hint is always shown as coming from the peer to this account, with the multi-device
        // flag false, whichever side sent the change.
        systemMessage = new ImIncomingFriendMessage
        {
            FingerPrint = protocal.FingerPrint ?? string.Empty,
            FromUserId = peer,
            ToUserId = account,
            PlainText = hint,
            MessageType = MobileTcpConst.MsgTypeSystemInfo,
            ServerTimestamp = serverTime,
            IsSelfMultiDeviceSync = false,
            ChatType = MobileTcpConst.ChatTypeFriendInt,
            SenderNickName = systemMsg.ChangedByNickName,
        };

        MobileTcpDebugLoginService.LogStatic($"MT67 auto-clear applied peer={peer}, days={days}, hintLen={hint?.Length ?? 0}");
        return true;
    }

    /// <summary>好友发起的 TY98：更新时间范围，并转换为系统提示消息。</summary>
    public static ImIncomingFriendMessage ApplyIncomingTy98(ImIncomingFriendMessage incoming)
    {
        // On a multi-device sync the message was sent by this account, so the peer is the
        // recipient.
        var peer = incoming.IsSelfMultiDeviceSync ? incoming.ToUserId : incoming.FromUserId;
        var data = AutoClearMessageData.FromJson(incoming.PlainText);
        // A missing or unparsable payload gives 0 days, which the hint shows as the closed state.
        var days = NormalizeTimeRange(data?.AutoClearMessageTime ?? 0);

        // Saves only when ChatType is not 1, the peer is non-blank and the peer is a friend.
        if (incoming.ChatType != 1
            && (string.IsNullOrWhiteSpace(peer) || PigeonChat.Utils.PeerRelationHelper.IsFriend(peer))
            && !string.IsNullOrWhiteSpace(peer))
        {
            SaveLocalSetting(MobileTcpDebugLoginSettings.LoginUserId, peer, 0, days);
            SettingChanged?.Invoke(peer, days);
        }

        // The payload's own notification text takes priority; otherwise the hint is built from the
        // sender's nickname or the peer fallback.
        var hint = !string.IsNullOrWhiteSpace(data?.NotificationContent)
            ? data!.NotificationContent!
            : FormatHintText(incoming.SenderNickName ?? L10n.S("AutoClear_PeerFallback"), days);

        // Returns a new system-info message that keeps the original's ids, timestamps, metadata
        // and ValidTime and replaces only the text and type.
        return new ImIncomingFriendMessage
        {
            FingerPrint = incoming.FingerPrint,
            FromUserId = incoming.FromUserId,
            ToUserId = incoming.ToUserId,
            PlainText = hint,
            MessageType = MobileTcpConst.MsgTypeSystemInfo,
            ServerTimestamp = incoming.ServerTimestamp,
            IsSelfMultiDeviceSync = incoming.IsSelfMultiDeviceSync,
            ChatType = incoming.ChatType,
            SenderNickName = incoming.SenderNickName,
            QuoteMeta = incoming.QuoteMeta,
            ForwardMeta = incoming.ForwardMeta,
            ValidTime = incoming.ValidTime,
        };
    }

    /// <summary>
    /// Returns how many rows were marked. It returns 0 for invalid input, a throttled call or an
    /// error, and these cases cannot be told apart from having nothing expired.
    /// </summary>
    public static int MarkExpiredFriendMessages(string accountUid, string peerUid)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(peerUid))
            return 0;

        // The slot is taken before the database work, so a failing pass still blocks retries for
        // this conversation for a minute.
        if (!TryAcquireExpireSlot($"{accountUid}|f|{peerUid}"))
            return 0;

        var now = ServerNowMs();

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var rows = ChatMessageRepository.MarkExpiredFriendMessagesAsDeleted(ctx.Connection, accountUid, peerUid, now);
            // The conversation preview is rebuilt from the newest remaining message only when rows
            // were marked, so the list stops showing an expired message.
            if (rows > 0)
            {
                var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(ctx.Connection, accountUid, peerUid);
                ConversationRepository.RefreshSingleChatLatestPreview(ctx.Connection, accountUid, peerUid, latest, 0);
            }

            return rows;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"mark expired messages failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Group counterpart of MarkExpiredFriendMessages, with its own "|g|" throttle key.
    /// </summary>
    public static int MarkExpiredGroupMessages(string accountUid, string groupId)
    {
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid) || string.IsNullOrWhiteSpace(groupId))
            return 0;

        if (!TryAcquireExpireSlot($"{accountUid}|g|{groupId}"))
            return 0;

        var now = ServerNowMs();

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            var rows = ChatMessageRepository.MarkExpiredGroupMessagesAsDeleted(ctx.Connection, accountUid, groupId, now);
            if (rows > 0)
            {
                var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(ctx.Connection, accountUid, groupId);
                ConversationRepository.RefreshGroupChatLatestPreview(ctx.Connection, accountUid, groupId, latest, 0);
            }

            return rows;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"mark expired group messages failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Sweeps every session with expired messages in one context and reports the rows marked and
    /// the ids affected. An invalid input, a throttled call or a failure returns an empty result.
    /// </summary>
    public static ExpiredAccountCleanupResult MarkExpiredAcrossAccount(string accountUid)
    {
        var result = new ExpiredAccountCleanupResult();
        if (!DatabaseKeyManager.IsInitialized || string.IsNullOrWhiteSpace(accountUid))
            return result;

        // The "|all" key is throttled separately, so a sweep does not block per-conversation
        // passes, and per-conversation passes do not block a sweep.
        if (!TryAcquireExpireSlot($"{accountUid}|all"))
            return result;

        var now = ServerNowMs();

        try
        {
            using var ctx = LocalDbContext.Open(accountUid);
            // The lists of affected sessions are gathered with the same server time used for
            // marking, so the two steps agree on what has expired.
            ChatMessageRepository.ListSessionsWithExpiredMessages(ctx.Connection, accountUid, now, out var friendUids, out var groupIds);

            var markedFriend = 0;
            var markedGroup = 0;
            var affFriend = new List<string>();
            var affGroup = new List<string>();

            // Each session is marked directly, not through MarkExpiredFriendMessages, so
            // per-conversation throttling does not apply inside the sweep.
            foreach (var peer in friendUids)
            {
                var rows = ChatMessageRepository.MarkExpiredFriendMessagesAsDeleted(ctx.Connection, accountUid, peer, now);
                if (rows > 0)
                {
                    markedFriend += rows;
                    affFriend.Add(peer);
                    var latest = ChatMessageRepository.TryLoadLatestFriendMessageForPeer(ctx.Connection, accountUid, peer);
                    ConversationRepository.RefreshSingleChatLatestPreview(ctx.Connection, accountUid, peer, latest, 0);
                }
            }

            foreach (var gid in groupIds)
            {
                var rows = ChatMessageRepository.MarkExpiredGroupMessagesAsDeleted(ctx.Connection, accountUid, gid, now);
                if (rows > 0)
                {
                    markedGroup += rows;
                    affGroup.Add(gid);
                    var latest = ChatMessageRepository.TryLoadLatestGroupMessageForGroup(ctx.Connection, accountUid, gid);
                    ConversationRepository.RefreshGroupChatLatestPreview(ctx.Connection, accountUid, gid, latest, 0);
                }
            }

            // Counts and ids cover only sessions where at least one row was marked.
            return new ExpiredAccountCleanupResult
            {
                MarkedFriendRows = markedFriend,
                MarkedGroupRows = markedGroup,
                AffectedFriendUids = affFriend,
                AffectedGroupIds = affGroup,
            };
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"mark expired across account failed: {ex.Message}");
            // When an exception occurs, the empty result is returned, so rows marked earlier in
            // the sweep are not reported.
            return result;
        }
    }
}
