/*
 * The App's account sign-in over the pipe: the password step and the two-factor step against the
 * portal, the expiry of a pending login, the automatic login at startup, the error replies and
 * cancelling a pending login. Also the service's display version and the clipboard paste shortcut
 * sent as key presses through the screen input route.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Runs the password stage of an account login. A success with a user finishes the login at
        /// once, a two-factor demand stores a pending challenge and tells the App to ask for a
        /// code, and every other outcome goes back to the App as an error with no retry offered.
        /// </summary>
        private async Task HandleAccountPasswordLoginAsync(string email, string password, string loginSource, CancellationToken ct)
        {
            // The semaphore is taken before the try so that the finally releases only a semaphore
            // that was actually acquired; a cancelled wait throws straight to the caller.
            await _accountLoginSemaphore.WaitAsync(ct).ConfigureAwait(false);
            // Any source other than "StartupAutoLogin", in any case and including null, is
            // reported as "UserLogin", so the App only ever sees these two names.
            string normalizedLoginSource = string.Equals(loginSource, "StartupAutoLogin", StringComparison.OrdinalIgnoreCase)
                ? "StartupAutoLogin"
                : "UserLogin";

            try
            {
                // A new password attempt drops any earlier challenge, so a code typed for an older
                // attempt cannot complete this one.
                _pendingAccountLogin = null;

                // Only the email is trimmed. The password is checked with IsNullOrEmpty, so a
                // password made only of spaces is sent to the portal unchanged.
                string normalizedEmail = (email ?? string.Empty).Trim();
                string suppliedPassword = password ?? string.Empty;

                if (string.IsNullOrWhiteSpace(normalizedEmail) || string.IsNullOrEmpty(suppliedPassword))
                {
                    await SendAccountLoginErrorAsync(
                        normalizedLoginSource,
                        false,
                        "invalid_credentials",
                        "Enter your email address and password.",
                        false,
                        ct).ConfigureAwait(false);
                    return;
                }


                // The email and password used here are what get saved to the profile if the login
                // later succeeds.
                WebAPI.LoginResultDto loginResult = await _webLogin.LoginAsync(normalizedEmail, suppliedPassword).ConfigureAwait(false);
                TraceBrokerRegistration("Service.AccountLogin", "password stage completed | loginSource=" + normalizedLoginSource + " | success=" + loginResult.Success.ToString() + " | twoFactorRequired=" + loginResult.TwoFactorRequired.ToString() + " | errorCode=" + CleanDevicePipeField(loginResult.ErrorCode));

                // Success without a user object is not treated as a login; it falls through to the
                // two-factor check and then to the error reply.
                if (loginResult.Success && loginResult.User != null)
                {
                    PendingAccountLogin completedLogin = new PendingAccountLogin
                    {
                        Email = normalizedEmail,
                        Password = suppliedPassword,
                        SessionToken = loginResult.SessionToken ?? string.Empty,
                        SessionTokenExpiresInSeconds = loginResult.SessionTokenExpiresInSeconds,
                        LoginSource = normalizedLoginSource
                    };

                    await CompleteAccountLoginAsync(
                        completedLogin,
                        loginResult.User,
                        ct).ConfigureAwait(false);
                    return;
                }

                // A two-factor demand counts only when the portal also gives a challenge id;
                // without one the result is reported as an error.
                if (loginResult.TwoFactorRequired && !string.IsNullOrWhiteSpace(loginResult.ChallengeId))
                {
                    // The portal's lifetime is clamped to the range 30 to 900 seconds: 10 becomes
                    // 30, 0 becomes 30, 3600 becomes 900, and 120 stays 120.
                    int challengeSeconds = loginResult.ExpiresInSeconds;
                    if (challengeSeconds < 30)
                    {
                        challengeSeconds = 30;
                    }
                    else if (challengeSeconds > 900)
                    {
                        challengeSeconds = 900;
                    }

                    // The pending entry keeps the email and password, because the two-factor step
                    // reuses this object to save the profile. ExpiresUtc and the timer below both
                    // use the clamped value.
                    _pendingAccountLogin = new PendingAccountLogin
                    {
                        Email = normalizedEmail,
                        Password = suppliedPassword,
                        ChallengeId = loginResult.ChallengeId.Trim(),
                        ExpiresUtc = DateTime.UtcNow.AddSeconds(challengeSeconds),
                        LoginSource = normalizedLoginSource
                    };
                    // Schedules a clear of this challenge once its lifetime has passed, matched by
                    // its challenge id.
                    SchedulePendingAccountLoginExpiry(_pendingAccountLogin.ChallengeId, challengeSeconds);

                    // Fields are separated by the U+001F unit separator. With 120 seconds the
                    // message reads Login, UserLogin, TwoFactorRequired, 120.
                    await SendPipeCommandToAppWithRetryAsync(
                        "Login\u001F" + normalizedLoginSource + "\u001FTwoFactorRequired\u001F" + challengeSeconds.ToString(CultureInfo.InvariantCulture),
                        ct,
                        20,
                        SlowSessionHelperPipeStageTraceMs,
                        3000,
                        SessionHelperStartupGraceMs).ConfigureAwait(false);
                    return;
                }

                // The portal's own error code and message go through unchanged apart from the
                // cleaning in SendAccountLoginErrorAsync.
                await SendAccountLoginErrorAsync(
                    normalizedLoginSource,
                    false,
                    loginResult.ErrorCode,
                    loginResult.Message,
                    false,
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrown only when this call's own token was cancelled. An
                // OperationCanceledException from any other cause fails the `when` filter and is
                // reported as login_failed below.
                throw;
            }
            catch (Exception ex)
            {
                // If the failure came after a challenge was stored, for example while telling the
                // App a code is needed, the challenge is dropped so a later code cannot complete
                // it.
                _pendingAccountLogin = null;
                TraceBrokerRegistration("Service.AccountLogin", "password stage failed | loginSource=" + normalizedLoginSource + " | error=" + ex.GetType().FullName + ": " + ex.Message);
                await SendAccountLoginErrorAsync(
                    normalizedLoginSource,
                    false,
                    "login_failed",
                    "Login could not be completed. Try again.",
                    false,
                    ct).ConfigureAwait(false);
            }
            finally
            {
                // Released on every path, including the early returns, so later login, expiry and
                // cancel calls can take the semaphore.
                _accountLoginSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs the code stage against the challenge stored by the password stage. Success finishes
        /// the login. A wrong code, or a failed request while the challenge is still live, keeps
        /// the challenge and offers a retry; other outcomes clear it.
        /// </summary>
        private async Task HandleAccountTwoFactorLoginAsync(string twoFactorCode, CancellationToken ct)
        {
            await _accountLoginSemaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The field is read once, so every check below and the completion all work on the
                // same pending entry.
                PendingAccountLogin pending = _pendingAccountLogin;
                string loginSource = pending != null && string.Equals(pending.LoginSource, "StartupAutoLogin", StringComparison.OrdinalIgnoreCase)
                    ? "StartupAutoLogin"
                    : "UserLogin";

                // A missing, id-less or expired challenge cannot be retried with another code, so
                // canRetry is false and the App must start again from the password.
                if (pending == null || string.IsNullOrWhiteSpace(pending.ChallengeId) || pending.ExpiresUtc <= DateTime.UtcNow)
                {
                    _pendingAccountLogin = null;
                    await SendAccountLoginErrorAsync(
                        loginSource,
                        true,
                        "two_factor_challenge_expired",
                        "The 2FA request expired. Enter your email and password again.",
                        false,
                        ct).ConfigureAwait(false);
                    return;
                }

                // A code that cleans to empty is rejected with retry allowed, and the pending
                // challenge is kept.
                string normalizedCode = CleanDevicePipeField(twoFactorCode);
                if (string.IsNullOrWhiteSpace(normalizedCode))
                {
                    await SendAccountLoginErrorAsync(
                        loginSource,
                        true,
                        "invalid_two_factor_code",
                        "Enter the code from your authenticator app.",
                        true,
                        ct).ConfigureAwait(false);
                    return;
                }

                // Caps the code sent to the portal: a 200-character input is sent as its first 128
                // characters.
                if (normalizedCode.Length > 128)
                {
                    normalizedCode = normalizedCode.Substring(0, 128);
                }

                WebAPI.LoginResultDto twoFactorResult = await _webLogin.CompleteTwoFactorLoginAsync(pending.ChallengeId, normalizedCode).ConfigureAwait(false);
                TraceBrokerRegistration("Service.AccountLogin", "2FA stage completed | loginSource=" + loginSource + " | success=" + twoFactorResult.Success.ToString() + " | errorCode=" + CleanDevicePipeField(twoFactorResult.ErrorCode));

                // The challenge is cleared before completion, so it cannot be used a second time
                // even if saving or notifying fails. ChallengeId stays set on the object, which is
                // how CompleteAccountLoginAsync knows two-factor was used.
                if (twoFactorResult.Success && twoFactorResult.User != null)
                {
                    _pendingAccountLogin = null;
                    pending.SessionToken = twoFactorResult.SessionToken ?? string.Empty;
                    pending.SessionTokenExpiresInSeconds = twoFactorResult.SessionTokenExpiresInSeconds;

                    await CompleteAccountLoginAsync(
                        pending,
                        twoFactorResult.User,
                        ct).ConfigureAwait(false);
                    return;
                }

                // A retry is kept only while the challenge is unexpired and the portal reported
                // one of these three codes. For example, invalid_two_factor_code at 60 seconds
                // left keeps the challenge, while any other code clears it.
                bool retryTwoFactor = pending.ExpiresUtc > DateTime.UtcNow
                    && (string.Equals(twoFactorResult.ErrorCode, "invalid_two_factor_code", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(twoFactorResult.ErrorCode, "request_failed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(twoFactorResult.ErrorCode, "response_read_failed", StringComparison.OrdinalIgnoreCase));

                if (!retryTwoFactor)
                {
                    _pendingAccountLogin = null;
                }

                await SendAccountLoginErrorAsync(
                    loginSource,
                    true,
                    twoFactorResult.ErrorCode,
                    twoFactorResult.Message,
                    retryTwoFactor,
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The field is read again rather than reusing the try's copy. If the exception
                // came after the success branch cleared it, pending is null and no retry is
                // offered.
                PendingAccountLogin pending = _pendingAccountLogin;
                string loginSource = pending != null && string.Equals(pending.LoginSource, "StartupAutoLogin", StringComparison.OrdinalIgnoreCase)
                    ? "StartupAutoLogin"
                    : "UserLogin";
                TraceBrokerRegistration("Service.AccountLogin", "2FA stage failed | loginSource=" + loginSource + " | error=" + ex.GetType().FullName + ": " + ex.Message);
                // A retry is offered only while a challenge remains and has not yet expired.
                bool canRetry = pending != null && pending.ExpiresUtc > DateTime.UtcNow;
                await SendAccountLoginErrorAsync(
                    loginSource,
                    true,
                    "login_failed",
                    "The 2FA code could not be checked. Try again.",
                    canRetry,
                    ct).ConfigureAwait(false);
            }
            finally
            {
                _accountLoginSemaphore.Release();
            }
        }

        /// <summary>
        /// Starts a background task that clears the pending login once its lifetime has passed. It
        /// is tied to the service token when _cts exists, otherwise to CancellationToken.None, in
        /// which case only the delay ends it.
        /// </summary>
        private void SchedulePendingAccountLoginExpiry(string challengeId, int expiresInSeconds)
        {
            CancellationToken lifetimeToken = _cts != null ? _cts.Token : CancellationToken.None;
            Task.Run(async () =>
            {
                try
                {
                    // Math.Max keeps the delay at least one second. Cancelling the service token
                    // ends the wait, and the catch below swallows that cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, expiresInSeconds)), lifetimeToken).ConfigureAwait(false);
                    await _accountLoginSemaphore.WaitAsync(lifetimeToken).ConfigureAwait(false);
                    try
                    {
                        // The entry is cleared only if it is still the same challenge and is past
                        // its expiry. A newer challenge stored since this task was scheduled is
                        // left alone by the older timer.
                        if (_pendingAccountLogin != null
                            && string.Equals(_pendingAccountLogin.ChallengeId, challengeId, StringComparison.Ordinal)
                            && _pendingAccountLogin.ExpiresUtc <= DateTime.UtcNow)
                        {
                            _pendingAccountLogin = null;
                            TraceBrokerRegistration("Service.AccountLogin", "expired pending 2FA login cleared");
                        }
                    }
                    finally
                    {
                        _accountLoginSemaphore.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Failures of this background task can only be traced, since no caller awaits
                    // it.
                    TraceBrokerRegistration("Service.AccountLogin", "pending 2FA expiry task failed | error=" + ex.GetType().FullName + ": " + ex.Message);
                }
            }, lifetimeToken);
        }

        /// <summary>
        /// Finishes a login: saves the profile, turns on the presence subscription, tells the App,
        /// then re-registers with the broker. It is called from both stages while the account-login
        /// semaphore is held.
        /// </summary>
        private async Task CompleteAccountLoginAsync(PendingAccountLogin login, WebAPI.UserDto user, CancellationToken ct)
        {
            // A set ChallengeId means the two-factor path was used, and that path must yield a
            // session token. A password-only success may legitimately have none.
            bool requiredTwoFactorSessionMissing = !string.IsNullOrWhiteSpace(login.ChallengeId) && string.IsNullOrWhiteSpace(login.SessionToken);
            if (requiredTwoFactorSessionMissing)
            {
                await SendAccountLoginErrorAsync(
                    login.LoginSource,
                    false,
                    "session_token_missing",
                    "Two-factor authentication was accepted, but the portal could not create a remembered app session. Update the portal plugin and try again.",
                    false,
                    ct).ConfigureAwait(false);
                return;
            }

            // The token's expiry is counted from now, with 86400 seconds used when the portal
            // gives zero or less. For example, 3600 gives now plus one hour, while no token gives
            // DateTime.MinValue, meaning no expiry is recorded.
            ProfileReg.UserProfile profile = new ProfileReg.UserProfile
            {
                Firstname = user.Firstname,
                Surname = user.Surname,
                Email = user.Email,
                Password = login.Password,
                Company = user.Company,
                Company_Guid = user.Company_GUID,
                SessionToken = login.SessionToken ?? string.Empty,
                SessionTokenExpiresUtc = string.IsNullOrWhiteSpace(login.SessionToken)
                    ? DateTime.MinValue
                    : DateTime.UtcNow.AddSeconds(login.SessionTokenExpiresInSeconds > 0 ? login.SessionTokenExpiresInSeconds : 86400)
            };
            // Saved before the App is told of success. A registry or DPAPI failure here propagates
            // to the calling stage, which reports login_failed.
            ProfileReg.SaveUserProfile(profile);
            // The subscription call is started and not awaited, and it uses
            // CancellationToken.None, so its outcome does not hold up or fail the login.
            if (_clientSockets != null)
                _ = _clientSockets.SetCompanyDevicePresenceSubscriptionAsync(true, CancellationToken.None);

            string loginSource = string.Equals(login.LoginSource, "StartupAutoLogin", StringComparison.OrdinalIgnoreCase)
                ? "StartupAutoLogin"
                : "UserLogin";
            // The success message carries the name and email from the portal's user object, each
            // cleaned to be a single pipe field.
            await SendPipeCommandToAppWithRetryAsync(
                "Login\u001F" + loginSource + "\u001FSuccess\u001F" + CleanDevicePipeField(user.Firstname) + "\u001F" + CleanDevicePipeField(user.Surname) + "\u001F" + CleanDevicePipeField(user.Email),
                ct,
                20,
                SlowSessionHelperPipeStageTraceMs,
                3000,
                SessionHelperStartupGraceMs).ConfigureAwait(false);

            TraceBrokerRegistration(
                "Service.AccountLogin",
                "login completed successfully | loginSource=" + loginSource
                + " | twoFactorUsed=" + (!string.IsNullOrWhiteSpace(login.ChallengeId)).ToString()
                + " | sessionTokenStored=" + (!string.IsNullOrWhiteSpace(profile.SessionToken)).ToString()
                + " | sessionTokenExpiresUtc=" + (profile.SessionTokenExpiresUtc == DateTime.MinValue
                    ? "none"
                    : profile.SessionTokenExpiresUtc.ToString("O", CultureInfo.InvariantCulture)));

            // A re-registration failure, even one caused by cancellation, is only traced; the
            // login has already been saved and reported as successful.
            if (_clientSockets != null)
            {
                try
                {
                    await _clientSockets.ReRegisterAsync(ct).ConfigureAwait(false);
                }
                catch (Exception reRegisterEx)
                {
                    TraceBrokerRegistration("Service.AccountLogin", "broker re-registration after login failed | error=" + reRegisterEx.GetType().FullName + ": " + reRegisterEx.Message);
                }
            }
        }

        /// <summary>
        /// Sends one error reply: Login, source, Error or TwoFactorError, message, 1 or 0 for
        /// retry, then the error code. The code may be empty.
        /// </summary>
        private async Task SendAccountLoginErrorAsync(string loginSource, bool twoFactorStage, string errorCode, string message, bool canRetry, CancellationToken ct)
        {
            string normalizedLoginSource = string.Equals(loginSource, "StartupAutoLogin", StringComparison.OrdinalIgnoreCase)
                ? "StartupAutoLogin"
                : "UserLogin";
            string cleanCode = CleanDevicePipeField(errorCode);
            string cleanMessage = CleanDevicePipeField(message);
            // The fallback text applies after cleaning, so a message that cleans to empty is sent
            // as "Login failed.". Longer messages are cut to 240 characters.
            if (string.IsNullOrWhiteSpace(cleanMessage))
            {
                cleanMessage = "Login failed.";
            }
            if (cleanMessage.Length > 240)
            {
                cleanMessage = cleanMessage.Substring(0, 240);
            }

            TraceBrokerRegistration("Service.AccountLogin", "returning login result | loginSource=" + normalizedLoginSource + " | twoFactorStage=" + twoFactorStage.ToString() + " | canRetry=" + canRetry.ToString() + " | errorCode=" + cleanCode + " | message=" + cleanMessage);

            string stage = twoFactorStage ? "TwoFactorError" : "Error";
            await SendPipeCommandToAppWithRetryAsync(
                "Login\u001F" + normalizedLoginSource + "\u001F" + stage + "\u001F" + cleanMessage + "\u001F" + (canRetry ? "1" : "0") + "\u001F" + cleanCode,
                ct,
                20,
                SlowSessionHelperPipeStageTraceMs,
                3000,
                SessionHelperStartupGraceMs).ConfigureAwait(false);
        }

        /// <summary>
        /// Startup sign-in. It first tries to resume the saved session token, then falls back to
        /// the saved email and password, and otherwise tells the App that startup login failed. Its
        /// replies use the source "Startup".
        /// </summary>
        private async Task HandleStartupAccountLoginAsync(ProfileReg.UserProfile profile, CancellationToken ct)
        {
            if (profile == null)
                profile = new ProfileReg.UserProfile();

            string sessionToken = GetUsablePortalSessionToken(profile);
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                WebAPI.LoginResultDto sessionResult = await _webLogin.ResumeSessionAsync(sessionToken).ConfigureAwait(false);
                TraceBrokerRegistration("Service.AccountLogin", "saved session validation completed | success=" + sessionResult.Success.ToString() + " | errorCode=" + CleanDevicePipeField(sessionResult.ErrorCode) + " | localExpiryUtc=" + (profile.SessionTokenExpiresUtc == DateTime.MinValue ? "none" : profile.SessionTokenExpiresUtc.ToString("O", CultureInfo.InvariantCulture)));
                // On a resumed session only non-blank portal fields overwrite the saved ones. The
                // token is replaced only if the portal returns a new one, and its expiry is
                // renewed from now, with a one-day default.
                if (sessionResult.Success && sessionResult.User != null)
                {
                    WebAPI.UserDto user = sessionResult.User;
                    if (!string.IsNullOrWhiteSpace(user.Firstname))
                        profile.Firstname = user.Firstname;
                    if (!string.IsNullOrWhiteSpace(user.Surname))
                        profile.Surname = user.Surname;
                    if (!string.IsNullOrWhiteSpace(user.Email))
                        profile.Email = user.Email;
                    if (!string.IsNullOrWhiteSpace(user.Company))
                        profile.Company = user.Company;
                    if (!string.IsNullOrWhiteSpace(user.Company_GUID))
                        profile.Company_Guid = user.Company_GUID;
                    profile.SessionToken = string.IsNullOrWhiteSpace(sessionResult.SessionToken) ? sessionToken : sessionResult.SessionToken;
                    profile.SessionTokenExpiresUtc = DateTime.UtcNow.AddSeconds(sessionResult.SessionTokenExpiresInSeconds > 0 ? sessionResult.SessionTokenExpiresInSeconds : 86400);
                    ProfileReg.SaveUserProfile(profile);
                    if (_clientSockets != null)
                        _ = _clientSockets.SetCompanyDevicePresenceSubscriptionAsync(true, CancellationToken.None);

                    await SendPipeCommandToAppWithRetryAsync(
                        "Login\u001FStartup\u001FSuccess\u001F" + CleanDevicePipeField(profile.Firstname) + "\u001F" + CleanDevicePipeField(profile.Surname) + "\u001F" + CleanDevicePipeField(profile.Email),
                        ct,
                        20,
                        SlowSessionHelperPipeStageTraceMs,
                        3000,
                        SessionHelperStartupGraceMs).ConfigureAwait(false);

                    if (_clientSockets != null)
                    {
                        try
                        {
                            await _clientSockets.ReRegisterAsync(ct).ConfigureAwait(false);
                        }
                        catch (Exception reRegisterEx)
                        {
                            TraceBrokerRegistration("Service.AccountLogin", "broker re-registration after session resume failed | error=" + reRegisterEx.GetType().FullName + ": " + reRegisterEx.Message);
                        }
                    }
                    return;
                }

                // On a transient portal error the saved token and profile are kept unchanged and
                // not re-saved. The App is told of success, but no broker re-registration is done.
                if (IsTransientPortalLoginError(sessionResult.ErrorCode))
                {
                    TraceBrokerRegistration("Service.AccountLogin", "saved session validation deferred because portal is temporarily unavailable | errorCode=" + CleanDevicePipeField(sessionResult.ErrorCode) + " | proofBoundary=locally-valid-token-retained");
                    if (_clientSockets != null)
                        _ = _clientSockets.SetCompanyDevicePresenceSubscriptionAsync(true, CancellationToken.None);
                    await SendPipeCommandToAppWithRetryAsync(
                        "Login\u001FStartup\u001FSuccess\u001F" + CleanDevicePipeField(profile.Firstname) + "\u001F" + CleanDevicePipeField(profile.Surname) + "\u001F" + CleanDevicePipeField(profile.Email),
                        ct,
                        20,
                        SlowSessionHelperPipeStageTraceMs,
                        3000,
                        SessionHelperStartupGraceMs).ConfigureAwait(false);
                    return;
                }
            }

            // Reached when no usable token exists or the resume failed with a non-transient error.
            // The password login takes the account-login semaphore itself, and any two-factor
            // demand it raises is tagged StartupAutoLogin.
            if (!string.IsNullOrWhiteSpace(profile.Email) && !string.IsNullOrEmpty(profile.Password))
            {
                await HandleAccountPasswordLoginAsync(profile.Email, profile.Password, "StartupAutoLogin", ct).ConfigureAwait(false);
                return;
            }

            // With no token and no saved credentials, the App gets a bare startup error with no
            // message, retry flag or code fields.
            await SendPipeCommandToAppWithRetryAsync(
                "Login\u001FStartup\u001FError",
                ct,
                20,
                SlowSessionHelperPipeStageTraceMs,
                3000,
                SessionHelperStartupGraceMs).ConfigureAwait(false);
        }

        /// <summary>
        /// Drops any pending two-factor challenge under the same semaphore as the login stages, so
        /// it cannot interleave with a stage in progress. A still-scheduled expiry task then finds
        /// no entry and does nothing.
        /// </summary>
        private async Task CancelPendingAccountLoginAsync(CancellationToken ct)
        {
            await _accountLoginSemaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _pendingAccountLogin = null;
                TraceBrokerRegistration("Service.AccountLogin", "pending login cleared");
            }
            finally
            {
                _accountLoginSemaphore.Release();
            }
        }

        internal static string GetServiceDisplayVersion()
        {
            Assembly assembly = typeof(Service).Assembly;
            AssemblyInformationalVersionAttribute informationalVersionAttribute = assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault();
            AssemblyMetadataAttribute versionCodeAttribute = assembly
                .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .OfType<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => string.Equals(attribute.Key, "RemoteViewerVersionCode", StringComparison.OrdinalIgnoreCase));
            string informationalVersion = informationalVersionAttribute != null ? (informationalVersionAttribute.InformationalVersion ?? string.Empty).Trim() : string.Empty;
            string versionCode = versionCodeAttribute != null ? (versionCodeAttribute.Value ?? string.Empty).Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(informationalVersion))
            {
                Version fallback = assembly.GetName().Version;
                informationalVersion = fallback != null ? fallback.ToString() : string.Empty;
            }

            if (string.IsNullOrWhiteSpace(versionCode)) return informationalVersion;
            if (string.IsNullOrWhiteSpace(informationalVersion)) return versionCode;
            return versionCode + "." + informationalVersion.TrimStart('.');
        }

        /// <summary>
        /// Sends the paste shortcut to the technician's screen session as four routed key commands:
        /// the first key down, the second down, the second up, then the first up.
        /// </summary>
        private async Task SendClipboardPasteShortcutThroughSessionHelperAsync(string techId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(techId))
            {
                throw new InvalidOperationException("Clipboard paste is missing the technician session id.");
            }

            string[] pasteKeyCommands = new string[]
            {
                "Screens\u001F" + techId + "\u001FKeyPress\u001FKeyDown\u001F224",
                "Screens\u001F" + techId + "\u001FKeyPress\u001FKeyDown\u001F25",
                "Screens\u001F" + techId + "\u001FKeyPress\u001FKeyUp\u001F25",
                "Screens\u001F" + techId + "\u001FKeyPress\u001FKeyUp\u001F224"
            };

            // Each command is awaited before the next is sent, so the presses reach the screen
            // route in the listed order.
            foreach (string command in pasteKeyCommands)
            {
                await RouteScreenInputAsync(command, ct).ConfigureAwait(false);
            }
        }
    }
}
