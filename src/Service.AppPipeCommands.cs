/*
 * Dispatches commands that the desktop App sends over a named pipe, and runs the loop that decides
 * whether the App is still alive. ProcessAppPipeCommandAsync splits each message on U+001F and
 * marks the App as seen. It then either answers the App directly (log level, credentials, device
 * grants, wake results) or repackages the fields and forwards them to technicians through
 * _clientSockets. HandleAppLifeCycle pings the App every second and derives _appConnected from
 * _lastAppSeenUtc, which both methods write, so any inbound command counts as proof of life.
 * Changes in that state pause or renew the company device presence subscription and may queue a
 * screen-host switch through EnqueueOrderedScreenRouteAsync, the same queue the Ctrl+Alt+Del path
 * uses.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Handles one App message. Field 0 selects the branch, and the other fields are positional
        /// and read with length checks, so a short message falls back to empty strings or returns
        /// early instead of throwing. Replies go to the App through SendPipeCommandToAppAsync, not
        /// through the pipe argument, which is used only for client impersonation in the Cad
        /// branch.
        /// </summary>
        internal async Task ProcessAppPipeCommandAsync(NamedPipeServerStream pipe, string command, CancellationToken ct)
        {
            // Fields are separated by U+001F. An empty command still yields one empty field, so
            // commandType becomes empty and matches no branch.
            string[] parts = command.Split('\u001F');
            string commandType = parts.Length > 0 ? parts[0] : string.Empty;
            RemoteViewerLog.Verbose("Service.AppPipe", "received app command | command=" + commandType + " | fieldCount=" + parts.Length.ToString(CultureInfo.InvariantCulture));

            // The App connects before its named-pipe reader starts processing pending commands.
            // SetLogLevel can therefore be received immediately after the connection while
            // HandleAppLifeCycle is still in its initial heartbeat. Treat an inbound App
            // command as an exact, immediate proof of the App pipe. This does not change the
            // existing timeout-based disconnect detection for silent pipes.
            DateTime inboundSeenUtc = DateTime.UtcNow;
            // Captured before the writes below so the trace fires only on the
            // disconnected-to-connected edge. HandleAppLifeCycle recomputes _appConnected every
            // second from _lastAppSeenUtc, so this flag stays true only while messages keep
            // arriving within its 5 second window.
            bool wasConnectedBeforeCommand = _appConnected;
            _lastAppSeenUtc = inboundSeenUtc;
            _appConnected = true;
            if (!wasConnectedBeforeCommand)
            {
                TraceScreenRoute(
                    "ProcessAppPipeCommandAsync",
                    "marked App pipe connected immediately from inbound App command instead of waiting for HandleAppLifeCycle polling | " +
                    "command=" + commandType + " | previousAppConnected=" + wasConnectedBeforeCommand + " | currentAppConnected=true | " +
                    "lastAppSeenUtc=" + inboundSeenUtc.ToString("O", CultureInfo.InvariantCulture) + " | " +
                    "preventsTransientAppDisconnectedHostFallback=true | " +
                    "proofBoundary=service-app-pipe-inbound-command-marks-app-connected-immediately");
            }

            // Read-only query: it answers with the level currently in force and touches no
            // storage.
            if (commandType == "GetLogLevel")
            {
                await SendPipeCommandToAppAsync(
                    "LogLevel\u001F" + RemoteViewerLog.CurrentLevelName,
                    ct).ConfigureAwait(false);
                return;
            }

            if (commandType == "SetLogLevel")
            {
                RemoteViewerLogLevel parsedLevel;
                string requestedLevel = parts.Length > 1 ? (parts[1] ?? string.Empty).Trim() : string.Empty;
                // On a parse failure nothing is saved or applied, and the error reply carries the
                // unchanged current level as its third field.
                if (!RemoteViewerLog.TryParseLevel(requestedLevel, out parsedLevel))
                {
                    await SendPipeCommandToAppAsync(
                        "LogLevelError\u001F" + "Invalid debug level." + "\u001F" +
                        RemoteViewerLog.CurrentLevelName,
                        ct).ConfigureAwait(false);
                    return;
                }

                try
                {
                    // Saving comes before applying. If SaveLogLevel throws, SetLevel is skipped
                    // and the running level stays as it was, so the stored and live levels do not
                    // diverge.
                    ProfileReg.SaveLogLevel(parsedLevel.ToString());
                    RemoteViewerLog.SetLevel(parsedLevel);
                    RemoteViewerLog.Info("Service.LogLevel", "debug level saved and applied | level=" + parsedLevel.ToString());
                    // The confirmation to the App goes through the retrying sender with
                    // SessionHelperStartupGraceMs, unlike the single-shot error replies in this
                    // branch.
                    await SendPipeCommandToAppWithRetryAsync(
                        "LogLevel\u001F" + parsedLevel.ToString(),
                        ct,
                        10,
                        100,
                        500,
                        SessionHelperStartupGraceMs).ConfigureAwait(false);
                    // Pushing the level to the session helper is best effort. A failure is logged
                    // but not reported to the App, because the level is already saved and applied
                    // in the service.
                    try
                    {
                        await SendPipeCommandToSessionHelperAsync(
                            "LogLevel\u001F" + parsedLevel.ToString(),
                            ct).ConfigureAwait(false);
                    }
                    catch (Exception helperEx)
                    {
                        RemoteViewerLog.Error("Service.LogLevel", "debug level was saved but could not be pushed to the current session helper", helperEx);
                    }
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.LogLevel", "failed to persist the encrypted debug level", ex);
                    await SendPipeCommandToAppAsync(
                        "LogLevelError\u001F" + "The service could not save the debug level." + "\u001F" +
                        RemoteViewerLog.CurrentLevelName,
                        ct).ConfigureAwait(false);
                }

                return;
            }
            if (commandType == "GetClientCredentials")
            {
                // Credentials come from the live socket state first. Both values are trimmed, and
                // null becomes empty.
                string clientId = _clientSockets != null ? (_clientSockets.ClientId ?? string.Empty).Trim() : string.Empty;
                string clientPass = _clientSockets != null ? (_clientSockets.ClientPass ?? string.Empty).Trim() : string.Empty;
                // An expired support code is cleared both in _clientSockets and in the reply, so
                // the App receives an empty password instead of a stale one. Example: an expiry
                // one minute in the past gives an empty ClientPass.
                if (_clientSockets != null && _clientSockets.SupportCodeExpiresUtc <= DateTime.UtcNow)
                {
                    _clientSockets.ClientPass = string.Empty;
                    clientPass = string.Empty;
                }
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    // When the socket has no ID yet, the stored credentials are tried. Any read
                    // failure is ignored and leaves the ID empty.
                    try { clientId = (ProfileReg.ReadClientCredentials().ClientId ?? string.Empty).Trim(); } catch { }
                }
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    // With no ID from either source, the App receives this placeholder text in the
                    // ID field.
                    clientId = "Connecting...";
                }
                if (string.IsNullOrWhiteSpace(clientPass))
                {
                    clientPass = string.Empty;
                }
                string serviceVersion = GetServiceDisplayVersion();
                // Reply layout: Register, client ID, password (possibly empty), service version.
                await SendPipeCommandToAppAsync(
                    "Register" + "\u001F" + clientId + "\u001F" + clientPass + "\u001F" + serviceVersion,
                    ct).ConfigureAwait(false);
            }
            else if (commandType == "GenerateSupportCode")
            {
                TraceSessionHelperLifecycle(
                    "GenerateSupportCode",
                    "support code requested by app | clientSocketsPresent=" + (_clientSockets != null) +
                    " | proofBoundary=support-code-request-received");
                // Without a socket client no request can be made, so the App gets an immediate
                // error.
                if (_clientSockets == null)
                {
                    await SendPipeCommandToAppAsync(
                        "SupportCodeError\u001F" + "RemoteViewer service is not connected.",
                        ct).ConfigureAwait(false);
                    return;
                }

                try
                {
                    // Only failures are reported from this branch; a successful request sends
                    // nothing to the App here.
                    await _clientSockets.RequestSupportCodeAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    TraceSessionHelperLifecycle(
                        "GenerateSupportCode",
                        "support code request FAILED | error=" + ex.GetType().FullName + ": " + ex.Message +
                        " | proofBoundary=support-code-request-failed");
                    await SendPipeCommandToAppAsync(
                        "SupportCodeError\u001F" + CleanDevicePipeField(ex.Message),
                        ct).ConfigureAwait(false);
                }
            }
            else if (commandType == "TryLogin")
            {
                // Uses whatever profile is stored and leaves the login decision to
                // HandleStartupAccountLoginAsync.
                ProfileReg.UserProfile profile = ProfileReg.ReadUserProfile();
                await HandleStartupAccountLoginAsync(profile, ct).ConfigureAwait(false);
            }
            else if (commandType == "Login")
            {
                // Missing username or password fields become empty strings and are still passed
                // on.
                string username = parts.Length > 1 ? parts[1] : string.Empty;
                string password = parts.Length > 2 ? parts[2] : string.Empty;
                await HandleAccountPasswordLoginAsync(username, password, "UserLogin", ct).ConfigureAwait(false);
            }
            else if (commandType == "LoginTwoFactor")
            {
                // Field 1 is the verification code; if it is missing, an empty string is passed.
                string verificationCode = parts.Length > 1 ? parts[1] : string.Empty;
                await HandleAccountTwoFactorLoginAsync(verificationCode, ct).ConfigureAwait(false);
            }
            else if (commandType == "CancelLogin")
            {
                await CancelPendingAccountLoginAsync(ct).ConfigureAwait(false);
            }
            else if (commandType == "Logout")
            {
                // Logout runs in a fixed order: stop any pending login, revoke the portal session,
                // drop the device presence subscription, clear the stored profile, confirm to the
                // App, then re-register. The revoke, unsubscribe and re-register steps swallow
                // their own errors, so only a failure in the other steps produces the Error reply.
                try
                {
                    await CancelPendingAccountLoginAsync(ct).ConfigureAwait(false);
                    // The token is read from the stored profile here, before ClearUserProfile is
                    // called further down.
                    string portalSessionToken = GetUsablePortalSessionToken(ProfileReg.ReadUserProfile());
                    if (!string.IsNullOrWhiteSpace(portalSessionToken))
                    {
                        try
                        {
                            await _webLogin.RevokeSessionAsync(portalSessionToken, ct).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    if (_clientSockets != null)
                    {
                        try
                        {
                            await _clientSockets.SetCompanyDevicePresenceSubscriptionAsync(false, ct).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    ProfileReg.ClearUserProfile();
                    // Success is reported before ReRegisterAsync runs, so a slow or failing
                    // re-registration does not delay or change the App's result.
                    await SendPipeCommandToAppAsync(
                        "Logout" + "\u001F" + "Success",
                        ct).ConfigureAwait(false);
                    try
                    {
                        await _clientSockets.ReRegisterAsync(ct).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                    await SendPipeCommandToAppAsync(
                        "Logout" + "\u001F" + "Error" + "\u001F" + "Failed to clear the saved login.",
                        ct).ConfigureAwait(false);
                }
            }
            else if (commandType == "ReRegister")
            {
                await _clientSockets.ReRegisterAsync(ct).ConfigureAwait(false);
            }
            else if (commandType == "GetDeviceList")
            {
                await SendDeviceListToAppAsync(ct, true).ConfigureAwait(false);
            }
            else if (commandType == "GetDeviceAccessGrant")
            {
                // Field 1 is the target client ID. Field 2 is a request ID that every reply echoes
                // as its last field, which lets the App pair replies with requests.
                string requestedClientId = parts.Length > 1 ? CleanDevicePipeField(parts[1]).Trim() : string.Empty;
                string requestId = parts.Length > 2 ? CleanDevicePipeField(parts[2]).Trim() : string.Empty;
                ProfileReg.UserProfile profile = ProfileReg.ReadUserProfile();
                // A blank target, or a profile without usable portal authentication, is refused
                // before any network call.
                if (string.IsNullOrWhiteSpace(requestedClientId) || !HasUsablePortalAuthentication(profile))
                {
                    await SendPipeCommandToAppAsync(
                        "DeviceAccessGrantError\u001F" + "Sign in again before connecting to an account device." + "\u001F" + requestId,
                        ct).ConfigureAwait(false);
                    return;
                }

                string requesterName = FirstNonEmptyDeviceValue(profile.Firstname + " " + profile.Surname, profile.Email);
                string portalSessionToken = GetUsablePortalSessionToken(profile);
                WebAPI.AccessGrantDto grant;
                try
                {
                    grant = await _webLogin.CreatePortalDeviceAccessGrantAsync(
                        profile.Email,
                        profile.Password,
                        profile.Company_Guid,
                        requestedClientId,
                        requesterName,
                        portalSessionToken,
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation through ct ends the command silently with no reply. Any other
                    // exception, including other cancellations, falls to the general handler
                    // below.
                    return;
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.GetDeviceAccessGrant", "device access grant request failed before a grant was returned | requestedClientId=" + requestedClientId + " | requestId=" + requestId, ex);
                    // Network or server failures are logged with both IDs and reported to the App
                    // with a generic retry message.
                    await SendPipeCommandToAppAsync(
                        "DeviceAccessGrantError\u001F" + "The device authorization service did not respond. Try again." + "\u001F" + requestId,
                        ct).ConfigureAwait(false);
                    return;
                }

                // A returned grant is still rejected when the call reports failure, the grant text
                // is blank, or its expiry has already passed. Example: an ExpiresUtc one second
                // before now fails the last test even when Success is true.
                if (!grant.Success || string.IsNullOrWhiteSpace(grant.AccessGrant) || grant.ExpiresUtc <= DateTime.UtcNow)
                {
                    string error = (grant.Error ?? string.Empty).Trim();
                    string message = "The device could not be authorized. Refresh the list and try again.";
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        // A server error text, when present, is appended in parentheses after the
                        // generic message.
                        message = message + " (" + CleanDevicePipeField(error) + ")";
                    }
                    await SendPipeCommandToAppAsync(
                        "DeviceAccessGrantError\u001F" + message + "\u001F" + requestId,
                        ct).ConfigureAwait(false);
                    return;
                }

                // Success layout: DeviceAccessGrant, client ID, grant, expiry in round-trip ("O")
                // format, request ID.
                await SendPipeCommandToAppAsync(
                    "DeviceAccessGrant\u001F" + CleanDevicePipeField(requestedClientId) + "\u001F" +
                    CleanDevicePipeField(grant.AccessGrant) + "\u001F" +
                    grant.ExpiresUtc.ToString("O", CultureInfo.InvariantCulture) + "\u001F" +
                    requestId,
                    ct).ConfigureAwait(false);
            }
            else if (commandType == "WakeDevice")
            {
                // Field order here is request ID then client ID, the reverse of
                // GetDeviceAccessGrant. Every WakeDeviceResult reply puts the request ID first and
                // the client ID last.
                string requestId = parts.Length > 1 ? CleanDevicePipeField(parts[1]).Trim() : string.Empty;
                string requestedClientId = parts.Length > 2 ? CleanDevicePipeField(parts[2]).Trim() : string.Empty;
                ProfileReg.UserProfile profile = ProfileReg.ReadUserProfile();
                // Only a blank request ID or missing portal authentication is checked here. In
                // that case the reply has success flag 0 and status authentication_required.
                if (string.IsNullOrWhiteSpace(requestId) || !HasUsablePortalAuthentication(profile))
                {
                    await SendPipeCommandToAppAsync(
                        "WakeDeviceResult\u001F" + CleanDevicePipeField(requestId) + "\u001F" + "0" + "\u001F" + "authentication_required" + "\u001F" + "Sign in again before waking an account device." + "\u001F" + requestedClientId,
                        ct).ConfigureAwait(false);
                    return;
                }

                WebAPI.WakeOnLanResultDto wake;
                try
                {
                    wake = await _webLogin.WakePortalDeviceAsync(
                        profile.Email,
                        profile.Password,
                        profile.Company_Guid,
                        requestedClientId,
                        GetUsablePortalSessionToken(profile),
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.WakeDevice", "Wake-on-LAN request failed | requestedClientId=" + requestedClientId, ex);
                    // A failure before any result arrives is reported with flag 0 and status
                    // service_unavailable.
                    await SendPipeCommandToAppAsync(
                        "WakeDeviceResult\u001F" + CleanDevicePipeField(requestId) + "\u001F" + "0" + "\u001F" + "service_unavailable" + "\u001F" + "The Wake-on-LAN service did not respond." + "\u001F" + requestedClientId,
                        ct).ConfigureAwait(false);
                    return;
                }

                // FirstNonEmptyDeviceValue receives the server message first and a default chosen
                // by wake.Success second. The status field likewise receives Status before Error.
                string message = FirstNonEmptyDeviceValue(wake.Message, wake.Success ? "Magic packet sent. Waiting for the device to come online." : "The device could not be woken.");
                await SendPipeCommandToAppAsync(
                    "WakeDeviceResult\u001F" + CleanDevicePipeField(requestId) + "\u001F" +
                    (wake.Success ? "1" : "0") + "\u001F" +
                    CleanDevicePipeField(FirstNonEmptyDeviceValue(wake.Status, wake.Error)) + "\u001F" +
                    CleanDevicePipeField(message) + "\u001F" +
                    CleanDevicePipeField(requestedClientId),
                    ct).ConfigureAwait(false);
                // After a successful wake the service waits 750 ms and then sends a fresh device
                // list to the App. The delay observes ct, so cancellation throws out of the delay
                // and skips the refresh.
                if (wake.Success)
                {
                    await Task.Delay(750, ct).ConfigureAwait(false);
                    await SendDeviceListToAppAsync(ct, true).ConfigureAwait(false);
                }
            }
            else if (commandType == "GetLocalDeviceNickname")
            {
                await SendLocalDeviceNicknameToAppAsync(ct).ConfigureAwait(false);
            }
            else if (commandType == "SetLocalDeviceNickname")
            {
                // The raw nickname field, untrimmed and possibly empty, is handed to
                // SaveLocalDeviceNicknameFromAppAsync.
                string requestedNickname = parts.Length > 1 ? parts[1] : string.Empty;
                await SaveLocalDeviceNicknameFromAppAsync(requestedNickname, ct).ConfigureAwait(false);
            }
            else if (commandType == "GetTechnicianCount")
            {
                // Math.Max clamps a negative count to 0. Session IDs are joined with U+001D so the
                // whole list travels as one U+001F field; with no technicians, that field is
                // empty.
                int techCount = _clientSockets != null ? Math.Max(0, _clientSockets.TechniciansConnected) : 0;
                string techSessionIds = _clientSockets != null
                    ? string.Join("\u001D", _clientSockets.GetConnectedTechnicianSessionIdsSnapshot())
                    : string.Empty;
                await SendPipeCommandToAppAsync(
                    "TechnicianCount" + "\u001F" +
                    techCount.ToString(CultureInfo.InvariantCulture) + "\u001F" +
                    techSessionIds,
                    ct).ConfigureAwait(false);
            }
            else if (commandType == "DesktopState")
            {
                string state = parts.Length > 1 ? parts[1] : string.Empty;
                await HandleSessionHelperDesktopStateChangedAsync(state, ct).ConfigureAwait(false);
            }
            else if (commandType == "AppHeartbeat")
            {
                // Only refreshes the timestamp that HandleAppLifeCycle compares against its 5
                // second window.
                _lastAppSeenUtc = DateTime.UtcNow;
            }
            else if (commandType == "CursorShape")
            {
                string cursorId = parts.Length > 1 ? (parts[1] ?? string.Empty).Trim() : string.Empty;
                // The cursor identifier is forwarded to every active screen viewer. Without an
                // identifier or a socket client, the message is dropped.
                if (string.IsNullOrEmpty(cursorId) || _clientSockets == null)
                {
                    return;
                }

                string[] viewerConnectionIds;
                // The keys are copied under _stateSync because await is not allowed inside a lock.
                // The copy also lets viewers be added or removed while the sends run.
                lock (_stateSync)
                {
                    viewerConnectionIds = _activeScreenViewers.Keys.ToArray();
                }
                foreach (string viewerConnectionId in viewerConnectionIds)
                {
                    if (string.IsNullOrWhiteSpace(viewerConnectionId))
                    {
                        continue;
                    }

                    // Each send is isolated, so one failing viewer does not stop the others.
                    // Message layout: viewer ID, Cursor, cursor ID, joined by U+001F, on the
                    // Screens channel.
                    try
                    {
                        string msg = viewerConnectionId + "\u001FCursor\u001F" + cursorId;
                        await _clientSockets.SendDataToTechnicianAsync("Screens", msg, ct, false).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
            else if (commandType == "Cad")
            {
                // Every failure in the Ctrl+Alt+Del sequence is swallowed, and the App receives no
                // reply from this branch.
                try
                {
                    string impersonatedIdentity = string.Empty;
                    // RunAsClient executes the delegate while impersonating the pipe client, so
                    // WindowsIdentity.GetCurrent inside it returns the client's account instead of
                    // the service's.
                    pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                    {
                        using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                        {
                            impersonatedIdentity = (currentIdentity != null ? currentIdentity.Name : null) ?? string.Empty;
                        }
                    }));

                    // The whole sequence is queued through EnqueueOrderedScreenRouteAsync so it
                    // does not interleave with other screen-host switches, such as the ones
                    // HandleAppLifeCycle queues.
                    await EnqueueOrderedScreenRouteAsync(async () =>
                    {
                        // ForceSessionHelperForSecureDesktop is called here before the first
                        // switch and again after the SAS, each time with a 90 second span.
                        ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                        RefreshWindowsState("cad-pipe-before-helper-switch");
                        EnsureSessionHelperRunning();
                        // The first argument true selects the helper as host, matching how
                        // useHelper is passed in HandleAppLifeCycle.
                        await SwitchActiveScreenHostCoreAsync(true, ct, true).ConfigureAwait(false);
                        // A 150 ms pause separates the host switch from the SAS.
                        await Task.Delay(150, ct).ConfigureAwait(false);
                        // The returned flag is only traced. The wait and the second switch run
                        // whether or not the SAS call reported success.
                        bool cadSasInvoked = TrySendSecureAttentionSequenceWithFallback("ProcessAppPipeCommandAsync.Cad");
                        ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                        TraceScreenRoute(
                            "ProcessAppPipeCommandAsync.Cad",
                            "SAS invoked from App pipe; waiting for secure desktop / credential UI evidence | " +
                            "sasReturned=" + cadSasInvoked + " | " +
                            "proofBoundary=service-app-pipe-cad-after-sas-before-secure-desktop-wait");
                        // Waits up to 6 seconds for the secure desktop or credential UI. It then
                        // refreshes state and switches to the helper again, so the host follows
                        // the desktop that is active after the SAS.
                        await WaitForSecureDesktopOrCredentialUiAsync(
                            "cad-pipe-after-sas-wait-for-real-input-desktop",
                            TimeSpan.FromSeconds(6),
                            ct).ConfigureAwait(false);
                        RefreshWindowsState("cad-pipe-after-sas-secure-desktop-ready");
                        EnsureSessionHelperRunning();
                        await SwitchActiveScreenHostCoreAsync(true, ct, true).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                }
                catch
                {
                }
            }
            else if (commandType == "WebRTC")
            {
                // At least two payload fields are required. Everything after the command type is
                // rejoined with U+001F and sent unchanged on the WebRTC channel. Example: WebRTC,
                // a, b becomes a, b.
                if (parts.Length < 3) return;

                string remainder = string.Join("\u001F", parts.Skip(1));
                await _clientSockets.SendDataToTechnicianAsync("WebRTC", remainder, ct, false).ConfigureAwait(false);
            }
            else if (commandType == "Clipboard")
            {
                string status = parts.Length > 1 ? parts[1] : string.Empty;
                string clipTargetId = parts.Length > 2 ? parts[2] : string.Empty;
                // Field 2 names the technician target; without it the message is dropped.
                if (string.IsNullOrWhiteSpace(clipTargetId))
                {
                    return;
                }

                // These statuses are relayed verbatim as target, status, then every field from
                // index 3 rejoined with U+001F, with no trailing separator when there is no
                // payload. Example: Clipboard, RemoteSyncTextChunk, T, x, y forwards T,
                // RemoteSyncTextChunk, x, y.
                if (status.Equals("RemoteSyncPrepare", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncCancel", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncTextStart", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncTextChunk", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncTextComplete", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncBinaryStart", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncBinaryChunk", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteSyncBinaryComplete", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualFilesStart", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualFilesChunk", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualFilesComplete", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualFilesReady", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualReadRequest", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualReadResult", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("RemoteVirtualReadError", StringComparison.OrdinalIgnoreCase))
                {
                    string payload = parts.Length > 3 ? string.Join("\u001F", parts.Skip(3)) : string.Empty;
                    string forwarded = clipTargetId + "\u001F" + status + (string.IsNullOrEmpty(payload) ? string.Empty : "\u001F" + payload);
                    await _clientSockets.SendDataToTechnicianAsync("Clipboard", forwarded, ct, false).ConfigureAwait(false);
                    return;
                }

                // Only the request ID and focus fields are relayed. Extra fields are dropped, and
                // missing ones become empty.
                if (status.Equals("PasteTargetResult", StringComparison.OrdinalIgnoreCase))
                {
                    string requestId = parts.Length > 3 ? parts[3] : string.Empty;
                    string pasteFocus = parts.Length > 4 ? parts[4] : string.Empty;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Clipboard",
                        clipTargetId + "\u001F" + "PasteTargetResult" + "\u001F" + requestId + "\u001F" + pasteFocus,
                        ct).ConfigureAwait(false);
                    return;
                }

                // Status is the last recognized value. Any other status reaches no branch and is
                // dropped.
                if (status.Equals("Status", StringComparison.OrdinalIgnoreCase))
                {
                    string requestId = parts.Length > 3 ? parts[3] : string.Empty;
                    string statusValue = parts.Length > 4 ? parts[4] : string.Empty;
                    string statusMessage = parts.Length > 5 ? parts[5] : string.Empty;
                    // A successful TextPaste or BinaryPaste status triggers Ctrl+V through the
                    // session helper before anything is reported. If that throws, the status sent
                    // to the technician becomes Failed, with the exception message attached.
                    if (statusValue.Equals("Success", StringComparison.OrdinalIgnoreCase) &&
                        (requestId.Equals("TextPaste", StringComparison.OrdinalIgnoreCase) ||
                         requestId.Equals("BinaryPaste", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            await SendClipboardPasteShortcutThroughSessionHelperAsync(clipTargetId, ct).ConfigureAwait(false);
                        }
                        catch (Exception pasteEx)
                        {
                            statusValue = "Failed";
                            statusMessage = "Remote clipboard was populated but Ctrl+V injection failed: " + pasteEx.Message;
                        }
                    }

                    // All other status values are relayed exactly as received.
                    string statusCommand = clipTargetId + "\u001F" + "Status" + "\u001F" + requestId + "\u001F" + statusValue + "\u001F" + statusMessage;
                    await _clientSockets.SendDataToTechnicianAsync("Clipboard", statusCommand, ct).ConfigureAwait(false);
                }
            }
            else if (commandType == "Chat")
            {
                // Needs at least two fields after the type. Field 1 is not forwarded; the
                // recipient comes from SendingTechID instead.
                if (parts.Length < 3) return;

                string targetTechId = _clientSockets.SendingTechID ?? string.Empty;
                ProfileReg.UserProfile currentProfile = ProfileReg.ReadUserProfile();
                string firstname = CleanDevicePipeField(currentProfile.Firstname ?? string.Empty).Trim();
                string surname = CleanDevicePipeField(currentProfile.Surname ?? string.Empty).Trim();
                // Chat is dropped unless the stored profile has both a first and a last name. The
                // joined name is sent as the sender label.
                if (string.IsNullOrWhiteSpace(firstname) || string.IsNullOrWhiteSpace(surname))
                {
                    return;
                }
                string senderName = (firstname + " " + surname).Trim();

                string remainder = string.Join("\u001F", parts.Skip(2));

                if (string.IsNullOrWhiteSpace(targetTechId))
                {
                    return;
                }

                string localClientId = _clientSockets.ClientId ?? string.Empty;
                // The local client ID is inserted after the technician ID only when it is known,
                // so the two layouts differ by one field.
                string forwarded = string.IsNullOrWhiteSpace(localClientId)
                    ? targetTechId + "\u001F" + senderName + "\u001F" + remainder
                    : targetTechId + "\u001F" + localClientId + "\u001F" + senderName + "\u001F" + remainder;

                await _clientSockets.SendDataToTechnicianAsync("Chat", forwarded, ct).ConfigureAwait(false);
            }
            else if (commandType == "DrivesResult")
            {
                if (parts.Length < 3) return;

                // Forwards fields 1 and 2 positionally on the Files channel, with the result name
                // inserted after the target; any later fields are dropped.
                await _clientSockets.SendDataToTechnicianAsync(
                    "Files",
                    parts[1] + "\u001F" + "DrivesResult" + "\u001F" + parts[2],
                    ct).ConfigureAwait(false);
            }
            else if (commandType == "DirectoryResult")
            {
                if (parts.Length < 4) return;

                // Same pattern with two data fields. Messages shorter than four fields are
                // dropped.
                await _clientSockets.SendDataToTechnicianAsync(
                    "Files",
                    parts[1] + "\u001F" + "DirectoryResult" + "\u001F" + parts[2] + "\u001F" + parts[3],
                    ct).ConfigureAwait(false);
            }
            else if (commandType == "FileOperation")
            {
                // FileOperation results carry an extra Operation tag after the target. Field 2 is
                // the target, and field 3 onward is the result data.
                string op = parts.Length > 1 ? parts[1] : string.Empty;
                string targetTechId = parts.Length > 2 ? parts[2] : string.Empty;
                if (string.IsNullOrWhiteSpace(targetTechId))
                {
                    return;
                }

                if (op == "DrivesResult")
                {
                    // DrivesResult needs one data field and the other operations need two; a
                    // shorter message is dropped. An unknown op sends nothing.
                    if (parts.Length < 4) return;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Files",
                        targetTechId + "\u001F" + "Operation" + "\u001F" + "DrivesResult" + "\u001F" + parts[3],
                        ct).ConfigureAwait(false);
                    return;
                }

                if (op == "DirectoryResult")
                {
                    if (parts.Length < 5) return;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Files",
                        targetTechId + "\u001F" + "Operation" + "\u001F" + "DirectoryResult" + "\u001F" + parts[3] + "\u001F" + parts[4],
                        ct).ConfigureAwait(false);
                }
                else if (op == "MoveResult")
                {
                    if (parts.Length < 5) return;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Files",
                        targetTechId + "\u001F" + "Operation" + "\u001F" + "MoveResult" + "\u001F" + parts[3] + "\u001F" + parts[4],
                        ct).ConfigureAwait(false);
                }
                else if (op == "RenameResult")
                {
                    if (parts.Length < 5) return;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Files",
                        targetTechId + "\u001F" + "Operation" + "\u001F" + "RenameResult" + "\u001F" + parts[3] + "\u001F" + parts[4],
                        ct).ConfigureAwait(false);
                }
                else if (op == "DeleteResult")
                {
                    if (parts.Length < 5) return;
                    await _clientSockets.SendDataToTechnicianAsync(
                        "Files",
                        targetTechId + "\u001F" + "Operation" + "\u001F" + "DeleteResult" + "\u001F" + parts[3] + "\u001F" + parts[4],
                        ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs once per second until ct is cancelled. Each pass pings the App, derives liveness
        /// from _lastAppSeenUtc and keeps the device presence subscription in step. On a liveness
        /// edge it refreshes Windows state and may queue a screen host switch.
        /// </summary>
        private async Task HandleAppLifeCycle(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                bool previousConnected = _appConnected;
                await SendPipeCommandToAppAsync("ServiceHeartbeat", ct).ConfigureAwait(false);

                // The App counts as connected if any message arrived in the last 5 seconds.
                // Example: last message at t, so a pass at t+4 s finds it connected and a pass at
                // t+6 s finds it disconnected.
                bool isConnected = (DateTime.UtcNow - _lastAppSeenUtc) <= TimeSpan.FromSeconds(5);
                _appConnected = isConnected;

                if (_clientSockets != null)
                {
                    if (isConnected)
                    {
                        // If the subscription is not wanted while an App is open, it is re-enabled
                        // when the stored profile has a company GUID and either a session token or
                        // an email.
                        if (!_clientSockets.IsCompanyDevicePresenceSubscriptionDesired)
                        {
                            // A service that restarts while its App is already open will not receive
                            // the pipe edge; the open App is enough proof to self-heal the device-list lease.
                            try
                            {
                                ProfileReg.UserProfile heartbeatProfile = ProfileReg.ReadUserProfile();
                                if (heartbeatProfile != null &&
                                    !string.IsNullOrWhiteSpace(heartbeatProfile.Company_Guid) &&
                                    (!string.IsNullOrWhiteSpace(heartbeatProfile.SessionToken) || !string.IsNullOrWhiteSpace(heartbeatProfile.Email)))
                                {
                                    TraceDeviceList(
                                        "HandleAppLifeCycle",
                                        "presence lease missing for signed-in app; enabling | proofBoundary=device-presence-lease-self-heal");
                                    // Started without awaiting and with CancellationToken.None, so
                                    // the loop's pace and cancellation do not depend on this call.
                                    _clientSockets.SetCompanyDevicePresenceSubscriptionAsync(true, CancellationToken.None);
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Renewal is requested on every connected pass, not only on edges.
                        _clientSockets.RenewCompanyDevicePresenceSubscriptionAsync(CancellationToken.None);
                    }
                    else if (previousConnected)
                    {
                        // Pausing happens only on the connected-to-disconnected edge, so once per
                        // disconnect.
                        _clientSockets.PauseCompanyDevicePresenceSubscriptionAsync(CancellationToken.None);
                    }
                }

                // Both blocks below run only when liveness changed on this pass.
                if (previousConnected != isConnected)
                {
                    RefreshWindowsState("app-heartbeat-change");
                }

                if (previousConnected != isConnected)
                {
                    bool desiredUseHelper = ShouldUseSessionHelperForScreens();
                    int activeViewerCount;
                    bool hasHelperPinnedViewer;
                    lock (_stateSync)
                    {
                        activeViewerCount = _activeScreenViewers.Count;
                        // Any viewer whose state has UseHelper set counts as pinned to the helper.
                        hasHelperPinnedViewer = _activeScreenViewers.Any(pair =>
                            pair.Value != null && pair.Value.UseHelper);
                    }

                    // An active helper-pinned viewer remains authoritative for its stream, so
                    // App disconnect/connect heartbeat edges do not move it back to the App.
                    bool useHelper = hasHelperPinnedViewer || desiredUseHelper;
                    TraceScreenRoute(
                        "HandleAppLifeCycle",
                        "appConnectedChanged previous=" + previousConnected +
                        " | current=" + isConnected +
                        " | desiredHost=" + (desiredUseHelper ? "Helper" : "App") +
                        " | effectiveHost=" + (useHelper ? "Helper" : "App") +
                        " | activeViewerCount=" + activeViewerCount +
                        " | hasHelperPinnedViewer=" + hasHelperPinnedViewer +
                        " | suppressAppHeartbeatHelperToAppSwitch=" +
                        (hasHelperPinnedViewer && !desiredUseHelper));
                    // A switch is queued only while viewers are active, and only when the target
                    // is the helper or the App has just connected with no pinned viewer. Example:
                    // the App reconnects with desired host App and no pinned viewer, so it
                    // switches to App. The App drops with the same settings, so nothing is queued
                    // and the current host stays.
                    if (activeViewerCount > 0 &&
                        (useHelper || (isConnected && !hasHelperPinnedViewer)))
                    {
                        // The queued task is not awaited, so the loop keeps its one-second pace
                        // while the switch runs in order with other routing work.
                        EnqueueOrderedScreenRouteAsync(() => SwitchActiveScreenHostCoreAsync(useHelper, ct, true));
                    }
                }

                try
                {
                    // Cancellation during the delay ends the loop through break instead of
                    // throwing out of the method.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
