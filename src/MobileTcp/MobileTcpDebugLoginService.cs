/*
 * Keeps one shared TCP session to the IM server and routes what arrives on it. StartAsync checks
 * the settings and calls ConnectAndLoginAsync, which replaces any old client, connects with up to
 * three attempts and sends the login packet. OnProtocalReceived sorts incoming packets into login
 * replies, keepalive replies, errors, kickouts, QoS acks and chat data. A successful login starts
 * the heartbeat tasks, the QoS sender and post-login sync. Disconnects, server error 301 and
 * network recovery schedule reconnects unless _suppressReconnect is set, which auth failures and
 * ResetForAuthenticatedSession do. Shared fields are changed under _syncRoot, connects are
 * serialized by _connectGate, and heartbeat tasks are tied to an epoch counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PigeonChat.Infrastructure;
using PigeonChat.LocalDb;

namespace PigeonChat.MobileTcp
{
    /// <summary>
    /// IM TCP 登录服务：负责连接、登录、心跳、重连与收到数据的分发。
    /// </summary>
    public sealed class MobileTcpDebugLoginService
    {
        /// <summary>
        /// Single process-wide instance. The constructor is private, so its event subscriptions are
        /// made exactly once.
        /// </summary>
        public static MobileTcpDebugLoginService Instance { get; } = new MobileTcpDebugLoginService();

        /// <summary>
        /// Lock held when swapping _client, changing _started or _suppressReconnect together with
        /// it, and touching either fingerprint set, so these change as a unit across threads.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Allows one ConnectAndLoginAsync at a time. Without it, a scheduled reconnect and
        /// StartAsync could each build and wire a client, and one client would overwrite the other.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);

        private ImTcpClient? _client;
        private CancellationTokenSource? _heartbeatCts;
        private CancellationTokenSource? _heartbeatTimeoutCts;
        /// <summary>
        /// Unix milliseconds of the last keepalive reply, where 0 means none yet. The timeout loop
        /// only measures elapsed time once this is above 0. SendHeartbeatOnceAsync seeds it on the
        /// first send, so a server that never replies still times out.
        /// </summary>
        private long _lastKeepAliveResponseMs;
        /// <summary>
        /// Set to 1 by the first ForceDisconnectDueToHeartbeatTimeout call and reset to 0 by
        /// StartHeartbeat, so a timeout closes the connection once per heartbeat session.
        /// </summary>
        private int _heartbeatTimeoutClosing;
        /// <summary>
        /// Each heartbeat task captures this value and exits once it changes. For example,
        /// StartHeartbeat calls StopHeartbeat (4 to 5) and then increments again (5 to 6). The
        /// tasks hold 6, so the next StopHeartbeat moves it to 7 and they all return.
        /// </summary>
        private int _heartbeatEpoch;
        /// <summary>
        /// Fingerprints of CommonData packets already handled, used to drop redelivered packets.
        /// Only ResetForAuthenticatedSession clears it, so it grows across reconnects within a
        /// session.
        /// </summary>
        private HashSet<string> _receivedFingerprints = new HashSet<string>();
        /// <summary>
        /// Fingerprints that senders register for their own outgoing messages, so the server's echo
        /// of each one is dropped once. Cleared on a successful login and on reset.
        /// </summary>
        private readonly HashSet<string> _outgoingFingerprints = new HashSet<string>();
        /// <summary>
        /// Belongs to the currently pending delayed reconnect. ScheduleReconnect cancels and
        /// replaces it, and a successful login or session end cancels it.
        /// </summary>
        private CancellationTokenSource? _reconnectCts;
        /// <summary>
        /// True between StartAsync and ResetForAuthenticatedSession or an auth failure. A second
        /// StartAsync returns early while this is true.
        /// </summary>
        private bool _started;
        /// <summary>
        /// When true, ScheduleReconnect and every caller that would schedule a reconnect do
        /// nothing. Set by auth failures and reset; cleared only by StartAsync.
        /// </summary>
        private bool _suppressReconnect;
        /// <summary>
        /// False until the first successful login after start or reset. It lets HandleLoginResponse
        /// tell a first login from a later relogin.
        /// </summary>
        private bool _initialPostLoginSyncDone;

        public bool IsLoggedIn { get; private set; }
        /// <summary>
        /// Set to 1 when SessionEnded is raised so it fires once. StartAsync and
        /// ResetForAuthenticatedSession set it back to 0.
        /// </summary>
        private int _sessionEndRaised;

        static MobileTcpDebugLoginService()
        {
            // Starts the network monitor before any instance exists, so NetworkBecameAvailable can
            // fire into the constructor's subscription.
            NetworkAvailabilityMonitor.EnsureStarted();
        }

        private MobileTcpDebugLoginService()
        {
            // QoS outcomes for sent messages are applied through the delivery helper, and regained
            // network triggers OnNetworkBecameAvailable.
            QosSendService.Instance.MessagesLost += ChatMessageQosDeliveryHelper.ApplyLost;
            QosSendService.Instance.MessageBeReceived += ChatMessageQosDeliveryHelper.ApplyBeReceived;
            NetworkAvailabilityMonitor.NetworkBecameAvailable += OnNetworkBecameAvailable;
        }

        /// <summary>登录成功包中读取的 currLoginTime / loginTime（毫秒）。</summary>
        public long ServerLoginTimeMs { get; private set; }

        /// <summary>收到登录响应时的本地 Unix 毫秒（用于对齐服务端时间与诊断）。</summary>
        public long LocalTimeAtLoginMs { get; private set; }

        /// <summary>
        /// The current client, or null between a session end or reset and the next connect.
        /// </summary>
        public ImTcpClient? Client => _client;

        public event Action<ImIncomingFriendMessage>? FriendMessageReceived;
        public event Action<ImIncomingGroupMessage>? GroupMessageReceived;
        public event Action? LoginSucceeded;
        /// <summary>连接状态（断网/恢复）发生变化时触发。</summary>
        public event Action? ConnectivityChanged;
        public event Action<MobileTcpSessionEndedEventArgs>? SessionEnded;

        /// <summary>
        /// Matches three base64url segments joined by dots, where the first starts with eyJ.
        /// </summary>
        private static readonly Regex JwtLikeRegex = new Regex(
            @"eyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the quoted key, the string value and the closing quote for token and key
        /// fields. The replacement keeps groups 1 and 3, so only the value is hidden.
        /// </summary>
        private static readonly Regex SensitiveJsonKeyRegex = new Regex(
            "(?i)(\"(?:token|http_token|httpToken|private_key|privateKey|public_key|publicKey)\"\\s*:\\s*\")([^\"]*)(\")",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches key=value fields whose value runs up to the next newline or comma. The
        /// replacement keeps the matched key with its original casing.
        /// </summary>
        private static readonly Regex ChatPayloadFieldRegex = new Regex(
            @"(?i)\b(dataContent|hint|qrContent|RequestMessage)\s*=\s*([^\r\n,]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a msg= value of up to 800 characters, ending early at a newline or comma.
        /// </summary>
        private static readonly Regex MsgFieldRegex = new Regex(
            @"(?i)\bmsg\s*=\s*([^\r\n,]{0,800})",
            RegexOptions.Compiled);

        /// <summary>
        /// 0 until the first log call runs the cleanup, then 1 for the rest of the process.
        /// </summary>
        private static int _staleDebugLogCleanupAttempted;

        /// <summary>已启动但当前未登录，且未停止重连。</summary>
        public bool IsTransientlyOffline
        {
            get
            {
                if (!MobileTcpDebugLoginSettings.Enabled)
                {
                    return false;
                }

                // True only while a started session is waiting to log in again and reconnects are
                // allowed. Always false when the feature is disabled in settings.
                lock (_syncRoot)
                {
                    return _started && !IsLoggedIn && !_suppressReconnect;
                }
            }
        }

        /// <summary>
        /// Handler exceptions are caught and logged, so callers in the middle of a state change
        /// keep going to their reconnect or cleanup steps.
        /// </summary>
        private void RaiseConnectivityChanged()
        {
            try
            {
                ConnectivityChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Log("ConnectivityChanged handler error: " + ex.Message);
            }
        }

        /// <summary>
        /// Preconditions: the feature is enabled and both token and user id are non-blank;
        /// otherwise it returns without changing state. The _started check under the lock makes
        /// repeated calls no-ops. The optional wipe runs before connecting. The returned task
        /// completes once the login packet is sent or the attempt fails, not when the server
        /// replies.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            if (!MobileTcpDebugLoginSettings.Enabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginToken) ||
                string.IsNullOrWhiteSpace(MobileTcpDebugLoginSettings.LoginUserId))
            {
                Log("StartAsync skipped: empty login token or uid.");
                return;
            }

            NetworkAvailabilityMonitor.EnsureStarted();

            lock (_syncRoot)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                _suppressReconnect = false;
                _sessionEndRaised = 0;
            }

            if (MobileTcpDebugLoginSettings.WipeLocalDatabaseOnStartup)
            {
                LocalDbWipeHelper.WipeAllLocalData();
            }

            await ConnectAndLoginAsync(isReconnect: false, cancellationToken);
        }

        public static void LogStatic(string message)
        {
            WriteLogLine(message);
        }

        private void Log(string message)
        {
            WriteLogLine(message);
        }

        /// <summary>
        /// Redacts the message, formats it with a local timestamp and the mobiletcp tag, then
        /// triggers the one-time log file cleanup.
        /// </summary>
        private static void WriteLogLine(string message)
        {
            var safe = RedactSensitiveForLog(message);
            _ = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [mobiletcp] {safe}";
            TryDeleteStaleDebugLogOnce();
        }

        private static void TryDeleteStaleDebugLogOnce()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and goes on to
            // delete.
            if (Interlocked.Exchange(ref _staleDebugLogCleanupAttempted, 1) != 0)
            {
                return;
            }

            try
            {
                // Deletes mobiletcp-debug.log under the app's ApplicationData folder if present.
                // Any IO or permission exception is swallowed.
                var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PigeonChat", "mobiletcp-debug.log");
                if (File.Exists(legacyPath))
                {
                    File.Delete(legacyPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same deletion as the one-time cleanup, but not gated, so it runs on every call.
        /// </summary>
        public static void TryDeleteDebugLogFile()
        {
            try
            {
                var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PigeonChat", "mobiletcp-debug.log");
                if (File.Exists(legacyPath))
                {
                    File.Delete(legacyPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The order matters: JWTs are masked first, so a token inside a JSON value is already
        /// replaced before the key pass. For example, {"token":"abc"} becomes
        /// {"token":"[redacted]"} and "dataContent=hi, x" becomes "dataContent=[redacted], x". Null
        /// or empty input returns an empty string.
        /// </summary>
        internal static string RedactSensitiveForLog(string? message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            var s = JwtLikeRegex.Replace(message!, "[jwt-redacted]");
            s = SensitiveJsonKeyRegex.Replace(s, "$1[redacted]$3");
            s = ChatPayloadFieldRegex.Replace(s, "$1=[redacted]");
            s = MsgFieldRegex.Replace(s, "msg=[redacted]");
            return s;
        }

        /// <summary>
        /// Count of open suppression scopes. While above 0, invalid-token HTTP responses do not end
        /// the session. Begin and End calls must be paired.
        /// </summary>
        private int _suppressInvalidHttpTokenKick;

        public void BeginSuppressInvalidHttpTokenKick()
        {
            Interlocked.Increment(ref _suppressInvalidHttpTokenKick);
        }

        public void EndSuppressInvalidHttpTokenKick()
        {
            Interlocked.Decrement(ref _suppressInvalidHttpTokenKick);
        }

        /// <summary>
        /// 识别 HTTP 层鉴权失败并触发与 TCP kickout 相同的结束流程。
        /// </summary>
        public bool TryHandleHttpAuthFailure(JsonObject? server)
        {
            // Only a response whose success field is explicitly false is examined; a null or
            // non-false value returns false.
            if (server is null || server.GetBoolOrNull("success") != false)
            {
                return false;
            }

            // The code may arrive as a JSON number or a numeric string. For example, "401" parses
            // to 401, while a non-numeric string leaves code null.
            var codeNode = server["code"];
            int? code = null;
            if (codeNode is not null && !codeNode.IsNullOrNullKind())
            {
                if (codeNode.IsNumberKind())
                {
                    code = codeNode.GetValue<int>();
                }
                else if (int.TryParse(codeNode.GetScalarString(), out var parsedCode))
                {
                    code = parsedCode;
                }
            }

            var invalidHttpToken = ImHttpApi.IsInvalidHttpTokenResponse(server);
            // Continues only for an invalid-token response or code 301, 401 or 403. For example,
            // code 500 without an invalid token returns false and leaves the session running.
            if (!invalidHttpToken && (code is not (301 or 401 or 403)))
            {
                return false;
            }

            // Suppression covers only the invalid-token case. A plain 401 still ends the session
            // while the counter is above 0.
            if (invalidHttpToken && Volatile.Read(ref _suppressInvalidHttpTokenKick) > 0)
            {
                Log("http invalid token suppressed (post-login retry), code=" + (code?.ToString() ?? "?") + ".");
                return false;
            }

            // Uses message and falls back to msg for status-code failures. An invalid token always
            // reports invalid_token.
            var msg = !invalidHttpToken
                ? (server["message"]?.ToString() ?? server["msg"]?.ToString())
                : "invalid_token";
            Log($"http auth failure code={code?.ToString() ?? "?"}, msg={msg ?? "?"}; ending session.");
            // When no code was parsed, the invalid-token path reports 1, matching
            // EndSessionDueToInvalidHttpToken.
            EndSessionDueToAuthFailure(MobileTcpSessionEndReason.LoginRejected, code ?? (invalidHttpToken ? 1 : default(int?)), msg);
            return true;
        }

        public void EndSessionDueToInvalidHttpToken(string? detail = null)
        {
            Log("http token invalid after retries: " + (detail ?? "invalid_token") + "; ending session.");
            // Always reports code 1 with LoginRejected. A blank detail becomes invalid_token.
            EndSessionDueToAuthFailure(
                MobileTcpSessionEndReason.LoginRejected,
                1,
                string.IsNullOrWhiteSpace(detail) ? "invalid_token" : detail);
        }

        public void EndSessionAfterInitFailure(string? detail = null)
        {
            Log("first init failed, ending session: " + (detail ?? "init_failed"));
            // Reports InitFailed with no code. A blank detail becomes init_failed.
            EndSessionDueToAuthFailure(
                MobileTcpSessionEndReason.InitFailed,
                null,
                string.IsNullOrWhiteSpace(detail) ? "init_failed" : detail);
        }

        /// <summary>
        /// HTTP 登录成功后重置 TCP 登录状态，准备重新发起 TCP 登录。
        /// </summary>
        public void ResetForAuthenticatedSession()
        {
            // Afterward _started is false and _suppressReconnect is true, so nothing reconnects
            // until StartAsync runs again and clears the flag. The QoS queue is dropped inside the
            // lock along with the fingerprint sets.
            ImTcpClient? client;
            lock (_syncRoot)
            {
                client = _client;
                _client = null;
                _started = false;
                _suppressReconnect = true;
                _initialPostLoginSyncDone = false;
                _sessionEndRaised = 0;
                _receivedFingerprints.Clear();
                _outgoingFingerprints.Clear();
                QosSendService.Instance.StopAndClear();
            }

            // The login flags and times are reset outside the lock, like the other writers of
            // IsLoggedIn.
            IsLoggedIn = false;
            ServerLoginTimeMs = 0;
            LocalTimeAtLoginMs = 0;
            StopHeartbeat();
            _reconnectCts?.Cancel();
            // Detaching unsubscribes before disconnecting, so the old client's disconnect cannot
            // reach OnDisconnected and schedule a reconnect.
            DetachClient(client);
            Log("authenticated session reset, ready to start tcp login.");
        }

        private async Task ConnectAndLoginAsync(bool isReconnect, CancellationToken cancellationToken)
        {
            await _connectGate.WaitAsync(cancellationToken);
            try
            {
                // A reconnect is skipped only if the session is logged in and the current client
                // reports a live connection. A start always proceeds.
                if (isReconnect && IsLoggedIn)
                {
                    if (_client?.IsConnected == true)
                    {
                        Log("reconnect skipped: already logged in.");
                        return;
                    }
                }

                // The heartbeat stops before the client is swapped, so its tasks exit instead of
                // sending on a dead client.
                StopHeartbeat();

                IsLoggedIn = false;

                ImTcpClient? oldClient;
                // The old client is taken out under the lock and detached outside it, so
                // Disconnect does not run while _syncRoot is held.
                lock (_syncRoot)
                {
                    oldClient = _client;
                    _client = null;
                }

                DetachClient(oldClient);

                var client = new ImTcpClient(null);
                lock (_syncRoot)
                {
                    _client = client;
                }

                // Handlers are attached before connecting, so packets and failures raised during
                // connect and login reach this service.
                client.ProtocalReceived += OnProtocalReceived;
                client.ConnectionFailed += OnConnectionFailed;
                client.Disconnected += OnDisconnected;

                try
                {
                    await ConnectWithRetriesAsync(client, cancellationToken);

                    // Login settings are read fresh on each attempt. IsLoggedIn becomes true only
                    // later, when HandleLoginResponse sees code 0.
                    var loginInfo = CreateLoginInfo();
                    Log($"connected, sending login userId={loginInfo.LoginUserId}, extra={loginInfo.Extra}, device={loginInfo.LoginDeviceName}, sessionId={Mask(loginInfo.LoginSessionId)}, token={Mask(loginInfo.LoginToken)}...");
                    await client.SendLoginAsync(loginInfo, cancellationToken);
                    Log("login packet sent.");
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation through the caller's own token is logged only, and no reconnect
                    // is scheduled.
                    Log("connect/login cancelled.");
                }
                catch (Exception ex)
                {
                    // Any other failure, including a cancel not caused by this token, marks the
                    // session offline. It schedules a delayed reconnect when allowed.
                    Log(isReconnect ? ("reconnect failed: " + ex.Message) : ("debug login failed: " + ex));
                    IsLoggedIn = false;
                    RaiseConnectivityChanged();

                    if (!_suppressReconnect && MobileTcpDebugLoginSettings.AutoReconnectOnDisconnect)
                    {
                        ScheduleReconnect();
                    }
                }
            }
            finally
            {
                // Released in finally, so failures and cancellation never leave the gate held.
                _connectGate.Release();
            }
        }

        private static LoginInfo CreateLoginInfo()
        {
            // Builds the login payload from settings at call time, so a reconnect uses whatever
            // the settings hold then.
            return new LoginInfo(
                loginUserId: MobileTcpDebugLoginSettings.LoginUserId,
                loginToken: MobileTcpDebugLoginSettings.LoginToken,
                extra: MobileTcpDebugLoginSettings.Extra)
            {
                LoginDeviceName = MobileTcpDebugLoginSettings.LoginDeviceName,
                LoginSessionId = MobileTcpDebugLoginSettings.LoginSessionId,
                FirstLoginTime = MobileTcpDebugLoginSettings.FirstLoginTime
            };
        }

        /// <summary>
        /// Makes up to three attempts, waiting 400 ms after the first failure and 800 ms after the
        /// second.
        /// </summary>
        private async Task ConnectWithRetriesAsync(ImTcpClient client, CancellationToken cancellationToken)
        {
            const int maxAttempts = 3;
            Exception? lastError = null;

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Log($"connecting to {MobileTcpConst.ImServerHost}:{MobileTcpConst.ImServerPort}... attempt={attempt}/{maxAttempts}");
                    await client.ConnectAsync(cancellationToken);
                    return;
                }
                catch (Exception ex) when (attempt < maxAttempts && !cancellationToken.IsCancellationRequested)
                {
                    lastError = ex;
                    Log($"connect attempt {attempt} failed: {ex.Message}; retrying...");
                    try
                    {
                        // The client is reset before the next attempt. Errors from disconnecting a
                        // half-opened link are ignored.
                        client.Disconnect();
                    }
                    catch
                    {
                    }

                    // The wait grows linearly with the attempt number and ends early with
                    // cancellation.
                    await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), cancellationToken);
                }
            }

            throw lastError ?? new InvalidOperationException("mobiletcp connect failed.");
        }

        private void OnProtocalReceived(Protocal protocal)
        {
            // Every packet is logged with routing and QoS fields. Types with no case below are
            // logged and otherwise ignored.
            Log($"received type={protocal.Type}, typeu={protocal.Typeu}, from={protocal.From}, to={protocal.To}, qos={protocal.QoS}, fp={protocal.FingerPrint}");

            switch (protocal.Type)
            {
                case ProtocalType.Server.LoginResponse:
                    HandleLoginResponse(protocal);
                    return;
                case ProtocalType.Server.KeepAliveResponse:
                    // Records the reply time for the timeout loop and passes the server's
                    // timestamp to ServerClock.
                    _lastKeepAliveResponseMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    ServerClock.Note(protocal.Sm);
                    Log($"heartbeat response received sm={protocal.Sm}.");
                    return;
                case ProtocalType.Server.ErrorResponse:
                    HandleServerErrorResponse(protocal);
                    return;
                case ProtocalType.Server.Kickout:
                    HandleKickout(protocal);
                    return;
                case ProtocalType.Client.Received:
                    HandleQoSAck(protocal);
                    return;
                case ProtocalType.Client.CommonData:
                    HandleCommonData(protocal);
                    return;
            }
        }

        private void HandleLoginResponse(Protocal protocal)
        {
            // Code and login time are read from the JSON DataContent. Missing or unparseable
            // content gives a null code and a time of 0.
            var code = TryReadResponseCode(protocal.DataContent);
            this.ServerLoginTimeMs = TryReadCurrLoginTimeMs(protocal.DataContent);
            var now = DateTimeOffset.UtcNow;
            this.LocalTimeAtLoginMs = now.ToUnixTimeMilliseconds();
            // Skew is local time minus server time, or 0 without a server time. For example, local
            // 1000500 and server 1000000 log skewMs=500.
            Log($"login response code={code?.ToString() ?? "unknown"}, currLoginTime={this.ServerLoginTimeMs}, localNow={this.LocalTimeAtLoginMs}, skewMs={(this.ServerLoginTimeMs > 0 ? this.LocalTimeAtLoginMs - this.ServerLoginTimeMs : 0)}.");

            // Only code 0 counts as success. Any other code, including null from unparseable
            // content, goes to HandleLoginRejected and ends the session.
            if (code == 0)
            {
                IsLoggedIn = true;
                ServerClock.Note(ServerLoginTimeMs);
                try
                {
                    // The database key is derived from the user id and public key. A failure is
                    // logged and login continues, but LoginSucceeded is then raised only if
                    // DatabaseKeyManager reports initialized.
                    LocalDbService.InitializeDatabaseKey(
                        MobileTcpDebugLoginSettings.LoginUserId,
                        MobileTcpDebugLoginSettings.PublicKey);
                    Log("sqlcipher key initialized from authed_info.public_key.");
                }
                catch (Exception ex)
                {
                    Log("sqlcipher key init failed: " + ex.Message);
                }

                try
                {
                    // Cancels any pending delayed reconnect, which is no longer needed now that
                    // login succeeded.
                    _reconnectCts?.Cancel();
                }
                catch
                {
                }

                // Fingerprints registered before this login are dropped, so stale entries cannot
                // suppress unrelated incoming messages.
                ClearOutgoingFingerprints("login-ok");
                StartHeartbeat();
                // QoS sending is restarted with isReconnect true on every successful login, the
                // first one included.
                QosSendService.Instance.Startup(isReconnect: true);

                if (DatabaseKeyManager.IsInitialized)
                {
                    try
                    {
                        LoginSucceeded?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Log("LoginSucceeded handler error: " + ex);
                    }
                }

                // reconnectAfterLink is true only on a later login in the same session when the
                // checkpoint does not ask for a first bootstrap. For example, the first login
                // gives false, and a relogin with no bootstrap pending gives true.
                var runFirstBootstrap = LoginInitCheckpoint.ShouldRunFirstBootstrap(MobileTcpDebugLoginSettings.LoginUserId);
                var reconnectAfterLink = _initialPostLoginSyncDone && !runFirstBootstrap;
                _initialPostLoginSyncDone = true;
                // Fire-and-forget. The wrapper logs its exceptions, so the receive path is never
                // blocked or faulted by sync.
                _ = RunAfterLinkSuccessAsync(reconnectAfterLink);
                RaiseConnectivityChanged();
                return;
            }

            HandleLoginRejected(code, protocal.DataContent);
        }

        private void HandleServerErrorResponse(Protocal protocal)
        {
            var code = TryReadErrorCode(protocal.DataContent);
            Log($"server error response code={code?.ToString() ?? "?"}");
            // Only 301 is acted upon; other error codes are just logged.
            if (code != 301)
            {
                return;
            }

            Log("server error 301 UNLOGIN, stopping heartbeat and scheduling re-login.");
            IsLoggedIn = false;
            StopHeartbeat();
            // Stop rather than StopAndClear, so queued QoS messages survive for the re-login. The
            // client is not detached here; ConnectAndLoginAsync replaces it.
            QosSendService.Instance.Stop();
            RaiseConnectivityChanged();

            if (MobileTcpDebugLoginSettings.AutoReconnectOnDisconnect && !_suppressReconnect)
            {
                ScheduleReconnect(immediate: true);
            }
        }

        /// <summary>
        /// Reads errorCode, falling back to code, accepting a number or numeric string. For
        /// example, {"code":"301"} gives 301. Blank, non-JSON or non-numeric content gives null.
        /// </summary>
        private static int? TryReadErrorCode(string? dataContent)
        {
            if (string.IsNullOrWhiteSpace(dataContent))
            {
                return null;
            }

            try
            {
                var json = AppJson.ParseObject(dataContent);
                // A missing errorCode, or one set to JSON null, yields a null node, so the lookup
                // falls back to code.
                var codeNode = json["errorCode"] ?? json["code"];
                if (codeNode is null || codeNode.IsNullOrNullKind())
                {
                    return null;
                }

                if (codeNode.IsNumberKind())
                {
                    return codeNode.GetValue<int>();
                }

                if (int.TryParse(codeNode.GetScalarString(), out var parsed))
                {
                    return parsed;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private void HandleKickout(Protocal protocal)
        {
            var code = TryReadResponseCode(protocal.DataContent);
            Log("kicked out code=" + (code?.ToString() ?? "unknown"));
            // A kickout ends the session like a rejected login, with no detail text.
            EndSessionDueToAuthFailure(MobileTcpSessionEndReason.Kickout, code, null);
        }

        /// <summary>
        /// Catches all exceptions because callers discard the task.
        /// </summary>
        private async Task RunAfterLinkSuccessAsync(bool isReconnect)
        {
            try
            {
                await ImPostLoginSyncService.RunAfterLinkSuccessAsync(isReconnect).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("afterLink sync failed: " + ex.Message);
            }
        }

        private void HandleLoginRejected(int? code, string? detail)
        {
            Log($"login rejected code={code?.ToString() ?? "unknown"}, stop reconnect.");
            // Any non-zero or unknown login code stops reconnecting for good until StartAsync runs
            // again.
            EndSessionDueToAuthFailure(MobileTcpSessionEndReason.LoginRejected, code, detail);
        }

        /// <summary>
        /// _suppressReconnect is set first under the lock, so any concurrent disconnect or network
        /// event sees it and stops scheduling. The cleanup runs on every call, but SessionEnded is
        /// raised only once per session.
        /// </summary>
        private void EndSessionDueToAuthFailure(MobileTcpSessionEndReason reason, int? code, string? detail)
        {
            ImTcpClient? client = null;
            lock (_syncRoot)
            {
                _suppressReconnect = true;
                _started = false;
                client = _client;
                _client = null;
            }

            IsLoggedIn = false;
            ServerLoginTimeMs = 0;
            LocalTimeAtLoginMs = 0;
            StopHeartbeat();
            QosSendService.Instance.StopAndClear();
            // Cancels a pending delayed reconnect that may have been scheduled before this call.
            _reconnectCts?.Cancel();

            if (client is not null)
            {
                DetachClient(client);
            }

            // Credentials are cleared before ConnectivityChanged and SessionEnded handlers run, so
            // handlers already see the logged-out state.
            InvalidateLocalCredentials("auth failure " + reason);
            RaiseConnectivityChanged();

            if (Interlocked.Exchange(ref _sessionEndRaised, 1) != 0)
            {
                return;
            }

            try
            {
                SessionEnded?.Invoke(new MobileTcpSessionEndedEventArgs(reason, code, detail));
            }
            catch (Exception ex)
            {
                Log("SessionEnded handler error: " + ex.Message);
            }
        }

        private void InvalidateLocalCredentials(string reason)
        {
            try
            {
                // All resets share one try block, so an exception stops the remaining steps and is
                // only logged.
                AppPersistedLoginSession.Clear();
                MobileTcpDebugLoginSettings.InvalidateAuthenticatedSession();
                DatabaseKeyManager.Clear();
                ChatMessageDateOrder.Reset();
                ImPostLoginSyncService.Reset();
                ImLoginBootstrapNotifier.Reset();
                Log("local credentials invalidated: " + reason);
            }
            catch (Exception ex)
            {
                Log("invalidate local credentials failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops repeated fingerprints, acks QoS packets, then offers the packet to each handler in
        /// turn. The first handler that accepts it ends processing.
        /// </summary>
        private void HandleCommonData(Protocal protocal)
        {
            if (!string.IsNullOrEmpty(protocal.FingerPrint))
            {
                lock (_syncRoot)
                {
                    // A repeated fingerprint returns here, before the ack, so a redelivered packet
                    // is neither acked again nor dispatched. Packets without a fingerprint are
                    // never deduplicated.
                    if (!_receivedFingerprints.Add(protocal.FingerPrint))
                    {
                        Log("duplicate fp ignored: " + protocal.FingerPrint);
                        return;
                    }
                }
            }

            if (protocal.QoS && !string.IsNullOrEmpty(protocal.FingerPrint))
            {
                // The ack is sent before the handlers run and whether or not any handler accepts
                // the packet.
                _ = SendQoSAckAsync(protocal);
            }

            // The handler order decides which service claims a packet that more than one could
            // parse.
            if (ImPresenceService.TryHandle(protocal))
            {
                return;
            }

            if (ImFriendRequestService.TryHandleSendError(protocal))
            {
                return;
            }

            if (ImFriendRequestService.TryHandleRealtimeRequest(protocal))
            {
                return;
            }

            if (ImFriendRequestService.TryHandleFriendAdded(protocal, out var friendAddedMessage))
            {
                Log("friend added notification received, apply local promote + system message.");
                if (friendAddedMessage is not null)
                {
                    try
                    {
                        // Handler exceptions are logged, and the roster sync below still runs.
                        FriendMessageReceived?.Invoke(friendAddedMessage);
                    }
                    catch (Exception ex)
                    {
                        Log("friend added UI handler error: " + ex.Message);
                    }
                }

                // The sync runs on the thread pool, so the receive path does not wait on it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ImPostLoginSyncService.RequestSyncAsync("friend_added");
                    }
                    catch (Exception ex)
                    {
                        Log("roster refresh after friend added failed: " + ex.Message);
                    }
                });
                return;
            }

            // An auto-clear for a single chat may produce a message for the UI; when none is
            // produced it is still treated as handled.
            if (ImAutoClearService.TryHandleMt67(protocal, out var autoClearOutgoing))
            {
                if (autoClearOutgoing is not null)
                {
                    try
                    {
                        FriendMessageReceived?.Invoke(autoClearOutgoing);
                    }
                    catch (Exception ex)
                    {
                        Log("MT67 auto-clear UI handler error: " + ex.Message);
                    }
                }

                return;
            }

            if (ImAutoClearService.TryHandleMt66(protocal, out var autoClearGroupOutgoing))
            {
                if (autoClearGroupOutgoing is not null)
                {
                    try
                    {
                        GroupMessageReceived?.Invoke(autoClearGroupOutgoing);
                    }
                    catch (Exception ex)
                    {
                        Log("MT66 auto-clear UI handler error: " + ex.Message);
                    }
                }

                // Runs after the group auto-clear whether or not a UI message was produced.
                ImGroupDismissService.CompleteDeferredDismissAfterSystemMessage();
                return;
            }

            // Friend parsing is tried first and guest parsing only when it yields null.
            ImIncomingFriendMessage? incoming = ImFriendChatService.ParseIncoming(protocal);
            incoming ??= ImGuestChatService.ParseIncoming(protocal);
            if (incoming is not null)
            {
                // Control messages such as edits, revokes and read receipts are never dropped as
                // echoes. For other types, an echo is dropped only when its fingerprint was
                // registered and is consumed now. For example, sending with fingerprint F drops
                // the first echo of F, while a second echo of F is dispatched.
                if (!IsSelfEchoControlMessage(incoming.MessageType))
                {
                    if (incoming.IsSelfMultiDeviceSync || IsRegisteredOutgoingFingerprint(incoming.FingerPrint))
                    {
                        if (ConsumeOutgoingFingerprint(incoming.FingerPrint))
                        {
                            Log("skip own outgoing single echo fp=" + incoming.FingerPrint);
                            return;
                        }
                    }
                }

                // Multi-device copies that survive the echo check are dispatched like any incoming
                // message, with an extra log line.
                if (incoming.IsSelfMultiDeviceSync)
                {
                    Log($"self multi-device single cy={incoming.ChatType}, from={incoming.FromUserId}, to={incoming.ToUserId}, ty={incoming.MessageType}, fp={incoming.FingerPrint}");
                }

                Log($"single chat message cy={incoming.ChatType}, from={incoming.FromUserId}, nick={incoming.SenderNickName}, ty={incoming.MessageType}, textLen={incoming.PlainText?.Length ?? 0}");
                try
                {
                    FriendMessageReceived?.Invoke(incoming);
                }
                catch (Exception ex)
                {
                    Log("friend message handler error: " + ex.Message);
                }

                return;
            }

            var groupMessage = ImGroupChatService.ParseIncoming(protocal);
            if (groupMessage is not null)
            {
                // Uses the same echo rule as single chats: control types always pass, other types
                // are dropped once per registered fingerprint.
                if (!IsSelfEchoControlMessage(groupMessage.MessageType))
                {
                    if (groupMessage.IsSelfMultiDeviceSync || IsRegisteredOutgoingFingerprint(groupMessage.FingerPrint))
                    {
                        if (ConsumeOutgoingFingerprint(groupMessage.FingerPrint))
                        {
                            Log("skip own outgoing group echo fp=" + groupMessage.FingerPrint);
                            return;
                        }
                    }
                }

                if (groupMessage.IsSelfMultiDeviceSync)
                {
                    Log($"self multi-device group gid={groupMessage.GroupId}, from={groupMessage.FromUserId}, ty={groupMessage.MessageType}, fp={groupMessage.FingerPrint}");
                }

                Log($"group message gid={groupMessage.GroupId}, from={groupMessage.FromUserId}, ty={groupMessage.MessageType}, textLen={groupMessage.PlainText?.Length ?? 0}");
                try
                {
                    GroupMessageReceived?.Invoke(groupMessage);
                }
                catch (Exception ex)
                {
                    Log("group message handler error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Blank fingerprints are ignored. Adding a duplicate is a no-op, so one registration drops
        /// one echo.
        /// </summary>
        internal void RegisterOutgoingFingerprint(string? fingerPrint)
        {
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                return;
            }

            lock (_syncRoot)
            {
                _outgoingFingerprints.Add(fingerPrint);
            }
        }

        /// <summary>
        /// Lets a sender withdraw a registration, for example when its send does not go through, so
        /// a later message with that fingerprint is not dropped.
        /// </summary>
        internal void RemoveOutgoingFingerprint(string? fingerPrint)
        {
            lock (_syncRoot)
            {
                _outgoingFingerprints.Remove(fingerPrint);
            }
        }

        /// <summary>
        /// Blank fingerprints are never registered, so the check returns false for them.
        /// </summary>
        internal bool IsRegisteredOutgoingFingerprint(string? fingerPrint)
        {
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                return false;
            }

            lock (_syncRoot)
            {
                return _outgoingFingerprints.Contains(fingerPrint);
            }
        }

        /// <summary>
        /// These eight types always reach the handlers even when they carry the sender's own
        /// fingerprint.
        /// </summary>
        private static bool IsSelfEchoControlMessage(int messageType)
        {
            return messageType == MobileTcpConst.MsgTypeEdit
                || messageType == MobileTcpConst.MsgTypeFaceReply
                || messageType == MobileTcpConst.MsgTypeRead
                || messageType == MobileTcpConst.MsgTypeMultiDeletions
                || messageType == MobileTcpConst.MsgTypeMultiDeletion
                || messageType == MobileTcpConst.MsgTypeRevoke
                || messageType == MobileTcpConst.MsgTypeClearMessage
                || messageType == MobileTcpConst.MsgTypeDeleteConversation;
        }

        /// <summary>
        /// Returns true only for the first call per registration, because the remove also ends it.
        /// </summary>
        private bool ConsumeOutgoingFingerprint(string? fingerPrint)
        {
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                return false;
            }

            lock (_syncRoot)
            {
                return _outgoingFingerprints.Remove(fingerPrint);
            }
        }

        private void ClearOutgoingFingerprints(string reason)
        {
            lock (_syncRoot)
            {
                // Returns early when the set is empty, so only non-empty clears are logged.
                if (_outgoingFingerprints.Count == 0)
                {
                    return;
                }

                Log($"clear outgoing fingerprints count={_outgoingFingerprints.Count} reason={reason}");
                _outgoingFingerprints.Clear();
            }
        }

        private void HandleQoSAck(Protocal protocal)
        {
            // Takes the acked fingerprint from DataContent, falling back to the packet's own
            // fingerprint when DataContent is blank.
            var fp = protocal.DataContent;
            if (string.IsNullOrWhiteSpace(fp))
            {
                fp = protocal.FingerPrint;
            }

            if (string.IsNullOrWhiteSpace(fp))
            {
                Log("qos ack ignored: empty fingerprint.");
                return;
            }

            Log($"qos ack received fp={fp}, from={protocal.From}, sm={protocal.Sm}.");
            // Removes the message from the QoS queue as received, passing the server timestamp.
            QosSendService.Instance.Remove(fp, true, protocal.Sm);
        }

        /// <summary>
        /// Only logs. Reconnects come from OnDisconnected or the catch in ConnectAndLoginAsync.
        /// </summary>
        private void OnConnectionFailed(Exception ex)
        {
            Log("connection failed: " + ex);
        }

        /// <summary>
        /// Marks every contact offline and stops QoS without clearing its queue. It then schedules
        /// a delayed reconnect unless reconnects are suppressed.
        /// </summary>
        private void OnDisconnected()
        {
            IsLoggedIn = false;
            StopHeartbeat();
            QosSendService.Instance.Stop();
            ImPresenceService.OfflineAll();
            Log("disconnected.");
            RaiseConnectivityChanged();

            if (MobileTcpDebugLoginSettings.AutoReconnectOnDisconnect && !_suppressReconnect)
            {
                ScheduleReconnect();
            }
        }

        /// <summary>
        /// Handlers are removed before Disconnect, so a detached client's disconnect never reaches
        /// OnDisconnected.
        /// </summary>
        private void DetachClient(ImTcpClient? client)
        {
            if (client is null)
            {
                return;
            }

            client.ProtocalReceived -= OnProtocalReceived;
            client.ConnectionFailed -= OnConnectionFailed;
            client.Disconnected -= OnDisconnected;
            client.Disconnect();
        }

        private void OnNetworkBecameAvailable()
        {
            // _suppressReconnect is read without the lock; a stale read is caught again by
            // ScheduleReconnect's own check.
            if (!MobileTcpDebugLoginSettings.Enabled ||
                !MobileTcpDebugLoginSettings.AutoReconnectOnDisconnect ||
                _suppressReconnect)
            {
                return;
            }

            bool shouldReconnect;
            lock (_syncRoot)
            {
                // Reconnects only a started session that is not logged in; a live session or a
                // stopped service ignores the event.
                shouldReconnect = _started && !IsLoggedIn;
            }

            if (!shouldReconnect)
            {
                return;
            }

            Log("network available while offline, reconnect immediately.");
            ScheduleReconnect(immediate: true);
        }

        /// <summary>
        /// Replaces any pending reconnect with a new one. Non-immediate reconnects are dropped
        /// while the OS reports no network, leaving recovery to OnNetworkBecameAvailable, which
        /// passes immediate.
        /// </summary>
        private void ScheduleReconnect(bool immediate = false)
        {
            if (!MobileTcpDebugLoginSettings.Enabled || _suppressReconnect)
            {
                return;
            }

            if (!immediate && !NetworkInterface.GetIsNetworkAvailable())
            {
                Log("reconnect deferred: NetworkInterface.GetIsNetworkAvailable=false.");
                return;
            }

            _reconnectCts?.Cancel();
            _reconnectCts = new CancellationTokenSource();
            var token = _reconnectCts.Token;

            // Immediate reconnects wait ReconnectImmediateDelayMs milliseconds; the others wait
            // ReconnectDelaySeconds seconds.
            var delay = immediate ? TimeSpan.FromMilliseconds(MobileTcpDebugLoginSettings.ReconnectImmediateDelayMs) : TimeSpan.FromSeconds(MobileTcpDebugLoginSettings.ReconnectDelaySeconds);

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, token);
                    // Returns when the token was cancelled as the delay ended, such as by a newer
                    // schedule or a login.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Skips when another path has already logged in on a connected client during
                    // the wait.
                    if (IsLoggedIn)
                    {
                        if (_client?.IsConnected == true)
                        {
                            Log("reconnect skipped: already logged in.");
                            return;
                        }
                    }

                    Log(immediate ? "reconnecting tcp (network restore)..." : "reconnecting tcp...");
                    // Passing the schedule's token lets a newer schedule or a session end cancel
                    // this attempt.
                    await ConnectAndLoginAsync(isReconnect: true, token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Unexpected errors start a new normal-delay attempt. This repeats while the
                    // network is up and reconnects are allowed.
                    Log("reconnect scheduler error: " + ex.Message);
                    ScheduleReconnect();
                }
            }, token);
        }

        /// <summary>
        /// Builds a Received packet with from and to swapped and the original fingerprint and
        /// bridge. Nothing is sent when no client is connected, and failures are only logged.
        /// </summary>
        private async Task SendQoSAckAsync(Protocal protocal)
        {
            try
            {
                if (_client?.IsConnected != true)
                {
                    return;
                }

                var ackProtocal = ProtocalFactory.CreateReceivedBack(
                    fromUserId: protocal.To,
                    toUserId: protocal.From,
                    fingerPrint: protocal.FingerPrint,
                    bridge: protocal.Bridge);

                await _client.SendAsync(ackProtocal, CancellationToken.None);
                Log("qos ack sent for fp=" + protocal.FingerPrint);
            }
            catch (Exception ex)
            {
                Log("qos ack failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads an integer code from JSON DataContent. Blank or unparseable content returns null.
        /// </summary>
        private static int? TryReadResponseCode(string? dataContent)
        {
            if (string.IsNullOrWhiteSpace(dataContent))
            {
                return null;
            }

            try
            {
                var json = AppJson.ParseObject(dataContent);
                return json.GetIntOrNull("code");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers currLoginTime, falling back to loginTime. Missing, zero or negative values, and
        /// parse errors, all return 0.
        /// </summary>
        private static long TryReadCurrLoginTimeMs(string? dataContent)
        {
            if (string.IsNullOrWhiteSpace(dataContent))
            {
                return 0;
            }

            try
            {
                var json = AppJson.ParseObject(dataContent);
                var t = json.GetLongOrNull("currLoginTime") ?? json.GetLongOrNull("loginTime");
                return t.HasValue && t.Value > 0 ? t.Value : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Shows only the edges of long values. For example, a 16-character value
        /// "abcdefghijklmnop" becomes "abcdef...klmnop", while 12 characters or fewer become "***".
        /// </summary>
        private static string Mask(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "<empty>";
            }

            if (value.Length <= 12)
            {
                return "***";
            }

            return value.Substring(0, 6) + "..." + value.Substring(value.Length - 6);
        }

        private void StopHeartbeat()
        {
            // The epoch is bumped first, so running heartbeat tasks see the change even before
            // their tokens are cancelled.
            Interlocked.Increment(ref _heartbeatEpoch);

            try
            {
                _heartbeatCts?.Cancel();
            }
            catch
            {
            }
            finally
            {
                // The fields are nulled even if Cancel throws, so the next start always creates
                // fresh sources.
                _heartbeatCts = null;
            }

            try
            {
                _heartbeatTimeoutCts?.Cancel();
            }
            catch
            {
            }
            finally
            {
                _heartbeatTimeoutCts = null;
                // Zeroed so a new heartbeat session does not measure against an old reply time.
                _lastKeepAliveResponseMs = 0;
            }
        }

        private void StartHeartbeat()
        {
            // Stops any previous heartbeat first, so at most one set of tasks holds the current
            // epoch.
            StopHeartbeat();

            var epoch = Interlocked.Increment(ref _heartbeatEpoch);
            _heartbeatCts = new CancellationTokenSource();
            _heartbeatTimeoutCts = new CancellationTokenSource();
            _lastKeepAliveResponseMs = 0;
            Interlocked.Exchange(ref _heartbeatTimeoutClosing, 0);

            var heartbeatToken = _heartbeatCts.Token;
            var timeoutToken = _heartbeatTimeoutCts.Token;

            // One task sends a heartbeat at once, one repeats every HeartbeatSeconds, and one
            // watches for missing replies. All three are tied to the same epoch.
            _ = Task.Run(() => SendHeartbeatOnceAsync(epoch, heartbeatToken));
            _ = Task.Run(() => HeartbeatLoopAsync(epoch, heartbeatToken));
            _ = Task.Run(() => HeartbeatTimeoutLoopAsync(epoch, timeoutToken));
            Log($"heartbeat daemon started. epoch={epoch}");
        }

        /// <summary>
        /// Waits one check interval, then checks each interval until the epoch changes, login ends
        /// or the token is cancelled. For example, with HeartbeatTimeoutMs 15000, a last reply at
        /// 10000 and now at 25000, elapsed is 15000 and the connection is forced closed.
        /// </summary>
        private async Task HeartbeatTimeoutLoopAsync(int epoch, CancellationToken cancellationToken)
        {
            var timeoutMs = MobileTcpDebugLoginSettings.HeartbeatTimeoutMs;
            // 每隔 2 秒检查一次心跳响应是否超时
            var checkDelayMs = MobileTcpDebugLoginSettings.HeartbeatTimeoutCheckIntervalMs;
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(checkDelayMs), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (Volatile.Read(ref _heartbeatEpoch) != epoch || !IsLoggedIn)
                    {
                        return;
                    }

                    var lastResponse = _lastKeepAliveResponseMs;
                    // While no reply or send time is recorded, no timeout is measured.
                    if (lastResponse > 0)
                    {
                        var elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastResponse;
                        if (elapsedMs >= timeoutMs)
                        {
                            Log($"heartbeat timeout elapsed={elapsedMs}ms (>= {timeoutMs}ms), forcing disconnect.");
                            ForceDisconnectDueToHeartbeatTimeout();
                            return;
                        }
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(checkDelayMs), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged and the loop keeps checking.
                    Log("heartbeat timeout check error: " + ex.Message);
                }
            }
        }

        private void ForceDisconnectDueToHeartbeatTimeout()
        {
            // Only the first caller per heartbeat session proceeds; later timeouts return here.
            if (Interlocked.Exchange(ref _heartbeatTimeoutClosing, 1) == 1)
            {
                return;
            }

            ImTcpClient? client;
            lock (_syncRoot)
            {
                client = _client;
            }

            // Unlike DetachClient, the event handlers stay attached to the client while it is
            // disconnected.
            StopHeartbeat();
            IsLoggedIn = false;

            try
            {
                client?.Disconnect();
            }
            catch (Exception ex)
            {
                Log("heartbeat timeout disconnect error: " + ex.Message);
            }
        }

        private async Task SendHeartbeatOnceAsync(int epoch, CancellationToken cancellationToken)
        {
            try
            {
                // Checked before sending, so a stale task from an old epoch or a logged-out
                // session sends nothing.
                if (Volatile.Read(ref _heartbeatEpoch) != epoch || !IsLoggedIn)
                {
                    return;
                }

                var client = _client;
                if (client?.IsConnected != true)
                {
                    return;
                }

                await client.SendKeepAliveAsync(
                    MobileTcpDebugLoginSettings.LoginUserId,
                    terminalType: 0,
                    cancellationToken: cancellationToken);

                // Checked again after the await, because StopHeartbeat or a logout may have run
                // during the send.
                if (Volatile.Read(ref _heartbeatEpoch) != epoch || !IsLoggedIn)
                {
                    return;
                }

                // Seeds the reply time on the first send, so the timeout loop also catches a
                // server that never answers.
                if (_lastKeepAliveResponseMs == 0)
                {
                    _lastKeepAliveResponseMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }

                Log("heartbeat sent.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log("heartbeat failed: " + ex);
            }
        }

        private async Task HeartbeatLoopAsync(int epoch, CancellationToken cancellationToken)
        {
            // Exits when its token is cancelled or the epoch moves on. Send errors are handled
            // inside SendHeartbeatOnceAsync, so only cancellation breaks the loop.
            while (!cancellationToken.IsCancellationRequested && Volatile.Read(ref _heartbeatEpoch) == epoch)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(MobileTcpDebugLoginSettings.HeartbeatSeconds), cancellationToken);
                    await SendHeartbeatOnceAsync(epoch, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
