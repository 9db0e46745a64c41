/*
 * Hosts a WebView2 page that runs one-to-one and group audio or video calls, and bridges it to the
 * desktop app. Constructors normalise the ids and media type, and the Loaded handler turns them
 * into a query-string URL and navigates to it. From then on the page drives the window through
 * JSON web messages: status messages mark the call UI as active, record messages become
 * VoipRecordRequested or GroupVoipRecordRequested events, and end messages close or reset the
 * window. The host calls back into the page through scripts that invite members, read the invite
 * context and hang up. A listen-only instance stays hidden until an incoming call arrives, and is
 * reset rather than closed when that call ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using Microsoft.Web.WebView2.Core;
using PigeonChat.Localization;
using PigeonChat.MobileTcp;
using PigeonChat.MobileTcp.Models;

namespace PigeonChat.Views
{
    public partial class TrtcCallWindow : BaseWindow
    {
        // 默认走远端 TRTC Web；为 false 时加载本地白名单域名 + 静态资源
        private static readonly bool UseRemoteTrtcWeb = true;
        /// <summary>
        /// This entry URL already carries a query, so BuildTrtcUrl appends its own parameters with
        /// '&amp;' instead of '?'.
        /// </summary>
        private const string TrtcWebEntryUrl = "https://s3.pigeon-cdn.example/trtc-web/index.html?v=16";
        private const string TrtcVirtualHost = "pigeonchat-trtc.local";
        public const int MaxInviteeCount = 8;

        /// <summary>
        /// Raised at most once per one-to-one window, queued on the dispatcher, with the record
        /// data and the peer id (the page's peerUserId when given, else the constructor's peer).
        /// </summary>
        public event Action<VoipRecordMeta, string>? VoipRecordRequested;
        /// <summary>
        /// Raised for group calls with the record data and the group id; the started and ended
        /// record types are each raised at most once per window.
        /// </summary>
        public event Action<GroupVoipRecordMeta, string>? GroupVoipRecordRequested;
        /// <summary>
        /// Receives the group id to invite into (null for a one-to-one call until the page reports
        /// one) and the ids believed to be in the call. It returns the picked user ids; a null or
        /// empty result means nothing is sent to the page.
        /// </summary>
        public event Func<string, IReadOnlyList<string>, Task<IReadOnlyList<string>>>? InviteMembersRequested;

        private readonly string _myUserId;
        private readonly string _peerUserId;
        private readonly string _groupId;
        private readonly IReadOnlyList<string> _invitees;
        private readonly string? _strRoomId;
        private readonly string _mediaType;
        private readonly bool _listenOnly;
        private readonly bool _isGroupCall;
        private readonly int _peerMute;
        private readonly string? _callerNick;
        private readonly string? _callerAvatar;
        /// <summary>
        /// Ordinal set of user ids believed to be in the call. It is seeded with self, peer and
        /// invitees, grows with invite picks and the page's alreadyInCall list, and is never
        /// cleared, not even when a listener resets.
        /// </summary>
        private readonly HashSet<string> _knownInCall;
        /// <summary>
        /// Group id reported by the page through its invite context; when non-blank it takes
        /// precedence over _groupId, and it is cleared when a listener resets after a call.
        /// </summary>
        private string? _runtimeGroupId;
        /// <summary>
        /// Set only by ForceClose; while false, Closing cancels a close in listen mode or during an
        /// active call.
        /// </summary>
        private bool _allowClose;
        private bool _voipRecordRaised;
        private bool _groupStartedRaised;
        private bool _groupEndedRaised;
        /// <summary>
        /// True from the first calling-, dialing- or be-invited status until HandleCallEnded; it
        /// gates invites, the Closing behaviour and whether end messages are acted on.
        /// </summary>
        private bool _callUiSeen;
        /// <summary>
        /// Ensures a close during an active call sends only one hangup request; further close
        /// attempts are cancelled and ignored until it finishes.
        /// </summary>
        private bool _hangupRequested;

        public bool IsListenOnly => _listenOnly;
        public bool IsGroupCall => _isGroupCall;
        public string? PeerUserId => _peerUserId;
        public string? GroupId => _groupId;

        public TrtcCallWindow(
            string callerUserId,
            string calleeUserId,
            string calleeDisplayName,
            string mediaType,
            int peerMute = 0,
            string? callerNick = null,
            string? callerAvatar = null)
            : this(callerUserId, calleeUserId, null, null, null, mediaType, false, false, peerMute, callerNick, callerAvatar)
        {
            // Localised title from the peer's display name plus the voice-call or video-call label
            // chosen by the normalised media type.
            TitleText.Text = L10n.F("Trtc_PeerTitleFormat", calleeDisplayName, L10n.S(_mediaType == "audio" ? "Profile_VoiceCall" : "Profile_VideoCall"));
            ShowInviteButton();
        }

        public TrtcCallWindow(
            string callerUserId,
            string groupId,
            IReadOnlyList<string> invitees,
            string groupDisplayName,
            string mediaType,
            string strRoomId,
            string? callerNick = null,
            string? callerAvatar = null)
            : this(callerUserId, null, groupId, invitees, strRoomId, mediaType, false, true, 0, callerNick, callerAvatar)
        {
            // Same title logic as the one-to-one constructor, using the group's display name; a
            // group window needs a non-empty invitee list or the URL builder throws on load.
            TitleText.Text = L10n.F("Trtc_PeerTitleFormat", groupDisplayName, L10n.S(_mediaType == "audio" ? "Profile_VoiceCall" : "Profile_VideoCall"));
            ShowInviteButton();
        }

        private void ShowInviteButton()
        {
            InviteButton.Visibility = Visibility.Visible;
            InviteButton.ToolTip = L10n.S("Trtc_InviteMembers");
        }

        private void HideInviteButton()
        {
            InviteButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Example: for a one-to-one call _groupId is null, so this returns null until
        /// RefreshInviteContextFromWebAsync stores a non-blank groupId from the page.
        /// </summary>
        private string? ResolveInviteGroupId()
        {
            return string.IsNullOrWhiteSpace(_runtimeGroupId) ? _groupId : _runtimeGroupId;
        }

        /// <summary>
        /// 常驻监听窗口：隐藏任务栏且默认不显示；
        /// 收到来电状态时弹到前台。
        /// </summary>
        public static TrtcCallWindow CreateIncomingListener(
            string myUserId,
            string? callerNick = null,
            string? callerAvatar = null)
        {
            // The listener has no peer, group or invitees, so BuildTrtcUrl takes its listen-only
            // branch and sends only caller, lang and the optional nick and avatar; the "video"
            // media type is not sent in that branch.
            return new TrtcCallWindow(
                myUserId,
                peerUserId: null,
                groupId: null,
                invitees: null,
                strRoomId: null,
                mediaType: "video",
                listenOnly: true,
                isGroupCall: false,
                peerMute: 0,
                callerNick,
                callerAvatar);
        }

        private TrtcCallWindow(
            string myUserId,
            string? peerUserId,
            string? groupId,
            IReadOnlyList<string>? invitees,
            string? strRoomId,
            string mediaType,
            bool listenOnly,
            bool isGroupCall,
            int peerMute,
            string? callerNick,
            string? callerAvatar = null)
        {
            // Every optional string is trimmed and blank values become null. mediaType must be
            // non-null, since Equals is called on it directly.
            InitializeComponent();
            _myUserId = (myUserId ?? string.Empty).Trim();
            _peerUserId = string.IsNullOrWhiteSpace(peerUserId) ? null : peerUserId.Trim();
            _groupId = string.IsNullOrWhiteSpace(groupId) ? null : groupId.Trim();
            // Blank entries are dropped, the rest trimmed and de-duplicated ordinally; for example
            // [" a", "a", "", "b "] becomes ["a", "b"], and a null list becomes empty.
            _invitees = invitees?.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.Ordinal).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
            _strRoomId = string.IsNullOrWhiteSpace(strRoomId) ? null : strRoomId.Trim();
            // Any value other than "audio" (case-insensitive) becomes "video", e.g. "Audio" gives
            // "audio" and "screen" gives "video".
            _mediaType = mediaType.Equals("audio", StringComparison.OrdinalIgnoreCase) ? "audio" : "video";
            _listenOnly = listenOnly;
            _isGroupCall = isGroupCall;
            // Only 1 counts as muted; any other value, such as 2 or -1, is stored as 0.
            _peerMute = peerMute == 1 ? 1 : 0;
            _callerNick = string.IsNullOrWhiteSpace(callerNick) ? null : callerNick.Trim();
            _callerAvatar = string.IsNullOrWhiteSpace(callerAvatar) ? null : callerAvatar.Trim();
            _knownInCall = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(_myUserId))
                _knownInCall.Add(_myUserId);
            if (!string.IsNullOrWhiteSpace(_peerUserId))
                _knownInCall.Add(_peerUserId);
            foreach (var u in _invitees)
                _knownInCall.Add(u);

            // The listener is placed far offscreen, fully transparent, out of the taskbar and not
            // activated. The window can still load the page and receive messages while the user
            // cannot see it, until RevealForIncoming restores it.
            if (_listenOnly)
            {
                TitleText.Text = L10n.S("Trtc_WaitingIncoming");
                Title = L10n.S("Trtc_WaitingIncoming");
                ShowInTaskbar = false;
                ShowActivated = false;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -32000;
                Top = -32000;
                Opacity = 0;
                WindowState = WindowState.Normal;
            }

            Loaded += TrtcCallWindow_Loaded;
            Closing += TrtcCallWindow_Closing;
        }

        /// <summary>来电时把监听窗口居中显示并弹到前台。</summary>
        public void RevealForIncoming()
        {
            // Undoes the hidden listener state set in the constructor before positioning the
            // window.
            Opacity = 1;
            ShowInTaskbar = true;
            Visibility = Visibility.Visible;
            WindowState = WindowState.Normal;
            if (Owner is not null)
            {
                // Centres the window on its owner; Math.Max stops a window larger than the owner
                // from starting left of or above it. Example: owner width 800 and window width
                // 1000 give an offset of 0, not -100.
                Left = Owner.Left + Math.Max(0, (Owner.ActualWidth - Width) / 2);
                Top = Owner.Top + Math.Max(0, (Owner.ActualHeight - Height) / 2);
            }
            else
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
                Top = wa.Top + Math.Max(0, (wa.Height - Height) / 2);
            }
            Activate();
            // Setting Topmost and clearing it again brings the window to the front without leaving
            // it pinned above other windows.
            Topmost = true;
            Topmost = false;
            TitleText.Text = L10n.S("Trtc_Incoming");
            Title = L10n.S("Trtc_Incoming");
            ShowInviteButton();
        }

        /// <summary>挂断/超时：真正关闭窗口（绕过监听模式下 Closing 的隐藏拦截）。</summary>
        public void ForceClose()
        {
            // Must be set before Close so the Closing handler skips both of its cancel branches
            // and only stops the WebView.
            _allowClose = true;
            Close();
        }

        private async void TrtcCallWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The CoreWebView2 must exist before handlers are attached and before navigation.
            // Removing each handler before adding it prevents double subscription if Loaded runs
            // more than once.
            await CallWebView.EnsureCoreWebView2Async();
            CallWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            CallWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // TRTCCalling 内部用 navigator.mediaDevices.getUserMedia，
            // 这里对 microphone/camera 一律同意（页面内本就只有 TRTC 可调到这两个权限）。
            CallWebView.CoreWebView2.PermissionRequested -= CoreWebView2_PermissionRequested;
            CallWebView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;

            // The remote page is loaded directly, and the virtual host mapping below is not set up
            // in this branch.
            if (UseRemoteTrtcWeb)
            {
                // BuildTrtcUrl throws InvalidOperationException when the caller id, the group id
                // with invitees, or the peer id required by the chosen mode is missing.
                var remoteUri = BuildTrtcUrl(
                    TrtcWebEntryUrl,
                    _myUserId,
                    _peerUserId,
                    _mediaType,
                    _listenOnly,
                    _isGroupCall,
                    _groupId,
                    _invitees,
                    _strRoomId,
                    _peerMute,
                    _callerNick,
                    _callerAvatar);
                LogTrtcLang($"remote load uri={remoteUri}");
                CallWebView.Source = remoteUri;
                return;
            }

            // 本地白名单域名 + 静态资源（发布用）
            var appDir = Path.Combine(AppContext.BaseDirectory, "Assets");
            // The packaged static assets are expected under the Assets folder in a trtc-web
            // subfolder, which matches the /trtc-web/ path in the entry URL.
            var trtcRoot = Path.Combine(appDir, "trtc-web");

            // Debug 开发：优先取源码目录旁的 pigeonchat-trtc-web/dist
            var devDistRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "pigeonchat-trtc-web", "dist"));
            string mappedRoot;
            string entryUrl;
            string localRevision;
            string sourceName;

            // A development build folder, three directories above the base directory, takes
            // precedence when it can be junctioned into the AppData host root; otherwise the
            // packaged Assets are used; otherwise an alert is shown and the window closes.
            if (Directory.Exists(devDistRoot) && TryMapDevDistAsTrtcWeb(devDistRoot, out var hostRoot))
            {
                mappedRoot = hostRoot;
                entryUrl = $"https://{TrtcVirtualHost}/trtc-web/index.html";
                // The folder's last write time in ticks becomes the localv query value, so the URL
                // changes whenever the served folder is modified.
                localRevision = Directory.GetLastWriteTimeUtc(devDistRoot).Ticks.ToString(CultureInfo.InvariantCulture);
                sourceName = "dev-dist";
            }
            else if (Directory.Exists(trtcRoot))
            {
                mappedRoot = appDir;
                entryUrl = $"https://{TrtcVirtualHost}/trtc-web/index.html";
                localRevision = Directory.GetLastWriteTimeUtc(trtcRoot).Ticks.ToString(CultureInfo.InvariantCulture);
                sourceName = "output-assets";
            }
            else
            {
                AlertWindow.ShowLocalized("Msg_TrtcWebAssetsMissing");
                ForceClose();
                return;
            }

            // Serves mappedRoot under the virtual host name, so entryUrl's /trtc-web/index.html
            // resolves to mappedRoot\trtc-web\index.html.
            CallWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                TrtcVirtualHost,
                mappedRoot,
                CoreWebView2HostResourceAccessKind.Allow);

            var uri = BuildTrtcUrl(
                entryUrl + "?localv=" + localRevision,
                _myUserId,
                _peerUserId,
                _mediaType,
                _listenOnly,
                _isGroupCall,
                _groupId,
                _invitees,
                _strRoomId,
                _peerMute,
                _callerNick,
                _callerAvatar);
            LogTrtcLang($"local load source={sourceName}; mappedRoot={mappedRoot}; uri={uri}; " +
                $"L10n.Culture={L10n.Culture?.Name}; resolvedLang={ResolveTrtcLanguage()}; " +
                $"listenOnly={_listenOnly}; media={_mediaType}; group={_isGroupCall}");
            CallWebView.Source = uri;
        }

        private async void InviteButton_Click(object sender, RoutedEventArgs e)
        {
            // Invites are ignored when no handler is attached, or when a listener has no active
            // call UI.
            if (InviteMembersRequested is null || (_listenOnly && !_callUiSeen))
                return;

            try
            {
                // The button is disabled for the whole round trip, so a second click cannot start
                // another picker; finally re-enables it even on early return or failure.
                InviteButton.IsEnabled = false;
                var (groupId, inCall) = await LoadInviteContextAsync().ConfigureAwait(true);
                var picks = await InviteMembersRequested(groupId, inCall).ConfigureAwait(true);
                if (picks is null || picks.Count == 0)
                    return;

                // Picks are trimmed before being added to _knownInCall, so the next invite reports
                // them as already in the call.
                foreach (var uid in picks)
                {
                    if (!string.IsNullOrWhiteSpace(uid))
                        _knownInCall.Add(uid.Trim());
                }

                // The picks are serialised to a JSON array literal and embedded directly in the
                // script; the page function is called only if it exists, so an older page simply
                // ignores the invite.
                var invJson = JsonSerializer.Serialize(picks.ToList());
                if (CallWebView.CoreWebView2 is { } core)
                    await core.ExecuteScriptAsync($"(async()=>{{if(typeof window.__pigeonInviteUser==='function')await window.__pigeonInviteUser({invJson})}})()");
            }
            catch (Exception ex)
            {
                // Any failure in the context refresh, the picker or the script is logged and shown
                // as a warning toast, and the window stays open.
                MobileTcpDebugLoginService.LogStatic($"[trtc] invite members failed: {ex.Message}");
                Growl.Warning(L10n.F("Trtc_InviteFailedFormat", ex.Message), "");
            }
            finally
            {
                InviteButton.IsEnabled = true;
            }
        }

        private async Task<(string GroupId, IReadOnlyList<string> InCall)> LoadInviteContextAsync()
        {
            // Refreshes from the page first so that the returned group id and in-call list include
            // anything the page knows beyond the host's own state.
            await RefreshInviteContextFromWebAsync().ConfigureAwait(true);
            return (ResolveInviteGroupId(), _knownInCall.ToList());
        }

        private async Task RefreshInviteContextFromWebAsync()
        {
            try
            {
                if (CallWebView.CoreWebView2 is null)
                    return;
                // ExecuteScriptAsync returns the script result encoded as JSON. Because the script
                // itself returns a JSON.stringify string, the result is a quoted string that must
                // be decoded once more below.
                var json = await CallWebView.CoreWebView2.ExecuteScriptAsync(
                    "typeof window.__pigeonGetInviteContext==='function'?JSON.stringify(window.__pigeonGetInviteContext()):JSON.stringify({})");
                if (string.IsNullOrWhiteSpace(json) || json == "null")
                    return;

                var payload = json.Trim();
                // Example: the raw result "\"{\\\"groupId\\\":\\\"g1\\\"}\"" decodes to
                // {"groupId":"g1"}, which is then parsed as the object.
                if (payload.Length >= 2 && payload[0] == '"')
                    payload = JsonSerializer.Deserialize<string>(payload) ?? "{}";

                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // Only a non-blank groupId replaces _runtimeGroupId, so an empty value from the
                // page keeps the previous id.
                if (root.TryGetProperty("groupId", out var gid))
                {
                    var g = gid.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(g))
                        _runtimeGroupId = g;
                }

                // alreadyInCall ids are only added, never removed; a non-string element makes
                // GetString throw, which the catch below logs.
                if (root.TryGetProperty("alreadyInCall", out var inCallEl)
                    && inCallEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var u in inCallEl.EnumerateArray())
                    {
                        var uid = u.GetString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(uid))
                            _knownInCall.Add(uid);
                    }
                }

                MobileTcpDebugLoginService.LogStatic(
                    $"[trtc] invite-context groupId={ResolveInviteGroupId() ?? "(null)"}, already={_knownInCall.Count}");
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged, so the invite continues with the group id and
                // in-call set the host already has.
                MobileTcpDebugLoginService.LogStatic($"[trtc] refresh invite context failed: {ex.Message}");
            }
        }

        private static void CoreWebView2_PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Microphone and camera requests are granted without a prompt. Every other permission
            // kind is left unhandled, so WebView2's default handling applies to it.
            switch (e.PermissionKind)
            {
                case CoreWebView2PermissionKind.Microphone:
                case CoreWebView2PermissionKind.Camera:
                    e.State = CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                    MobileTcpDebugLoginService.LogStatic($"[trtc] permission allow kind={e.PermissionKind}");
                    break;
            }
        }

        private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try
            {
                // Reading WebMessageAsJson is guarded, and a message that cannot be read is
                // dropped.
                json = e.WebMessageAsJson;
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                // Every message must be a JSON object with a type property; malformed JSON, a
                // missing type or any exception thrown by a handler below is swallowed by the
                // empty catch.
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("type", out var typeEl))
                    return;

                var msgType = typeEl.GetString() ?? string.Empty;
                if (msgType is "trtc-lang-debug" or "trtc-lifecycle-debug")
                {
                    // Debug messages from the page are logged verbatim with a prefix that depends
                    // on their type and have no other effect.
                    MobileTcpDebugLoginService.LogStatic((msgType == "trtc-lifecycle-debug" ? "[trtc-life] " : "[trtc-lang] ") + json);
                    return;
                }

                if (msgType == "trtc-voip-record")
                {
                    HandleVoipRecordMessage(doc.RootElement);
                    return;
                }

                if (msgType == "trtc-group-voip-record")
                {
                    HandleGroupVoipRecordMessage(doc.RootElement);
                    return;
                }

                // 多人布局通知：宿主窗口无需处理
                if (msgType == "trtc-layout-multiparty")
                    return;

                // Both end types share one handler, which itself ignores ends that arrive before a
                // call UI was seen in a non-listener window.
                if (msgType == "trtc-call-ended" || msgType == "trtc-after-calling")
                {
                    Dispatcher.Invoke(HandleCallEnded);
                    return;
                }

                if (msgType == "trtc-status")
                {
                    if (doc.RootElement.TryGetProperty("newStatus", out var newStatusEl))
                    {
                        var newStatus = newStatusEl.GetString() ?? string.Empty;
                        // Only these statuses mark the call as active, e.g. "dialing-video" or
                        // "be-invited". No status clears the flag; only HandleCallEnded does.
                        if (newStatus.StartsWith("calling-", StringComparison.OrdinalIgnoreCase)
                            || newStatus.StartsWith("dialing-", StringComparison.OrdinalIgnoreCase)
                            || newStatus.Equals("be-invited", StringComparison.OrdinalIgnoreCase))
                        {
                            _callUiSeen = true;
                            // A listener brings itself forward on every such status, including
                            // repeated ones during the same call.
                            if (_listenOnly)
                                Dispatcher.Invoke(RevealForIncoming);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void HandleCallEnded()
        {
            // A normal window ignores end messages until a call UI has been seen, so an end
            // message sent before the call starts does not close it.
            if (!_callUiSeen && !_listenOnly)
                return;

            // A listener is reset for the next call rather than closed: the call flags and runtime
            // group id are cleared, the invite button is hidden and the window is hidden again.
            // The record flags are not reset, but the record handlers ignore listeners anyway.
            if (_listenOnly)
            {
                _callUiSeen = false;
                _hangupRequested = false;
                _runtimeGroupId = null;
                HideInviteButton();
                ShowInTaskbar = false;
                Visibility = Visibility.Hidden;
                WindowState = WindowState.Normal;
                TitleText.Text = L10n.S("Trtc_WaitingIncoming");
                Title = L10n.S("Trtc_WaitingIncoming");
                return;
            }

            // Clearing the flag before closing lets RequestWebHangupThenCloseAsync's wait loop see
            // that the call has ended.
            _callUiSeen = false;
            if (_isGroupCall)
            {
                // Group calls close after a 120 ms delay, while one-to-one calls close immediately
                // below.
                _ = DelayForceCloseAsync(120);
                return;
            }

            ForceClose();
        }

        private async Task DelayForceCloseAsync(int delayMs)
        {
            try
            {
                // Runs fire-and-forget; any exception from the delay or the close is swallowed.
                await Task.Delay(delayMs).ConfigureAwait(true);
                ForceClose();
            }
            catch
            {
                // ignore
            }
        }

        private void HandleVoipRecordMessage(JsonElement root)
        {
            // Accepted only in a one-to-one, non-listener window, and only the first record is
            // accepted; later ones are dropped.
            if (_listenOnly || _voipRecordRaised || _isGroupCall)
                return;

            var peer = _peerUserId;
            // A non-blank peerUserId in the message overrides the constructor's peer; if both are
            // blank no record is raised.
            if (root.TryGetProperty("peerUserId", out var peerEl))
            {
                var p = peerEl.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(p))
                    peer = p;
            }
            if (string.IsNullOrWhiteSpace(peer))
                return;

            // Missing fields default to a video record of the chatting-duration type with a
            // duration of 0; a non-integer value makes GetInt32 throw, which the message handler
            // swallows.
            var meta = new VoipRecordMeta
            {
                VoipType = root.TryGetProperty("voipType", out var t) ? t.GetInt32() : VoipRecordMeta.VoipTypeVideo,
                RecordType = root.TryGetProperty("recordType", out var r) ? r.GetInt32() : VoipRecordMeta.RecordTypeChattingDuration,
                Duration = root.TryGetProperty("duration", out var d) ? d.GetInt32() : 0
            };

            // The flag is set before the event is queued, so a duplicate message is dropped even
            // if no subscriber is attached.
            _voipRecordRaised = true;
            MobileTcpDebugLoginService.LogStatic(
                $"[trtc] voip-record received peer={peer}, type={meta.RecordType}, duration={meta.Duration}");

            _ = Dispatcher.InvokeAsync(() => VoipRecordRequested?.Invoke(meta, peer));
        }

        private void HandleGroupVoipRecordMessage(JsonElement root)
        {
            if (_listenOnly || !_isGroupCall)
                return;

            var gid = _groupId;
            if (root.TryGetProperty("groupId", out var gidEl))
            {
                var g = gidEl.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(g))
                    gid = g;
            }
            if (string.IsNullOrWhiteSpace(gid))
                return;

            // A missing recordType counts as ended. Started and ended are each deduplicated per
            // window, while any other record type is raised on every message.
            var rt = root.TryGetProperty("recordType", out var r) ? r.GetInt32() : GroupVoipRecordMeta.RecordTypeEnded;
            if (rt == GroupVoipRecordMeta.RecordTypeStarted)
            {
                if (_groupStartedRaised)
                    return;
                _groupStartedRaised = true;
            }
            else if (rt == GroupVoipRecordMeta.RecordTypeEnded)
            {
                if (_groupEndedRaised)
                    return;
                _groupEndedRaised = true;
            }

            // RecordUserId falls back to the local user only when the property is absent; a JSON
            // null yields null.
            var meta = new GroupVoipRecordMeta
            {
                RecordType = rt,
                RecordUserId = root.TryGetProperty("recordUserId", out var ru) ? ru.GetString() : _myUserId,
                RecordNickname = root.TryGetProperty("recordNickname", out var rn) ? rn.GetString() : null
            };

            MobileTcpDebugLoginService.LogStatic($"[trtc] group-voip-record gid={gid}, type={meta.RecordType}, uid={meta.RecordUserId}");

            // gid was checked non-blank above; the event is queued on the dispatcher rather than
            // raised inline.
            _ = Dispatcher.InvokeAsync(() => GroupVoipRecordRequested?.Invoke(meta, gid!));
        }

        private async void TrtcCallWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // 监听模式：未在通话中时拦截关闭并隐藏，保持常驻监听。
            if (_listenOnly && !_allowClose && !_callUiSeen)
            {
                e.Cancel = true;
                Visibility = Visibility.Hidden;
                ShowInTaskbar = false;
                WindowState = WindowState.Minimized;
                return;
            }

            // During an active call the close is cancelled and the page is asked to hang up first;
            // the window is then closed by ForceClose, or a listener is reset.
            if (!_allowClose && _callUiSeen)
            {
                e.Cancel = true;
                if (_hangupRequested)
                    return;
                _hangupRequested = true;
                await RequestWebHangupThenCloseAsync().ConfigureAwait(true);
                return;
            }

            // Reached on a permitted close (ForceClose, or a non-listener with no active call):
            // the page is stopped and the close goes ahead.
            CallWebView.CoreWebView2?.Stop();
        }

        /// <summary>关窗前先触发 Web 端挂断，让 TRTC 发出正常的 callEnd，避免对端收到的仍是进行中。</summary>
        private async Task RequestWebHangupThenCloseAsync()
        {
            try
            {
                if (CallWebView.CoreWebView2 is { } core)
                {
                    // The page hangup is called only if the function exists; script failures are
                    // logged and the close still continues.
                    await core.ExecuteScriptAsync(
                        "(async()=>{if(typeof window.__pigeonHangup==='function')await window.__pigeonHangup()})()");
                }
            }
            catch (Exception ex)
            {
                MobileTcpDebugLoginService.LogStatic($"[trtc] host hangup script failed: {ex.Message}");
            }

            // Polls for up to 25 × 100 ms = 2.5 s for an end message to clear _callUiSeen through
            // HandleCallEnded, then continues anyway.
            for (var i = 0; i < 25 && _callUiSeen; i++)
                await Task.Delay(100).ConfigureAwait(true);

            // A listener is never closed here: if no end message arrived within the wait, it is
            // reset directly.
            if (_listenOnly)
            {
                if (_callUiSeen)
                    HandleCallEnded();
                return;
            }

            // Skipped when HandleCallEnded has already called ForceClose during the wait.
            if (!_allowClose)
                ForceClose();
        }

        private static Uri BuildTrtcUrl(
            string entryUrl,
            string myUserId,
            string? peerUserId,
            string mediaType,
            bool listenOnly,
            bool isGroupCall,
            string? groupId,
            IReadOnlyList<string>? invitees,
            string? strRoomId,
            int peerMute = 0,
            string? callerNick = null,
            string? callerAvatar = null)
        {
            if (string.IsNullOrWhiteSpace(myUserId))
                throw new InvalidOperationException(L10n.S("Trtc_LocalUserIdEmpty"));

            var caller = Uri.EscapeDataString(myUserId.Trim());
            var lang = Uri.EscapeDataString(ResolveTrtcLanguage());
            // Example: an entry URL ending in "?v=16" gets "&caller=…", while a plain
            // ".../index.html" gets "?caller=…".
            var querySeparator = entryUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?';
            var callerNickParam = string.IsNullOrWhiteSpace(callerNick) ? string.Empty : "&callerNick=" + Uri.EscapeDataString(callerNick.Trim());
            var callerAvatarParam = string.IsNullOrWhiteSpace(callerAvatar) ? string.Empty : "&callerAvatar=" + Uri.EscapeDataString(callerAvatar.Trim());

            // A listener sends no media, callee or autostart, since it only waits for an incoming
            // call.
            if (listenOnly)
                return new Uri($"{entryUrl}{querySeparator}caller={caller}&lang={lang}{callerNickParam}{callerAvatarParam}");

            var media = Uri.EscapeDataString(mediaType);
            if (isGroupCall)
            {
                // Group mode needs a group id and at least one invitee; otherwise a localised
                // InvalidOperationException is thrown.
                if (string.IsNullOrWhiteSpace(groupId))
                    throw new InvalidOperationException(L10n.S("Trtc_GroupIdEmpty"));
                var list = invitees ?? Array.Empty<string>();
                if (list.Count == 0)
                    throw new InvalidOperationException(L10n.S("Trtc_InviteesEmpty"));
                var gid = Uri.EscapeDataString(groupId.Trim());
                // The ids are joined before escaping, so ["u1", "u2"] is sent as invitees=u1%2Cu2.
                var inv = Uri.EscapeDataString(string.Join(",", list));
                // roomId is appended only when a room id was supplied, which only the group
                // constructor passes.
                var roomIdParam = string.IsNullOrWhiteSpace(strRoomId)
                    ? string.Empty
                    : "&roomId=" + Uri.EscapeDataString(strRoomId.Trim());
                return new Uri($"{entryUrl}{querySeparator}mode=group&caller={caller}&groupId={gid}&invitees={inv}&media={media}&autostart=1&lang={lang}{callerNickParam}{callerAvatarParam}{roomIdParam}");
            }

            // One-to-one mode requires the callee; mute is forced to 0 or 1, just as in the
            // constructor.
            if (string.IsNullOrWhiteSpace(peerUserId))
                throw new InvalidOperationException(L10n.S("Trtc_CalleeUserIdEmpty"));

            var callee = Uri.EscapeDataString(peerUserId.Trim());
            var peerMuteInt = peerMute == 1 ? 1 : 0;
            return new Uri($"{entryUrl}{querySeparator}caller={caller}&callee={callee}&media={media}&autostart=1&lang={lang}&mute={peerMuteInt}{callerNickParam}{callerAvatarParam}");
        }

        /// <summary>传给 trtc-web 的 lang 参数。</summary>
        private static string ResolveTrtcLanguage()
        {
            // Falls back to the current UI culture when L10n.Culture is null. Examples: "zh-TW"
            // gives "zh-cn", "ja-JP" gives "ja_JP", and "fr-FR" or the invariant culture (empty
            // name) gives "en".
            var name = (L10n.Culture ?? CultureInfo.CurrentUICulture).Name;
            if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                return "zh-cn";
            if (name.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
                return "ja_JP";
            return "en";
        }

        private static void LogTrtcLang(string message)
        {
            MobileTcpDebugLoginService.LogStatic("[trtc-lang] " + message);
        }

        private static bool TryMapDevDistAsTrtcWeb(string distRoot, out string hostRoot)
        {
            // hostRoot is assigned before any work, so the out value is set even on failure; the
            // caller uses it only when this returns true.
            hostRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PigeonChat",
                "trtc-webview-root");
            var trtcWebDir = Path.Combine(hostRoot, "trtc-web");
            var distTarget = Path.GetFullPath(distRoot);

            try
            {
                Directory.CreateDirectory(hostRoot);
                // An existing trtc-web entry from an earlier run is removed so the junction can be
                // created again at the same path.
                if (Directory.Exists(trtcWebDir))
                    Directory.Delete(trtcWebDir);

                // Debug 用目录联接；若失败则回退 output/Assets/trtc-web。
                using var proc = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c mklink /J \"{trtcWebDir}\" \"{distTarget}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                // Success is judged only by whether the junction path exists after waiting up to 5
                // s for mklink; its exit code and output are not read.
                if (proc is null)
                    return false;
                proc.WaitForExit(5000);
                return Directory.Exists(trtcWebDir);
            }
            catch (Exception ex)
            {
                LogTrtcLang($"dev-dist junction failed: {ex.Message}; fallback output-assets");
                return false;
            }
        }
    }
}
