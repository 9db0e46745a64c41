/*
 * Wraps the server's IM HTTP endpoints for friends, groups, profile fields, login devices, upload
 * presigning and message history. Each call builds a JsonObject of fields, serializes it into the
 * newData string, and wraps that in an envelope with processorId, jobDispatchId, actionId, token
 * and a fixed device value. Writes go through PostDataServerRawAsync to the common controller URL,
 * and reads go through PostReadServerRawAsync to the read controller URL. Both post to
 * "/rest_post", throw on a non-success HTTP status, and hand the parsed body to the login
 * service's auth-failure hook. Callers then check the success flag and unwrap returnValue, which
 * can arrive either as a JSON node or as a string holding JSON.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using PigeonChat.Infrastructure;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.MobileTcp;

/// <summary>
/// IM 业务 HTTP（读/写请求）。
/// </summary>
public static class ImHttpApi
{
    /// <summary>
    /// Envelope ids shared by the methods below. Every request sends a processorId, jobDispatchId
    /// and actionId, and several calls pass literal numbers in place of these names.
    /// </summary>
    private const int ProcessorLogic = 1008;
    private const int ProcessorGroupChat = 1016;
    private const int JobRoster = 2;
    private const int JobFriendInfo = 3;
    private const int JobGroupQueryMgr = 25;
    private const int JobLogicGroupBaseMgr = 24;
    private const int JobLogicCommonQueryMgr = 26;
    private const int ActionAppend1 = 7;
    private const int ActionFriendInfo = 8;
    private const int ActionAppend9 = 27;
    private const int ActionAppend12 = 30;

    /// <summary>
    /// Asks the data server for an upload URL for the given key. Returns null when the body is
    /// missing, when success is not true (logging message, else msg), or when ParseS3PresignedUrl
    /// finds no URL in returnValue.
    /// </summary>
    public static async Task<string?> RequestS3PresignedUrlForUploadAsync(
        string s3Key,
        string token,
        CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["file_url"] = s3Key
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
                ProcessorLogic,
                JobLogicCommonQueryMgr,
                23,
                newData,
                token,
                cancellationToken);

        // A null body also takes this branch, because null?.GetBoolOrNull gives null, which is not
        // true. Past this check server is known to be non-null, and the same pattern recurs in
        // every write below.
        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic($"s3 presign failed: {msg ?? "unknown"}");
            return null;
        }

        // returnValue is read through ToString, so both a bare URL string and the text of a JSON
        // object reach the parser.
        return ParseS3PresignedUrl(server["returnValue"]?.ToString());
    }

    /// <summary>
    /// DataServer：从好友列表删除。
    /// </summary>
    /// <returns><c>true</c> 表示 HTTP 体 <c>success</c> 为 true。</returns>
    public static async Task<bool> DeleteFriendAsync(
        string localUserUid,
        string friendUserUid,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Success here depends only on the success flag. Unlike the remark, profile and most group
        // writes, returnValue is not checked.
        var newData = new JsonObject
        {
            ["local_uid"] = localUserUid,
            ["friend_uid"] = friendUserUid
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
                ProcessorLogic,
                5,
                7,
                newData,
                token,
                cancellationToken);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic(
                $"delete friend failed peer={friendUserUid}, msg={msg ?? "?"}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"delete friend ok peer={friendUserUid}");
        return true;
    }

    /// <summary>拉黑用户：发起方 <paramref name="block"/>=1 将对方拉黑；=0 解除拉黑。</summary>
    public static async Task<bool> BlockUserAsync(
        string localUserUid,
        string friendUserUid,
        int block,
        string token,
        CancellationToken cancellationToken = default)
    {
        // block is sent exactly as given. Values other than 0 or 1 are not filtered before the
        // request.
        var newData = new JsonObject
        {
            ["local_uid"] = localUserUid,
            ["friend_uid"] = friendUserUid,
            ["block"] = block
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
                ProcessorLogic,
                5,
                8,
                newData,
                token,
                cancellationToken);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic(
                $"block user failed peer={friendUserUid}, block={block}, msg={msg ?? "?"}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"block user ok peer={friendUserUid}, block={block}");
        return true;
    }

    /// <summary>
    /// Reads the mute flag between two users using the stored login token. Returns null for blank
    /// uids, for a failed or empty read, or for a mute value that does not parse as an integer;
    /// otherwise it returns 1 or 0.
    /// </summary>
    public static async Task<int?> GetPeerMuteOfMeAsync(
        string srcUid,
        string destUid,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(srcUid) || string.IsNullOrWhiteSpace(destUid))
            return null;

        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["src_uid"] = srcUid.Trim(),
            ["dest_uid"] = destUid.Trim()
        }.ToJsonString();

        var row = await PostReadServerObjectAsync(
                ProcessorLogic,
                JobLogicCommonQueryMgr,
                22,
                newData,
                token,
                cancellationToken);

        if (row is null)
        {
            MobileTcpDebugLoginService.LogStatic(
                $"get peer mute failed src={srcUid}, dest={destUid}");
            return null;
        }

        // mute may be a JSON number or a string. ToString followed by Trim handles both before
        // parsing, e.g. " 1 " parses to 1.
        var raw = row["mute"]?.ToString()?.Trim();
        if (string.IsNullOrEmpty(raw) || !int.TryParse(raw, out var mute))
        {
            MobileTcpDebugLoginService.LogStatic(
                $"get peer mute bad payload src={srcUid}, mute={raw ?? "?"}");
            return null;
        }

        // Every integer other than 1 collapses to 0: "1" gives 1, while "2" or "-1" give 0.
        var normalized = mute == 1 ? 1 : 0;
        MobileTcpDebugLoginService.LogStatic(
            $"get peer mute ok src={srcUid}, mute={normalized}");
        return normalized;
    }

    /// <summary>
    /// 设置或取消群免打扰；<paramref name="mute"/>=1 免打扰，=0 接收通知。
    /// </summary>
    public static async Task<bool> MuteGroupAsync(
        int mute,
        string groupId,
        string userUid,
        CancellationToken cancellationToken = default)
    {
        // Only the success flag decides the result. The other group writes go through
        // IsGroupManageSuccess, which also checks returnValue.
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["mute"] = mute,
            ["gid"] = groupId,
            ["user_uid"] = userUid
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
                ProcessorGroupChat,
                JobLogicGroupBaseMgr,
                ActionAppend9,
                newData,
                token,
                cancellationToken);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic($"mute group failed gid={groupId}, msg={msg ?? "?"}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"mute group ok gid={groupId}, mute={mute}");
        return true;
    }

    /// <summary>
    /// 更新单聊好友自动清理时长（天）。
    /// </summary>
    public static async Task<bool> UpdateFriendAutoClearTimeAsync(
        string userUid,
        string friendUserUid,
        int autoClearMessageTime,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["user_uid"] = userUid,
            ["friend_user_uid"] = friendUserUid,
            ["autoClearMessageTime"] = autoClearMessageTime
        }.ToJsonString();

        // Posts to job id 1, the same job the profile updates use, with ActionAppend12 as the
        // action. The days value is not range-checked before sending.
        var server = await PostDataServerRawAsync(
                ProcessorLogic,
                1,
                ActionAppend12,
                newData,
                token,
                cancellationToken);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic(
                $"update friend auto-clear failed peer={friendUserUid}, days={autoClearMessageTime}, msg={msg ?? "?"}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic(
            $"update friend auto-clear ok peer={friendUserUid}, days={autoClearMessageTime}");
        return true;
    }

    /// <summary>
    /// 修改好友备注。
    /// <c>returnValue</c> 非空且不为 <c>"1"</c>/<c>"true"</c> 时视为被拒绝。
    /// </summary>
    public static async Task<bool> UpdateFriendRemarkAsync(
        string localUserUid,
        string friendUserUid,
        string remark,
        int mute = 0,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // mobile_num and more_desc are always sent empty, and a null remark also becomes an empty
        // string.
        var newData = new JsonObject
        {
            ["remark"] = remark ?? string.Empty,
            ["mobile_num"] = string.Empty,
            ["more_desc"] = string.Empty,
            ["user_uid"] = localUserUid,
            ["friend_user_uid"] = friendUserUid,
            ["mute"] = mute
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
                ProcessorLogic,
                JobRoster,
                8,
                newData,
                token,
                cancellationToken);

        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString()
                      ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic(
                $"update friend remark failed peer={friendUserUid}, msg={msg ?? "?"}");
            return false;
        }

        // Accepts a missing or empty returnValue, "1", or "true" in any letter case. Anything
        // else, e.g. "0", counts as a rejection even though success was true.
        var rv = server["returnValue"]?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(rv) &&
            !string.Equals(rv, "1", StringComparison.Ordinal) &&
            !string.Equals(rv, "true", StringComparison.OrdinalIgnoreCase))
        {
            MobileTcpDebugLoginService.LogStatic(
                $"update friend remark rejected peer={friendUserUid}, returnValue={rv}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"update friend remark ok peer={friendUserUid}");
        return true;
    }

    /// <summary>
    /// Fetches the user's friend list. newData is the bare user id rather than a JSON object. The
    /// Required read throws InvalidOperationException on an empty body or a success value other
    /// than true, instead of returning an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<ImRosterFriend>> GetRosterAsync(
        string myUserId,
        string token,
        CancellationToken cancellationToken = default)
    {
        var list = await PostReadServerRequiredAsync<ImRosterFriend>(
            ProcessorLogic,
            JobRoster,
            7,
            myUserId,
            token,
            cancellationToken);
        // Drops null entries and friends whose UserId is blank.
        return list
            .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.UserId))
            .ToList();
    }

    /// <summary>V1「创建群组」POST <c>processorId=1016</c> <c>jobDispatchId=24</c> <c>actionId=7</c>。</summary>
    public static async Task<ImGroupInfo?> CreateGroupAsync(
        string ownerUid,
        string ownerNickname,
        IReadOnlyList<ImGroupMemberDto> members,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // members is serialized to a JSON string and nested as a string value inside newData, so
        // the server receives JSON inside JSON. The group type and auto-clear value come from
        // service constants.
        var newData = new JsonObject
        {
            ["owner_uid"] = ownerUid,
            ["owner_nickname"] = ownerNickname ?? string.Empty,
            ["g_type"] = ImGroupTypeService.PublicType,
            ["autoClearMessageTime"] = ImAutoClearService.NeverDaysForServer,
            ["members"] = AppJson.Serialize(members)
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            7,
            newData,
            token,
            cancellationToken);

        if (server is null || server.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic($"create group failed: {msg ?? "?"}");
            return null;
        }

        var returnValue = server["returnValue"];
        if (returnValue is null || returnValue.IsNullOrNullKind())
        {
            MobileTcpDebugLoginService.LogStatic("create group failed: empty returnValue");
            return null;
        }

        // Normalizes returnValue to JSON text. A string node is unwrapped and trimmed, an object
        // is re-serialized, and any other node (e.g. a number) uses ToString, so a numeric 0
        // becomes "0".
        var rawInfo = returnValue.IsStringKind()
            ? returnValue.GetScalarString()?.Trim()
            : returnValue.IsObjectKind()
                ? returnValue.ToJsonString()
                : returnValue.ToString();
        // A blank or "0" returnValue means the server refused the creation, even though success
        // was true.
        if (string.IsNullOrWhiteSpace(rawInfo) || rawInfo == "0")
        {
            MobileTcpDebugLoginService.LogStatic("create group rejected: returnValue=0");
            return null;
        }

        // Deserialization errors are logged and turned into null rather than propagated to the
        // caller.
        try
        {
            var info = AppJson.Deserialize<ImGroupInfo>(rawInfo);
            if (info is null || string.IsNullOrWhiteSpace(info.GroupId))
            {
                MobileTcpDebugLoginService.LogStatic("create group parse failed: missing g_id");
                return null;
            }
            // Aliases are applied only after the GroupId check passes. IsInGroup is then set to
            // "1" regardless of what the server sent.
            info.ApplyWireKeyAliases();
            info.IsInGroup = "1";
            MobileTcpDebugLoginService.LogStatic($"create group ok gid={info.GroupId}, name={info.GroupName}");
            return info;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"create group parse error: {ex.Message}");
            return null;
        }
    }

    public static async Task<IReadOnlyList<ImGroupInfo>> GetGroupsListAsync(
        string myUserId,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Also uses the Required read, so a failed or empty response throws instead of yielding an
        // empty list.
        var list = await PostReadServerRequiredAsync<ImGroupInfo>(
            ProcessorGroupChat,
            JobGroupQueryMgr,
            7,
            myUserId,
            token,
            cancellationToken);
        // ShouldIncludeInRoster is evaluated before ApplyWireKeyAliases. Aliases are then applied
        // in place on each group that is kept.
        return list
            .Where(g => g is not null && g.ShouldIncludeInRoster())
            .Select(g =>
            {
                g.ApplyWireKeyAliases();
                return g;
            })
            .ToList();
    }

    /// <summary>
    /// V1 群信息 HTTP：<c>processorId=1016</c> <c>jobDispatchId=25</c> <c>actionId=8</c>。
    /// 请求体 <c>gid</c> + <c>my_user_id</c>，返回 GroupInfo 对象。
    /// </summary>
    public static async Task<ImGroupInfo?> GetGroupInfoAsync(
        string groupId,
        string? myUserId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return null;

        var token = MobileTcpDebugLoginSettings.LoginToken;
        // A blank groupId has already returned null. A blank myUserId falls back to the stored
        // login user id, and a null stored id is sent as an empty string.
        var viewerUid = string.IsNullOrWhiteSpace(myUserId)
            ? MobileTcpDebugLoginSettings.LoginUserId
            : myUserId.Trim();
        var newData = new JsonObject
        {
            ["gid"] = groupId.Trim(),
            ["my_user_id"] = viewerUid ?? string.Empty
        }.ToJsonString();

        // PostReadServerObjectAsync already returns null for an empty body, a success value other
        // than true, or a missing returnValue.
        var server = await PostReadServerObjectAsync(
                ProcessorGroupChat,
                JobGroupQueryMgr,
                8,
                newData,
                token,
                cancellationToken);

        if (server is null)
        {
            MobileTcpDebugLoginService.LogStatic($"get group info failed gid={groupId}");
            return null;
        }

        try
        {
            // The unwrapped object is re-serialized and deserialized into ImGroupInfo. A result
            // without a GroupId is treated as a failure.
            var info = AppJson.Deserialize<ImGroupInfo>(server.ToJsonString());
            if (info is null || string.IsNullOrWhiteSpace(info.GroupId))
            {
                MobileTcpDebugLoginService.LogStatic($"get group info parse failed gid={groupId}");
                return null;
            }

            info.ApplyWireKeyAliases();
            MobileTcpDebugLoginService.LogStatic(
                $"get group info ok gid={info.GroupId}, name={info.GroupName}, type={info.GroupType}");
            return info;
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic($"get group info parse error: {ex.Message}");
            return null;
        }
    }

    public static async Task<IReadOnlyList<ImGroupMemberDto>> GetGroupMembersListAsync(
        string groupId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupId))
            return Array.Empty<ImGroupMemberDto>();

        var token = MobileTcpDebugLoginSettings.LoginToken;
        // Uses the lenient read, so a failure yields an empty list instead of an exception, and
        // the result cannot distinguish a failed read from a group with no members. newData is the
        // bare group id.
        var list = await PostReadServerAsync<ImGroupMemberDto>(
            ProcessorGroupChat,
            JobGroupQueryMgr,
            9,
            groupId,
            token,
            cancellationToken);
        return list
            .Where(m => m is not null && !string.IsNullOrWhiteSpace(m.UserId))
            .ToList();
    }

    public static async Task<bool> ModifyGroupNameAsync(
        string groupName,
        string groupId,
        string modifyByUid,
        string modifyByNickname,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // Group key names differ between writes: this call and the member deletion send gid, while
        // notice, auto-clear, type, dismiss and transfer send g_id.
        var newData = new JsonObject
        {
            ["group_name"] = groupName ?? string.Empty,
            ["gid"] = groupId,
            ["modify_by_uid"] = modifyByUid,
            ["modify_by_nickname"] = modifyByNickname ?? string.Empty
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            8,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "modify group name", groupId);
    }

    public static async Task<bool> ModifyGroupNoticeAsync(
        string notice,
        string updateUid,
        string groupId,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["g_notice"] = notice ?? string.Empty,
            ["g_notice_updateuid"] = updateUid,
            ["g_id"] = groupId
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            22,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "modify group notice", groupId);
    }

    public static async Task<bool> UpdateGroupAutoClearTimeAsync(
        string groupId,
        string ownerUid,
        int autoClearMessageTime,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["g_id"] = groupId,
            ["owner_uid"] = ownerUid,
            ["autoClearMessageTime"] = autoClearMessageTime
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            28,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "update group auto-clear", groupId);
    }

    public static async Task<bool> ChangeGroupTypeAsync(
        string groupId,
        string ownerUid,
        string groupType,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // A null groupType falls back to the public type constant.
        var newData = new JsonObject
        {
            ["g_id"] = groupId,
            ["owner_uid"] = ownerUid,
            ["g_type"] = groupType ?? ImGroupTypeService.PublicType
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            29,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "change group type", groupId);
    }

    public static async Task<bool> DismissGroupAsync(
        string ownerUid,
        string ownerNickname,
        string groupId,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["owner_uid"] = ownerUid,
            ["owner_nickname"] = ownerNickname ?? string.Empty,
            ["g_id"] = groupId
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            26,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "dismiss group", groupId);
    }

    public static async Task<bool> TransferGroupAsync(
        string oldOwnerUid,
        string newOwnerUid,
        string newOwnerNickname,
        string groupId,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["old_owner_uid"] = oldOwnerUid,
            ["new_owner_uid"] = newOwnerUid,
            ["new_owner_nickname"] = newOwnerNickname ?? string.Empty,
            ["g_id"] = groupId
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            25,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "transfer group", groupId);
    }

    /// <summary>
    /// 邀请进群：<c>members</c> 为二维字符串数组。
    /// </summary>
    public static async Task<bool> InviteToGroupAsync(
        string srcFrom,
        string inviteUid,
        string inviteNickname,
        string groupId,
        IReadOnlyList<IReadOnlyList<string>> members,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // A null srcFrom is sent as "0". members is serialized to one JSON string nested in
        // newData, e.g. [["a","b"],["c","d"]] travels as a single string value.
        var newData = new JsonObject
        {
            ["src_from"] = srcFrom ?? "0",
            ["invite_uid"] = inviteUid,
            ["invite_nickname"] = inviteNickname ?? string.Empty,
            ["invite_to_gid"] = groupId,
            ["members"] = AppJson.Serialize(members)
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            24,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "invite to group", groupId);
    }

    public static async Task<bool> DeleteOrQuitGroupMembersAsync(
        string operatorUid,
        string operatorNickname,
        string groupId,
        IReadOnlyList<IReadOnlyList<string>> members,
        CancellationToken cancellationToken = default)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        // Uses the same member encoding as the invite call. The operator fields use the del_opr_
        // prefix, and the group key is gid.
        var newData = new JsonObject
        {
            ["del_opr_uid"] = operatorUid,
            ["del_opr_nickname"] = operatorNickname ?? string.Empty,
            ["gid"] = groupId,
            ["members"] = AppJson.Serialize(members)
        }.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorGroupChat,
            JobLogicGroupBaseMgr,
            23,
            newData,
            token,
            cancellationToken);
        return IsGroupManageSuccess(server, "delete/quit group members", groupId);
    }

    /// <summary>
    /// Shared result check for group writes. It returns false and logs the server message when
    /// success is not true, returns false when returnValue is present and is neither "1" nor
    /// case-insensitive "true", and otherwise returns true. op only labels the log line.
    /// </summary>
    private static bool IsGroupManageSuccess(JsonObject? server, string op, string groupId)
    {
        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic($"{op} failed gid={groupId}, msg={msg ?? "?"}");
            return false;
        }

        var rv = server["returnValue"]?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(rv) &&
            !string.Equals(rv, "1", StringComparison.Ordinal) &&
            !string.Equals(rv, "true", StringComparison.OrdinalIgnoreCase))
        {
            MobileTcpDebugLoginService.LogStatic($"{op} rejected gid={groupId}, returnValue={rv}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"{op} ok gid={groupId}");
        return true;
    }

    /// <summary>V1「查询我的设备」POST <c>processorId=1008</c> <c>jobDispatchId=10</c> <c>actionId=23</c>。</summary>
    public static async Task<JsonObject?> SearchLoginDevicesAsync(
        string userUid,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userUid))
            return null;

        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["user_uid"] = userUid
        }.ToJsonString();

        // Returns the unwrapped returnValue object unchanged, or null on any read failure. The
        // caller interprets its fields.
        return await PostReadServerObjectAsync(
            ProcessorLogic,
            10,
            23,
            newData,
            token,
            cancellationToken);
    }

    /// <summary>
    /// V1「踢出设备」POST <c>processorId=1008</c> <c>jobDispatchId=10</c> <c>actionId=24</c>。
    /// <paramref name="deviceNames"/> 为设备名字符串。
    /// </summary>
    public static async Task<bool> KickLoginDevicesAsync(
        string userUid,
        string deviceNames,
        CancellationToken cancellationToken = default)
    {
        // Blank inputs return false before any request is made.
        if (string.IsNullOrWhiteSpace(userUid) || string.IsNullOrWhiteSpace(deviceNames))
            return false;

        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = new JsonObject
        {
            ["user_uid"] = userUid,
            ["deviceNames"] = deviceNames
        }.ToJsonString();

        // Only the success flag is checked here; returnValue is ignored.
        var server = await PostDataServerRawAsync(
            ProcessorLogic,
            10,
            24,
            newData,
            token,
            cancellationToken);
        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic(
                $"kick login device failed names={deviceNames}, msg={msg ?? "?"}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"kick login device ok names={deviceNames}");
        return true;
    }

    /// <summary>
    /// V1「修改昵称」POST <c>processorId=1008</c> <c>jobDispatchId=1</c> <c>actionId=7</c>（<c>uid</c> + <c>nickName</c>）。
    /// </summary>
    public static Task<bool> UpdateUserNicknameAsync(
        string uid,
        string nickName,
        CancellationToken cancellationToken = default)
    {
        // Each profile setter only builds its payload and delegates. The first argument to
        // PostProfileUpdateAsync is just a log label, and the number is the action id.
        var newData = new JsonObject
        {
            ["nickName"] = nickName ?? string.Empty,
            ["uid"] = uid
        };
        return PostProfileUpdateAsync("nickname", newData, 7, cancellationToken);
    }

    /// <summary>
    /// V1「修改性别」POST <c>processorId=1008</c> <c>jobDispatchId=1</c> <c>actionId=8</c>。
    /// </summary>
    public static Task<bool> UpdateUserSexAsync(
        string uid,
        string sex,
        CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["sex"] = sex ?? string.Empty,
            ["uid"] = uid
        };
        return PostProfileUpdateAsync("sex", newData, 8, cancellationToken);
    }

    /// <summary>
    /// V1「修改签名」POST <c>processorId=1008</c> <c>jobDispatchId=1</c> <c>actionId=22</c>。
    /// </summary>
    public static Task<bool> UpdateUserWhatsUpAsync(
        string uid,
        string whatsUp,
        CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["uid"] = uid,
            ["whats_up"] = whatsUp ?? string.Empty
        };
        return PostProfileUpdateAsync("whatsUp", newData, 22, cancellationToken);
    }

    /// <summary>
    /// V1「修改头像文件名」POST <c>processorId=1008</c> <c>jobDispatchId=1</c> <c>actionId=23</c>。
    /// </summary>
    public static Task<bool> UpdateUserAvatarFileNameAsync(
        string uid,
        string userAvatarFileName,
        CancellationToken cancellationToken = default)
    {
        var newData = new JsonObject
        {
            ["user_avatar_file_name"] = userAvatarFileName ?? string.Empty,
            ["uid"] = uid
        };
        return PostProfileUpdateAsync("avatar", newData, 23, cancellationToken);
    }

    /// <summary>
    /// Sends a profile change under job id 1 with the caller's action id, using the stored login
    /// token. Its result rules match IsGroupManageSuccess: success must be true, and returnValue
    /// must be empty, "1", or case-insensitive "true".
    /// </summary>
    private static async Task<bool> PostProfileUpdateAsync(
        string op,
        JsonObject payload,
        int actionId,
        CancellationToken cancellationToken)
    {
        var token = MobileTcpDebugLoginSettings.LoginToken;
        var newData = payload.ToJsonString();

        var server = await PostDataServerRawAsync(
            ProcessorLogic,
            1,
            actionId,
            newData,
            token,
            cancellationToken);
        if (server?.GetBoolOrNull("success") != true)
        {
            var msg = server?["message"]?.ToString() ?? server?["msg"]?.ToString();
            MobileTcpDebugLoginService.LogStatic($"{op} failed: {msg ?? "?"}");
            return false;
        }

        var rv = server["returnValue"]?.ToString()?.Trim();
        if (!string.IsNullOrEmpty(rv) &&
            !string.Equals(rv, "1", StringComparison.Ordinal) &&
            !string.Equals(rv, "true", StringComparison.OrdinalIgnoreCase))
        {
            MobileTcpDebugLoginService.LogStatic($"{op} rejected returnValue={rv}");
            return false;
        }

        MobileTcpDebugLoginService.LogStatic($"{op} ok");
        return true;
    }

    /// <summary>
    /// 读服务器四参 POST：<c>processorId</c>（默认 logic=1008）、<c>jobDispatchId</c>、<c>actionId</c>、<c>newData</c>。
    /// 返回体 <c>returnValue</c> 为 JSON 数组。
    /// </summary>
    public static Task<List<T>> PostReadServerAsync<T>(
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Pins processorId to ProcessorLogic and forwards to the private six-argument overload.
        // That overload returns an empty list on a null body or a failure instead of throwing.
        return PostReadServerAsync<T>(ProcessorLogic, jobDispatchId, actionId, newData, token, cancellationToken);
    }

    /// <summary>返回整包 JSON，供二维 <c>returnValue</c> 等自定义解析。</summary>
    public static Task<JsonObject?> PostReadServerRawAsync(
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Forwards to the private overload without a client, so the shared 30-second HttpClient is
        // used.
        return PostReadServerRawAsync(ProcessorLogic, jobDispatchId, actionId, newData, token, cancellationToken);
    }

    /// <summary>
    /// V1「获取好友信息」POST <c>processorId=1008</c> <c>jobDispatchId=3</c> <c>actionId=8</c>。
    /// </summary>
    public static Task<ImFriendProfile?> GetFriendInfoAsync(
        string myUserId,
        string friendUserId,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Always performs a UID lookup; the mail branch of QueryFriendInfoAsync is not used here.
        return QueryFriendInfoAsync(
            myUserId,
            useMail: false,
            friendMail: null,
            friendUid: friendUserId,
            token,
            cancellationToken);
    }

    /// <summary>
    /// 好友信息查询：按邮箱或 UID 查详情，<c>my_uid</c> 为请求方。
    /// </summary>
    public static async Task<ImFriendProfile?> QueryFriendInfoAsync(
        string myUserId,
        bool useMail,
        string? friendMail,
        string? friendUid,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Exactly one of friend_mail and friend_uid carries a value, and the other is sent as JSON
        // null. use_mail is the string "1" or "0", not a boolean.
        var newData = new JsonObject
        {
            ["use_mail"] = useMail ? "1" : "0",
            ["friend_mail"] = useMail ? friendMail : null,
            ["friend_uid"] = useMail ? null : friendUid,
            ["my_uid"] = myUserId
        }.ToJsonString();

        var server = await PostReadServerObjectAsync(
            ProcessorLogic,
            JobFriendInfo,
            ActionFriendInfo,
            newData,
            token,
            cancellationToken);

        // The fallback id is whichever mail or uid was queried. MapFriendProfile uses it when the
        // response omits user_uid or nickname, e.g. a uid lookup for "u1" with no nickname field
        // yields Nickname "u1".
        var fallbackUserId = useMail ? friendMail ?? string.Empty : friendUid ?? string.Empty;
        return server is null ? null : MapFriendProfile(server, fallbackUserId);
    }

    /// <summary>
    /// 历史消息二维返回：<c>returnValue</c> 为字符串二维数组。
    /// 历史查询 HTTP：processorId=1008 / jobDispatchId=26 / actionId=9。
    /// </summary>
    public static async Task<ImHistoryMessageBatch> GetHistoryMessagesBatchAsync(
        ImHistoryMessageQuery query,
        string token,
        int requestIndex,
        CancellationToken cancellationToken = default)
    {
        // Posts one page request on HistoryHttpClient with its five-minute timeout. The
        // string-matrix reader returns no rows for an empty body but throws
        // InvalidOperationException when success is not true.
        var newData = BuildHistoryMessageNewData(query);
        var rows = await PostReadServerStringMatrixAsync(
                ProcessorLogic,
                JobLogicCommonQueryMgr,
                9,
                newData,
                token,
                cancellationToken,
                HistoryHttpClient);

        // Paging continues only when ShouldContinueBatch allows it for this row count and page
        // size, and a non-blank fingerprint is found in the batch. The fingerprint is computed
        // only in the first case.
        var shouldContinue = ImHistoryMessageRowParser.ShouldContinueBatch(rows.Count, query.RowCount);
        var nextFingerprint = shouldContinue
            ? ImHistoryMessageRowParser.GetLatestFingerPrintFromBatch(rows)
            : null;

        // requestIndex is copied through unchanged from the caller into the batch.
        return new ImHistoryMessageBatch
        {
            Rows = rows,
            ShouldContinue = shouldContinue && !string.IsNullOrWhiteSpace(nextFingerprint),
            NextStartFingerprint = nextFingerprint,
            RequestIndex = requestIndex
        };
    }

    private static string BuildHistoryMessageNewData(ImHistoryMessageQuery query)
    {
        var obj = new JsonObject
        {
            ["luid"] = query.Luid,
            ["ruid"] = query.Ruid,
            ["orderby"] = query.OrderBy,
            ["starttimestamp"] = query.StartTimestamp,
            ["endtimestamp"] = query.EndTimestamp,
            ["includestarttimestamp"] = query.IncludeStartTimestamp,
            ["includeendtimestamp"] = query.IncludeEndTimestamp,
            ["rowcount"] = query.RowCount
        };
        // startFingerprint is added only when it is non-blank, so a query without one omits the
        // key entirely rather than sending null.
        if (!string.IsNullOrWhiteSpace(query.StartFingerprint))
            obj["startFingerprint"] = query.StartFingerprint;
        return obj.ToJsonString();
    }

    private static async Task<IReadOnlyList<IReadOnlyList<string>>> PostReadServerStringMatrixAsync(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken,
        HttpClient? httpClient = null)
    {
        // Passes the optional client through; a null client selects the default 30-second
        // HttpClient.
        var server = await PostReadServerRawAsync(
            processorId,
            jobDispatchId,
            actionId,
            newData,
            token,
            cancellationToken,
            httpClient);
        // A null body yields zero rows rather than an exception.
        if (server is null)
            return Array.Empty<IReadOnlyList<string>>();

        return ParseReturnValueStringMatrix(server);
    }

    /// <summary>
    /// Only an explicit success:false qualifies; a missing or true success returns false.
    /// returnValue, message and msg are joined with newlines and searched for any of four
    /// token-error markers: three are matched case-insensitively, and the non-ASCII one ordinally.
    /// </summary>
    public static bool IsInvalidHttpTokenResponse(JsonObject? server)
    {
        if (server is null || server.GetBoolOrNull("success") != false)
            return false;

        var text = server["returnValue"]?.ToString() + "\n"
                   + server["message"]?.ToString() + "\n"
                   + server["msg"]?.ToString();
        // When all three fields are missing, the text is just two newlines, which counts as
        // whitespace, so the method returns false.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return text.Contains("EInvalidTokenException", StringComparison.OrdinalIgnoreCase)
               || text.Contains("INVALID_TOKEN", StringComparison.OrdinalIgnoreCase)
               || text.Contains("无效的token", StringComparison.Ordinal)
               || text.Contains("verifyHttpToken", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike ParseReturnValueArray, this always throws when success is not true. It reports
    /// invalid_token in place of the message when the token markers match.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ParseReturnValueStringMatrix(JsonObject server)
    {
        if (server.GetBoolOrNull("success") != true)
        {
            MobileTcpDebugLoginService.Instance.TryHandleHttpAuthFailure(server);
            var code = server["code"]?.ToString();
            var msg = server["message"]?.ToString() ?? server["msg"]?.ToString();
            var detail = IsInvalidHttpTokenResponse(server)
                ? "invalid_token"
                : msg ?? "?";
            MobileTcpDebugLoginService.LogStatic(
                $"history messages http failed success=false code={code ?? "?"}, msg={detail}.");
            throw new InvalidOperationException(
                $"history messages http failed success=false code={code ?? "?"}, msg={detail}");
        }

        var returnValue = server["returnValue"];
        if (returnValue is null || returnValue.IsNullOrNullKind())
            return Array.Empty<IReadOnlyList<string>>();

        // token here is a JSON node, not the auth token. A string returnValue is parsed as nested
        // JSON before the array check.
        var token = returnValue;
        if (returnValue.IsStringKind())
        {
            var inner = returnValue.GetScalarString();
            if (string.IsNullOrWhiteSpace(inner))
                return Array.Empty<IReadOnlyList<string>>();
            token = AppJson.ParseNode(inner);
        }

        var outerArray = token.AsArrayOrNull();
        if (outerArray is null)
        {
            MobileTcpDebugLoginService.LogStatic("history messages returnValue is not array.");
            return Array.Empty<IReadOnlyList<string>>();
        }

        var rows = new List<IReadOnlyList<string>>();
        foreach (var item in outerArray)
        {
            // Non-array rows are skipped, and each cell becomes its scalar string or an empty
            // string, e.g. [["a","b"],5,["c"]] gives the rows ["a","b"] and ["c"].
            if (item.AsArrayOrNull() is not { } array)
                continue;

            var cells = new List<string>(array.Count);
            foreach (var cell in array)
                cells.Add(cell.GetScalarString() ?? string.Empty);
            rows.Add(cells);
        }

        return rows;
    }

    /// <summary>
    /// Keys are tried in order across snake and camel variants, e.g. Sex takes user_sex, then
    /// userSex, then sex. UserId and Nickname fall back to the queried id, while PublicKey has
    /// neither an alias nor a fallback.
    /// </summary>
    private static ImFriendProfile MapFriendProfile(JsonNode userJson, string fallbackUserId)
    {
        return new ImFriendProfile
        {
            UserId = userJson.GetString("user_uid") ?? fallbackUserId,
            Nickname = userJson.GetString("nickname") ?? fallbackUserId,
            PublicKey = userJson.GetString("public_key"),
            AvatarFileName = userJson.GetString("userAvatarFileName")
                             ?? userJson.GetString("user_avatar_file_name"),
            WhatsUp = userJson.GetString("whatsUp")
                      ?? userJson.GetString("whats_up"),
            Sex = userJson.GetString("user_sex")
                  ?? userJson.GetString("userSex")
                  ?? userJson.GetString("sex")
        };
    }

    /// <summary>
    /// Shared by all data writes and by reads that pass no client. One static instance with a
    /// 30-second timeout is reused across calls.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>历史消息分页读库较慢，使用较长超时。</summary>
    private static readonly HttpClient HistoryHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Lenient read: a null body gives an empty list, and ParseReturnValueArray logs a failure and
    /// returns an empty list without throwing.
    /// </summary>
    private static async Task<List<T>> PostReadServerAsync<T>(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken)
    {
        var server = await PostReadServerRawAsync(
            processorId,
            jobDispatchId,
            actionId,
            newData,
            token,
            cancellationToken);
        if (server is null)
            return new List<T>();

        return ParseReturnValueArray<T>(server);
    }

    /// <summary>
    /// Strict read: both a null body and a success value other than true throw
    /// InvalidOperationException. The message names the processor, job and action ids.
    /// </summary>
    private static async Task<List<T>> PostReadServerRequiredAsync<T>(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken)
    {
        var server = await PostReadServerRawAsync(
            processorId,
            jobDispatchId,
            actionId,
            newData,
            token,
            cancellationToken);
        if (server is null)
            throw new InvalidOperationException(
                $"http read required failed processor={processorId} job={jobDispatchId} action={actionId}: empty response");

        return ParseReturnValueArray<T>(server, throwOnFailure: true);
    }

    /// <summary>
    /// Returns returnValue as an object, or null for a null body, a success value other than true,
    /// or a missing or JSON-null returnValue. Unlike the array readers, it does not log the
    /// failure.
    /// </summary>
    private static async Task<JsonObject?> PostReadServerObjectAsync(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken)
    {
        var server = await PostReadServerRawAsync(
            processorId,
            jobDispatchId,
            actionId,
            newData,
            token,
            cancellationToken);
        if (server is null)
            return null;

        if (server.GetBoolOrNull("success") != true)
            return null;

        var returnValue = server["returnValue"];
        if (returnValue is null || returnValue.IsNullOrNullKind())
            return null;

        // A string returnValue holds JSON text and is parsed; any other node is cast to JsonObject
        // directly.
        return returnValue.IsStringKind()
            ? AppJson.ParseObject(returnValue.GetScalarString())
            : (JsonObject)returnValue;
    }

    private static async Task<JsonObject?> PostReadServerRawAsync(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken,
        HttpClient? httpClient = null)
    {
        // Both raw posts send this same envelope. newData travels as a string inside it, not as a
        // nested object, and the token goes in the body rather than in a header.
        var payload = new JsonObject
        {
            ["doInput"] = true,
            ["processorId"] = processorId,
            ["jobDispatchId"] = jobDispatchId,
            ["actionId"] = actionId,
            ["newData"] = newData,
            ["token"] = token,
            ["device"] = 2
        };

        var client = httpClient ?? HttpClient;
        var url = MobileTcpConst.HttpReadControllerUrl.TrimEnd('/') + "/rest_post";
        using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(url, content, cancellationToken);
        // A non-2xx status throws HttpRequestException before the body is read, so callers see an
        // exception rather than null.
        response.EnsureSuccessStatusCode();

        var parsed = AppJson.ParseObject(await response.Content.ReadAsStringAsync(cancellationToken));
        // Every parsed body, successful or not, goes through the auth-failure hook before it is
        // returned.
        MobileTcpDebugLoginService.Instance.TryHandleHttpAuthFailure(parsed);
        return parsed;
    }

    /// <summary>
    /// Write-side twin of the read post, with the same envelope. It targets the common controller
    /// URL, always uses the 30-second client, and awaits with ConfigureAwait(false).
    /// </summary>
    private static async Task<JsonObject?> PostDataServerRawAsync(
        int processorId,
        int jobDispatchId,
        int actionId,
        string newData,
        string token,
        CancellationToken cancellationToken)
    {
        var payload = new JsonObject
        {
            ["doInput"] = true,
            ["processorId"] = processorId,
            ["jobDispatchId"] = jobDispatchId,
            ["actionId"] = actionId,
            ["newData"] = newData,
            ["token"] = token,
            ["device"] = 2
        };

        var url = MobileTcpConst.HttpCommonControllerUrl.TrimEnd('/') + "/rest_post";
        using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var parsed = AppJson.ParseObject(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        MobileTcpDebugLoginService.Instance.TryHandleHttpAuthFailure(parsed);
        return parsed;
    }

    /// <summary>returnValue：URL 直出或 JSON 包装。</summary>
    private static string? ParseS3PresignedUrl(string? jsonOfResult)
    {
        if (string.IsNullOrWhiteSpace(jsonOfResult))
            return null;

        var trimmed = jsonOfResult.Trim();
        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        // Otherwise the text is parsed as a JSON object and searched for url, presignedUrl,
        // presigned_url, then uploadUrl, returning the first non-blank value. Text that fails to
        // parse yields null rather than an exception.
        try
        {
            var obj = AppJson.ParseObject(trimmed);
            foreach (var key in new[] { "url", "presignedUrl", "presigned_url", "uploadUrl" })
            {
                var val = obj.GetString(key);
                if (!string.IsNullOrWhiteSpace(val))
                    return val;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// On failure this logs the code, the message and a redacted, truncated body. It then throws or
    /// returns an empty list depending on throwOnFailure.
    /// </summary>
    private static List<T> ParseReturnValueArray<T>(JsonObject server, bool throwOnFailure = false)
    {
        if (server.GetBoolOrNull("success") != true)
        {
            MobileTcpDebugLoginService.Instance.TryHandleHttpAuthFailure(server);
            var code = server["code"]?.ToString();
            var msg = server["message"]?.ToString() ?? server["msg"]?.ToString();
            // When the token markers match, the message is tagged: "expired" becomes "expired
            // (invalid_token)", and a blank message becomes "invalid_token".
            if (IsInvalidHttpTokenResponse(server))
                msg = string.IsNullOrWhiteSpace(msg) ? "invalid_token" : $"{msg} (invalid_token)";
            MobileTcpDebugLoginService.LogStatic(
                $"http read failed success=false code={code ?? "?"}, msg={msg ?? "?"}, body={TruncateForLog(server.ToJsonString())}.");
            if (throwOnFailure)
                throw new InvalidOperationException($"http read failed success=false code={code ?? "?"}, msg={msg ?? "?"}");
            return new List<T>();
        }

        var returnValue = server["returnValue"];
        if (returnValue is null || returnValue.IsNullOrNullKind())
            return new List<T>();

        // returnValue may arrive as a string of JSON, which is parsed first. A blank string gives
        // an empty list.
        if (returnValue.IsStringKind())
        {
            var inner = returnValue.GetScalarString();
            if (string.IsNullOrWhiteSpace(inner))
                return new List<T>();

            return ParseReturnValueTokenList<T>(AppJson.ParseNode(inner));
        }

        return ParseReturnValueTokenList<T>(returnValue);
    }

    /// <summary>
    /// An array deserializes to the list, a lone object becomes a one-item list, and a scalar gives
    /// an empty list, e.g. {"user_uid":"u1"} yields one item.
    /// </summary>
    private static List<T> ParseReturnValueTokenList<T>(JsonNode token)
    {
        if (token.IsArrayKind())
            return AppJson.DeserializeNode<List<T>>(token) ?? new List<T>();

        if (token.IsObjectKind())
        {
            var item = AppJson.DeserializeNode<T>(token);
            return item is null ? new List<T>() : new List<T> { item };
        }

        return new List<T>();
    }

    private static string TruncateForLog(string text, int maxLen = 400)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Redaction runs on the whole text before it is cut. A 500-character result logs as its
        // first 400 characters plus "...".
        var sanitized = MobileTcpDebugLoginService.RedactSensitiveForLog(text);
        return sanitized.Length <= maxLen
            ? sanitized
            : sanitized[..maxLen] + "...";
    }
}
