/*
 * Builds the device list the desktop app shows, and answers the app's nickname requests over the
 * pipe. SendDeviceListToAppAsync converts the broker's cached live rows and reuses the portal
 * device cache, starting a background refresh when that cache is stale and not throttled. It then
 * merges both sources by ClientId, drops this machine's own entry and encodes the rows as
 * separator-delimited text for SendPipeCommandToAppAsync. The portal cache fields are shared under
 * _portalFetchSync and the last non-empty result under _deviceListCacheSync, so concurrent sends
 * read and write them consistently. The nickname methods find this machine's ClientId, call the
 * portal only when the stored profile can authenticate, and always reply to the app with the
 * nickname they end up with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Reads only cached data and never waits on the broker or the portal. The refreshes it
        /// starts are not awaited, so their results can only appear in a later call. Passing
        /// requestBrokerRefresh as false sends without asking the broker for another list.
        /// </summary>
        internal async Task SendDeviceListToAppAsync(
            CancellationToken ct,
            bool requestBrokerRefresh = true)
        {
            var profile = ProfileReg.ReadUserProfile();

            // Without a company GUID the app gets the ShowDevices command with an empty payload.
            // That is the same text an empty list produces, and the last-known-rows cache below is
            // neither used nor updated.
            if (string.IsNullOrWhiteSpace(profile.Company_Guid))
            {
                await SendPipeCommandToAppAsync("ShowDevices\u001F", ct).ConfigureAwait(false);
                return;
            }

            List<WebAPI.PersistentDeviceDto> stored = new List<WebAPI.PersistentDeviceDto>();
            List<WebAPI.ClientDto> clients = new List<WebAPI.ClientDto>();

            // Broker-preferred live device list, taken from the ClientSockets cache.
            try
            {
                DateTime liveCacheReceivedUtc;
                // The trace below treats a receive time of DateTime.MinValue as no list received
                // and reports cacheAgeMs=-1.
                var cachedLiveClients = ClientSockets.GetCachedBrokerDeviceList(out liveCacheReceivedUtc);
                if (cachedLiveClients != null)
                {
                    foreach (var row in cachedLiveClients)
                    {
                        // Rows without a ClientId cannot be merged by key, so they are dropped
                        // here.
                        if (row == null || string.IsNullOrWhiteSpace(row.ClientId)) continue;

                        // A missing pong time falls back to the time the cache was received, so a
                        // device the broker lists counts as heard from at that moment. Other times
                        // are converted to UTC so later comparisons with DateTime.UtcNow are not
                        // shifted by the local offset.
                        var effectiveLastPong = row.LastPongUtc;
                        if (effectiveLastPong == DateTime.MinValue)
                            effectiveLastPong = liveCacheReceivedUtc;
                        else if (effectiveLastPong.Kind != DateTimeKind.Utc)
                            effectiveLastPong = effectiveLastPong.ToUniversalTime();

                        // Every string is turned from null into empty, so the merge and the pipe
                        // encoding never meet null. ConnectedAtUtc gets the same cache-time
                        // fallback as the pong time.
                        clients.Add(new WebAPI.ClientDto
                        {
                            ClientId = row.ClientId,
                            MachineName = row.MachineName ?? string.Empty,
                            UserName = row.UserName ?? string.Empty,
                            Nickname = row.Nickname ?? string.Empty,
                            DisplayName = row.DisplayName ?? string.Empty,
                            DeviceType = row.DeviceType ?? string.Empty,
                            RemoteIP = row.RemoteIP ?? string.Empty,
                            InternalIp = row.InternalIp ?? string.Empty,
                            OsVersion = row.OsVersion ?? string.Empty,
                            Arch = row.Arch ?? string.Empty,
                            AgentVersion = row.AgentVersion ?? string.Empty,
                            SessionState = row.SessionState ?? string.Empty,
                            SessionUser = row.SessionUser ?? string.Empty,
                            DesktopName = row.DesktopName ?? string.Empty,
                            TechnicianCount = row.TechnicianCount,
                            LastPingPong = effectiveLastPong,
                            ConnectedAtUtc = row.ConnectedAtUtc == DateTime.MinValue ? liveCacheReceivedUtc : row.ConnectedAtUtc
                        });
                    }
                }

                TraceDeviceList("SendDeviceListToAppAsync", "broker-sourced live clients loaded | brokerDeviceCount=" + clients.Count.ToString(CultureInfo.InvariantCulture) + " | cacheAgeMs=" + (liveCacheReceivedUtc == DateTime.MinValue ? (-1L).ToString(CultureInfo.InvariantCulture) : ((long)(DateTime.UtcNow - liveCacheReceivedUtc).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)) + " | requiresPortalAuth=false | proofBoundary=device-list-broker-source-used");

                // The broker is only asked for a fresh list when the caller requests it.
                if (requestBrokerRefresh)
                {
                    // These calls are not awaited and use CancellationToken.None, so they do not
                    // follow this send's token. This send goes on with the rows already read
                    // above.
                    _clientSockets.RequestCompanyDeviceListAsync(CancellationToken.None);
                    _clientSockets.RequestCompanyWakeOnLanStatusAsync(CancellationToken.None);
                }
            }
            catch (Exception brokerEx)
            {
                // If reading the broker cache fails, clients keeps the rows added before the
                // exception and the method continues with portal data.
                TraceDeviceList("SendDeviceListToAppAsync", "broker device list unavailable; continuing with portal only | error=" + brokerEx.GetType().FullName + ": " + brokerEx.Message);
            }

            bool shouldFetchPortalCache = false;
            DateTime nowUtc = DateTime.UtcNow;
            // The cached list, the backoff time, the cache timestamp and the in-flight flag are
            // read and set together under this lock, so only one caller at a time can claim the
            // fetch.
            lock (_portalFetchSync)
            {
                // stored refers to the shared cached list itself; the merge below only reads it.
                if (_portalCachedDevices != null)
                    stored = _portalCachedDevices;

                // A fetch is claimed only when all three hold: no rate-limit backoff, a cached
                // result older than PortalFreshnessWindow, and no fetch already running. Setting
                // _portalFetchInFlight inside the lock stops a second concurrent send from
                // starting another one.
                bool inBackoff = nowUtc < _portalBackoffUntilUtc;
                bool cacheFreshEnough = ((nowUtc - _portalCachedUtc) < PortalFreshnessWindow);
                if (!inBackoff && !cacheFreshEnough && !_portalFetchInFlight)
                {
                    _portalFetchInFlight = true;
                    shouldFetchPortalCache = true;
                }
                if (!shouldFetchPortalCache)
                {
                    // reason names the first condition that blocked the fetch, checked in the
                    // order backoff, freshness, in-flight.
                    TraceDeviceList("SendDeviceListToAppAsync", "portal fetch skipped | reason=" + (inBackoff ? "rate-limit-backoff" : cacheFreshEnough ? "cached-result-still-fresh" : "fetch-already-in-flight") + " | backoffRemainingMs=" + (!inBackoff ? "0" : ((long)(_portalBackoffUntilUtc - nowUtc).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)) + " | cachedDeviceCount=" + (_portalCachedDevices == null ? 0 : _portalCachedDevices.Count).ToString(CultureInfo.InvariantCulture) + " | proofBoundary=device-list-portal-call-throttled");
                }
            }

            if (shouldFetchPortalCache)
            {
                // Started without awaiting. This send uses only the list read under the lock.
                RefreshPortalDeviceCacheInBackgroundAsync(profile);
            }

            // Covers a null cache so the merge loop can run in every case.
            if (stored == null) stored = new List<WebAPI.PersistentDeviceDto>();
            // Used below to leave this machine's own entry out of the rows sent.
            string localClientId = GetLocalClientIdForWebsiteNickname();

            TraceDeviceList("SendDeviceListToAppAsync", "source counts before merge | portalOrPersistentDevices=" + stored.Count.ToString(CultureInfo.InvariantCulture) + " | liveClients=" + clients.Count.ToString(CultureInfo.InvariantCulture) + " | localClientId=" + localClientId);


            // Merge in a deliberate order:
            // 1. start from the persistent portal device rows
            // 2. overlay live connected rows from the broker by ClientId
            // 3. include live connected clients even if the portal cache does not have them yet
            var merged = new Dictionary<string, DeviceListRow>(StringComparer.OrdinalIgnoreCase);

            // First pass: every portal row with a ClientId becomes an offline entry, and a later
            // duplicate ClientId replaces an earlier one. Keys are trimmed and compared ignoring
            // case, so "PC-1 " and "pc-1" share one entry.
            foreach (var device in stored)
            {
                string cid = (device.ClientId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(cid))
                {
                    TraceDeviceList("SendDeviceListToAppAsync", "skipping persistent device because clientId is empty | display=" + (device.DisplayName ?? string.Empty) + " | nickname=" + (device.Nickname ?? string.Empty) + " | machine=" + (device.MachineName ?? string.Empty) + " | status=" + (device.Status ?? string.Empty) + " | isOnline=" + device.IsOnline.ToString());
                    continue;
                }

                // The display name is chosen in this order: nickname, then portal display name,
                // then machine name, then ClientId. MachineName itself falls back to the ClientId,
                // so a stored entry's MachineName and DisplayName are never empty, which the live
                // pass below relies on.
                string websiteNickname = FirstNonEmptyDeviceValue(device.Nickname);
                string websiteMachine = FirstNonEmptyDeviceValue(device.MachineName, cid);
                string websiteDisplay = FirstNonEmptyDeviceValue(websiteNickname, device.DisplayName, websiteMachine, cid);

                ClientSockets.BrokerWakeOnLanRow cachedWol;
                // The broker's Wake-on-LAN status overrides the portal's only when it exists and
                // was updated less than 15 seconds ago. For example, a status updated 20 seconds
                // ago is ignored and the portal's four values are used.
                var useCachedWol = ClientSockets.TryGetCachedBrokerWakeOnLanStatus(cid, out cachedWol)
                    && cachedWol != null
                    && cachedWol.UpdatedUtc != DateTime.MinValue
                    && (DateTime.UtcNow - cachedWol.UpdatedUtc) < TimeSpan.FromSeconds(15);

                // Portal entries always start offline; only the live pass below sets IsOnline to
                // true.
                merged[cid] = new DeviceListRow
                {
                    DisplayName = websiteDisplay,
                    MachineName = websiteMachine,
                    Nickname = websiteNickname,
                    ClientId = cid,
                    IsOnline = false,
                    IsRevoked = device.IsRevoked,
                    UserName = device.UserName ?? string.Empty,
                    DeviceType = device.DeviceType ?? string.Empty,
                    RemoteIP = device.RemoteIP ?? string.Empty,
                    InternalIP = device.InternalIp ?? string.Empty,
                    OsVersion = device.OsVersion ?? string.Empty,
                    Architecture = device.Arch ?? string.Empty,
                    AgentVersion = device.AgentVersion ?? string.Empty,
                    WakeOnLanSupported = useCachedWol ? cachedWol.Supported : device.WakeOnLanSupported,
                    WakeOnLanAvailable = useCachedWol ? cachedWol.Available : device.WakeOnLanAvailable,
                    WakeOnLanStatus = useCachedWol ? cachedWol.Status : (device.WakeOnLanStatus ?? string.Empty),
                    WakeOnLanReason = useCachedWol ? cachedWol.Reason : (device.WakeOnLanReason ?? string.Empty),
                    PatchPolicyName = device.PatchPolicyName ?? string.Empty,
                    PatchPolicyExplicitAssignment = device.PatchPolicyExplicitAssignment,
                    FirstSeenUtc = device.FirstSeenUtc,
                    LastSeenUtc = device.LastSeenUtc,
                    LastOnlineUtc = device.LastOnlineUtc,
                    ConnectedAtUtc = device.ConnectedAtUtc,
                    LiveLastPongUtc = device.LiveLastPongUtc,
                    SessionState = device.SessionState ?? string.Empty,
                    SessionUser = device.SessionUser ?? string.Empty,
                    DesktopName = device.DesktopName ?? string.Empty,
                    TechnicianCount = device.TechnicianCount
                };
            }

            // Second pass: each broker row replaces or adds its ClientId entry as online,
            // combining with the portal entry when one exists.
            foreach (var client in clients)
            {
                string cid = (client.ClientId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(cid)) continue;



                DeviceListRow existing;
                // existing is null for a device the portal does not list; every fallback below
                // then uses empty, false, zero or MinValue.
                merged.TryGetValue(cid, out existing);

                // The portal's nickname and machine name win over the broker's. Because a stored
                // entry's MachineName is never empty, the broker's MachineName is used only for
                // devices with no portal row.
                string websiteNickname = FirstNonEmptyDeviceValue(existing != null ? existing.Nickname : string.Empty, client.Nickname);
                string websiteMachine = FirstNonEmptyDeviceValue(existing != null ? existing.MachineName : string.Empty, client.MachineName, cid);

                // existing.DisplayName is never empty either, so a broker DisplayName shows only
                // for a device missing from the portal that has no nickname.
                string websiteDisplay = FirstNonEmptyDeviceValue(websiteNickname, existing != null ? existing.DisplayName : string.Empty, client.DisplayName, websiteMachine, cid);

                ClientSockets.BrokerWakeOnLanRow liveWol;
                // Same 15-second rule as the first pass. When it fails, the values on the existing
                // entry are kept, and those may themselves have come from the broker cache in the
                // first pass.
                var useLiveWol = ClientSockets.TryGetCachedBrokerWakeOnLanStatus(cid, out liveWol)
                    && liveWol != null
                    && liveWol.UpdatedUtc != DateTime.MinValue
                    && (DateTime.UtcNow - liveWol.UpdatedUtc) < TimeSpan.FromSeconds(15);

                // Here broker values come first and portal values are fallbacks, the reverse of
                // the name fields. Revocation, patch policy and first-seen time come only from the
                // portal. LastSeenUtc keeps the portal time when set, while LastOnlineUtc and
                // LiveLastPongUtc prefer the live pong. TechnicianCount uses the broker count only
                // when it is above zero.
                merged[cid] = new DeviceListRow
                {
                    DisplayName = websiteDisplay,
                    MachineName = websiteMachine,
                    Nickname = websiteNickname,
                    ClientId = cid,
                    IsOnline = true,
                    IsRevoked = existing != null && existing.IsRevoked,
                    UserName = FirstNonEmptyDeviceValue(client.UserName, existing != null ? existing.UserName : string.Empty),
                    DeviceType = FirstNonEmptyDeviceValue(client.DeviceType, existing != null ? existing.DeviceType : string.Empty),
                    RemoteIP = FirstNonEmptyDeviceValue(client.RemoteIP, existing != null ? existing.RemoteIP : string.Empty),
                    InternalIP = FirstNonEmptyDeviceValue(client.InternalIp, existing != null ? existing.InternalIP : string.Empty),
                    OsVersion = FirstNonEmptyDeviceValue(client.OsVersion, existing != null ? existing.OsVersion : string.Empty),
                    Architecture = FirstNonEmptyDeviceValue(client.Arch, existing != null ? existing.Architecture : string.Empty),
                    AgentVersion = FirstNonEmptyDeviceValue(client.AgentVersion, existing != null ? existing.AgentVersion : string.Empty),
                    WakeOnLanSupported = useLiveWol ? liveWol.Supported : (existing != null && existing.WakeOnLanSupported),
                    WakeOnLanAvailable = useLiveWol ? liveWol.Available : (existing != null && existing.WakeOnLanAvailable),
                    WakeOnLanStatus = useLiveWol ? liveWol.Status : (existing != null ? existing.WakeOnLanStatus : string.Empty),
                    WakeOnLanReason = useLiveWol ? liveWol.Reason : (existing != null ? existing.WakeOnLanReason : string.Empty),
                    PatchPolicyName = existing != null ? existing.PatchPolicyName : string.Empty,
                    PatchPolicyExplicitAssignment = existing != null && existing.PatchPolicyExplicitAssignment,
                    FirstSeenUtc = existing != null ? existing.FirstSeenUtc : DateTime.MinValue,
                    LastSeenUtc = existing != null && existing.LastSeenUtc != DateTime.MinValue ? existing.LastSeenUtc : client.LastPingPong,
                    LastOnlineUtc = client.LastPingPong != DateTime.MinValue ? client.LastPingPong : (existing != null ? existing.LastOnlineUtc : DateTime.MinValue),
                    ConnectedAtUtc = client.ConnectedAtUtc != DateTime.MinValue ? client.ConnectedAtUtc : (existing != null ? existing.ConnectedAtUtc : DateTime.MinValue),
                    LiveLastPongUtc = client.LastPingPong != DateTime.MinValue ? client.LastPingPong : (existing != null ? existing.LiveLastPongUtc : DateTime.MinValue),
                    SessionState = FirstNonEmptyDeviceValue(client.SessionState, existing != null ? existing.SessionState : string.Empty),
                    SessionUser = FirstNonEmptyDeviceValue(client.SessionUser, existing != null ? existing.SessionUser : string.Empty),
                    DesktopName = FirstNonEmptyDeviceValue(client.DesktopName, existing != null ? existing.DesktopName : string.Empty),
                    TechnicianCount = client.TechnicianCount > 0 ? client.TechnicianCount : (existing != null ? existing.TechnicianCount : 0)
                };
            }

            // An empty result after devices were shown would make them disappear from the app.
            // Within a grace window, reuse the last known rows marked offline instead of clearing the list.
            var rowsToSend = merged.Values
                .Where(d => !string.IsNullOrWhiteSpace(d.ClientId) &&
                            (string.IsNullOrWhiteSpace(localClientId) ||
                             !string.Equals(d.ClientId.Trim(), localClientId.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(d => d.IsOnline)
                .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.ClientId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // rowsToSend has already dropped this machine and is ordered online first, then by
            // display name and ClientId ignoring case. Nothing is dropped when localClientId is
            // blank. A list holding only this machine therefore counts as empty here.
            lock (_deviceListCacheSync)
            {
                // A non-empty list is remembered together with its time; both fields change only
                // under _deviceListCacheSync.
                if (rowsToSend.Count > 0)
                {
                    _lastNonEmptyDeviceRows = rowsToSend;
                    _lastNonEmptyDeviceRowsUtc = DateTime.UtcNow;
                }
                else if (_lastNonEmptyDeviceRows != null &&
                         _lastNonEmptyDeviceRows.Count > 0 &&
                         (DateTime.UtcNow - _lastNonEmptyDeviceRowsUtc) < DeviceListStaleTolerance)
                {
                    // Reached only when nothing remains to send and the last non-empty list is
                    // younger than DeviceListStaleTolerance. Once that list is older, the empty
                    // payload is sent.
                    TraceDeviceList("SendDeviceListToAppAsync", "suppressing empty device list; reusing last known rows as offline | emptyMergedCount=" + merged.Count.ToString(CultureInfo.InvariantCulture) + " | cachedRowCount=" + _lastNonEmptyDeviceRows.Count.ToString(CultureInfo.InvariantCulture) + " | cacheAgeMs=" + ((long)(DateTime.UtcNow - _lastNonEmptyDeviceRowsUtc).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " | likelyCause=portal-fetch-failed-or-rate-limited | proofBoundary=device-list-empty-result-suppressed");
                    // New rows are built so the remembered ones stay unchanged. Each is marked
                    // offline, with ConnectedAtUtc cleared and TechnicianCount zeroed, while
                    // names, timestamps and Wake-on-LAN values are kept. The remembered order is
                    // kept and not re-sorted. The remembered time is not refreshed, so the
                    // tolerance keeps counting from the last non-empty list.
                    rowsToSend = _lastNonEmptyDeviceRows.Select(row => new DeviceListRow
                    {
                        DisplayName = row.DisplayName,
                        MachineName = row.MachineName,
                        Nickname = row.Nickname,
                        ClientId = row.ClientId,
                        IsOnline = false,
                        IsRevoked = row.IsRevoked,
                        UserName = row.UserName,
                        DeviceType = row.DeviceType,
                        RemoteIP = row.RemoteIP,
                        InternalIP = row.InternalIP,
                        OsVersion = row.OsVersion,
                        Architecture = row.Architecture,
                        AgentVersion = row.AgentVersion,
                        WakeOnLanSupported = row.WakeOnLanSupported,
                        WakeOnLanAvailable = row.WakeOnLanAvailable,
                        WakeOnLanStatus = row.WakeOnLanStatus,
                        WakeOnLanReason = row.WakeOnLanReason,
                        PatchPolicyName = row.PatchPolicyName,
                        PatchPolicyExplicitAssignment = row.PatchPolicyExplicitAssignment,
                        FirstSeenUtc = row.FirstSeenUtc,
                        LastSeenUtc = row.LastSeenUtc,
                        LastOnlineUtc = row.LastOnlineUtc,
                        ConnectedAtUtc = DateTime.MinValue,
                        LiveLastPongUtc = row.LiveLastPongUtc,
                        SessionState = row.SessionState,
                        SessionUser = row.SessionUser,
                        DesktopName = row.DesktopName,
                        TechnicianCount = 0
                    }).ToList();
                }
            }

            // mergedCount includes this machine and sendCount excludes it, so the two can differ
            // by one even without the fallback.
            TraceDeviceList("SendDeviceListToAppAsync", "final rows after merge | mergedCount=" + merged.Count.ToString(CultureInfo.InvariantCulture) + " | sendCount=" + rowsToSend.Count.ToString(CultureInfo.InvariantCulture));

            // Trace the send-side WOL state of every row.
            foreach (var row in rowsToSend)
            {
                TraceDeviceList("SendDeviceListToAppAsync", "final row | display=" + (row.DisplayName ?? string.Empty) + " | clientId=" + (row.ClientId ?? string.Empty) + " | machine=" + (row.MachineName ?? string.Empty) + " | isOnline=" + row.IsOnline.ToString() + " | isRevoked=" + row.IsRevoked.ToString() + " | wolSupported=" + row.WakeOnLanSupported.ToString() + " | wolAvailable=" + row.WakeOnLanAvailable.ToString() + " | wolStatus=" + (row.WakeOnLanStatus ?? string.Empty) + " | wolReason=" + (row.WakeOnLanReason ?? string.Empty));
            }

            string payload = string.Join(
                "\u001E",
                rowsToSend.Select(d =>
                    CleanDevicePipeField(d.DisplayName) + "\u001D" +
                    CleanDevicePipeField(d.ClientId) + "\u001D" +
                    CleanDevicePipeField(d.MachineName) + "\u001D" +
                    (d.IsOnline ? "1" : "0") + "\u001D" +
                    (d.IsRevoked ? "1" : "0") + "\u001D" +
                    CleanDevicePipeField(d.UserName) + "\u001D" +
                    CleanDevicePipeField(d.DeviceType) + "\u001D" +
                    CleanDevicePipeField(d.RemoteIP) + "\u001D" +
                    CleanDevicePipeField(d.InternalIP) + "\u001D" +
                    CleanDevicePipeField(d.OsVersion) + "\u001D" +
                    CleanDevicePipeField(d.Architecture) + "\u001D" +
                    CleanDevicePipeField(d.AgentVersion) + "\u001D" +
                    DeviceDateText(d.FirstSeenUtc) + "\u001D" +
                    DeviceDateText(d.LastSeenUtc) + "\u001D" +
                    DeviceDateText(d.LastOnlineUtc) + "\u001D" +
                    DeviceDateText(d.ConnectedAtUtc) + "\u001D" +
                    DeviceDateText(d.LiveLastPongUtc) + "\u001D" +
                    CleanDevicePipeField(d.SessionState) + "\u001D" +
                    CleanDevicePipeField(d.SessionUser) + "\u001D" +
                    CleanDevicePipeField(d.DesktopName) + "\u001D" +
                    d.TechnicianCount.ToString(CultureInfo.InvariantCulture) + "\u001D" +
                    CleanDevicePipeField(d.PatchPolicyName) + "\u001D" +
                    (d.PatchPolicyExplicitAssignment ? "1" : "0") + "\u001D" +
                    (d.WakeOnLanSupported ? "1" : "0") + "\u001D" +
                    (d.WakeOnLanAvailable ? "1" : "0") + "\u001D" +
                    CleanDevicePipeField(d.WakeOnLanStatus) + "\u001D" +
                    CleanDevicePipeField(d.WakeOnLanReason)
                )
            );

            TraceDeviceList("SendDeviceListToAppAsync", "sending ShowDevices payload | payloadChars=" + payload.Length.ToString(CultureInfo.InvariantCulture) + " | payloadRows=" + rowsToSend.Count.ToString(CultureInfo.InvariantCulture));
            await SendPipeCommandToAppAsync("ShowDevices\u001F" + payload, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Decides whether a portal row counts as online. The local ClientId always does. Any other
        /// row must not be marked offline by Status, SessionState or IsOnline, and its last live
        /// pong must fall within the window for its device type. Example: IsOnline true, Status
        /// empty and a non-mobile pong 10 seconds old give true only if DeviceOnlineFreshnessWindow
        /// is at least 10 seconds; the comparison includes the boundary.
        /// </summary>
        private static bool IsPersistentDeviceOnline(
            WebAPI.PersistentDeviceDto device,
            string clientId,
            string localClientId)
        {
            if (device == null)
                return false;

            if (!string.IsNullOrWhiteSpace(localClientId) &&
                !string.IsNullOrWhiteSpace(clientId) &&
                string.Equals(clientId.Trim(), localClientId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Do not inherit stale portal status: a device row is online only with a fresh ping/pong heartbeat.
            string status = (device.Status ?? string.Empty).Trim();
            string sessionState = (device.SessionState ?? string.Empty).Trim();

            // Status and SessionState are trimmed and matched ignoring case, so " offline "
            // counts. Any one match, or IsOnline false, decides.
            bool explicitlyOffline =
                string.Equals(status, "Offline", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "Not Connected", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionState, "Offline", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionState, "Disconnected", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionState, "Not Connected", StringComparison.OrdinalIgnoreCase) ||
                !device.IsOnline;

            if (explicitlyOffline)
                return false;

            // No live ping/pong heartbeat means this row may only be a stale persistent device.
            if (device.LiveLastPongUtc == DateTime.MinValue)
                return false;

            // Non-UTC times are converted before being subtracted from DateTime.UtcNow;
            // ToUniversalTime treats an Unspecified kind as local time.
            DateTime lastPongUtc = device.LiveLastPongUtc.Kind == DateTimeKind.Utc
                ? device.LiveLastPongUtc
                : device.LiveLastPongUtc.ToUniversalTime();

            // Mobile devices use MobileDeviceOnlineFreshnessWindow instead of the general window.
            bool isMobile = IsMobileDeviceType(device.DeviceType);
            TimeSpan window = isMobile ? MobileDeviceOnlineFreshnessWindow : DeviceOnlineFreshnessWindow;
            return (DateTime.UtcNow - lastPongUtc) <= window;
        }

        /// <summary>
        /// Applies the same rule as IsPersistentDeviceOnline to a broker row, without status
        /// fields: a missing LastPingPong means offline, and otherwise the pong's age is compared
        /// with the window for the device type.
        /// </summary>
        private static bool IsLiveClientOnline(
            WebAPI.ClientDto client,
            string clientId,
            string localClientId)
        {
            if (client == null)
                return false;

            if (!string.IsNullOrWhiteSpace(localClientId) &&
                !string.IsNullOrWhiteSpace(clientId) &&
                string.Equals(clientId.Trim(), localClientId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (client.LastPingPong == DateTime.MinValue)
                return false;

            DateTime lastPongUtc = client.LastPingPong.Kind == DateTimeKind.Utc
                ? client.LastPingPong
                : client.LastPingPong.ToUniversalTime();

            bool isMobile = IsMobileDeviceType(client.DeviceType);
            TimeSpan window = isMobile ? MobileDeviceOnlineFreshnessWindow : DeviceOnlineFreshnessWindow;
            return (DateTime.UtcNow - lastPongUtc) <= window;
        }

        /// <summary>
        /// Returns the trimmed token, or empty when there is no profile, no token, or an expired
        /// token. An expiry of DateTime.MinValue means none is recorded, and the token is then
        /// accepted. An expiry equal to the current time already counts as expired.
        /// </summary>
        private static string GetUsablePortalSessionToken(ProfileReg.UserProfile profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.SessionToken))
                return string.Empty;

            // An expired session token is not usable.
            if (profile.SessionTokenExpiresUtc != DateTime.MinValue &&
                profile.SessionTokenExpiresUtc <= DateTime.UtcNow)
            {
                return string.Empty;
            }

            return (profile.SessionToken ?? string.Empty).Trim();
        }

        /// <summary>
        /// The portal can be called only with an email, a company GUID, and either a usable session
        /// token or a stored password. A profile whose token has expired but which has a password
        /// still qualifies.
        /// </summary>
        private static bool HasUsablePortalAuthentication(ProfileReg.UserProfile profile)
        {
            if (profile == null)
                return false;

            if (string.IsNullOrWhiteSpace(profile.Email) ||
                string.IsNullOrWhiteSpace(profile.Company_Guid))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(GetUsablePortalSessionToken(profile)) ||
                   !string.IsNullOrWhiteSpace(profile.Password);
        }

        /// <summary>
        /// Trims and lowercases before comparing, so " Request_Failed " matches. Any other code,
        /// including null or empty, is not transient.
        /// </summary>
        private static bool IsTransientPortalLoginError(string errorCode)
        {
            var code = (errorCode ?? string.Empty).Trim().ToLowerInvariant();
            return code == "request_failed" ||
                   code == "response_read_failed" ||
                   code == "invalid_server_response" ||
                   code == "portal_not_ready";
        }


        /// <summary>
        /// When the socket has no ClientId, falls back to the client credentials read through
        /// ProfileReg. Any exception from that read gives an empty string; the nickname methods
        /// then skip the portal, and the device list drops nothing as local.
        /// </summary>
        private string GetLocalClientIdForWebsiteNickname()
        {
            // Prefer the live socket registration value. That is the same ClientId identity used by ClientSockets.
            string clientId = _clientSockets != null
                ? (_clientSockets.ClientId ?? string.Empty).Trim()
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(clientId))
                return clientId;

            try
            {
                return (ProfileReg.ReadClientCredentials().ClientId ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Always answers the app with a LocalDeviceNickname message. It carries the portal's
        /// nickname when authentication is usable, a ClientId exists and the call reports success;
        /// otherwise it carries an empty nickname.
        /// </summary>
        private async Task SendLocalDeviceNicknameToAppAsync(CancellationToken ct)
        {
            string nickname = string.Empty;
            try
            {
                var profile = ProfileReg.ReadUserProfile();
                string localClientId = GetLocalClientIdForWebsiteNickname();

                if (HasUsablePortalAuthentication(profile) && !string.IsNullOrWhiteSpace(localClientId))
                {
                    // Both the password and the session token are passed; the token is empty here
                    // when only the password made authentication usable.
                    string sessionToken = GetUsablePortalSessionToken(profile);
                    var result = await _webLogin.GetDeviceNicknameAsync(
                        profile.Email,
                        profile.Password,
                        profile.Company_Guid,
                        localClientId,
                        sessionToken,
                        ct).ConfigureAwait(false);

                    // Item1 is the success flag and Item3 the nickname; a null nickname on success
                    // becomes empty.
                    if (result.Item1)
                        nickname = result.Item3 ?? string.Empty;
                }
            }
            catch
            {
                // Any failure, including a failed profile read, sends an empty nickname rather
                // than leaving the app without a reply.
                nickname = string.Empty;
            }

            await SendPipeCommandToAppAsync("LocalDeviceNickname\u001F" + CleanDevicePipeField(nickname), ct).ConfigureAwait(false);
        }

        private async Task SaveLocalDeviceNicknameFromAppAsync(string nickname, CancellationToken ct)
        {
            string savedNickname = nickname ?? string.Empty;
            // Input is cut to its first 120 characters before saving, so a 150-character name is
            // saved and echoed as its first 120. Null becomes empty.
            if (savedNickname.Length > 120)
                savedNickname = savedNickname.Substring(0, 120);

            try
            {
                var profile = ProfileReg.ReadUserProfile();
                string localClientId = GetLocalClientIdForWebsiteNickname();

                if (HasUsablePortalAuthentication(profile) && !string.IsNullOrWhiteSpace(localClientId))
                {
                    string sessionToken = GetUsablePortalSessionToken(profile);
                    var result = await _webLogin.SetDeviceNicknameAsync(
                        profile.Email,
                        profile.Password,
                        profile.Company_Guid,
                        localClientId,
                        savedNickname,
                        sessionToken,
                        ct).ConfigureAwait(false);

                    // On success the portal's returned value replaces the typed one unless it is
                    // null. When the portal reports failure, the truncated typed value is sent
                    // back unchanged.
                    if (result.Item1)
                        savedNickname = result.Item3 ?? savedNickname;
                }
            }
            catch
            {
                // The app already has the typed nickname. Reflect it locally when the portal is not reachable.
            }

            // Sent whether or not the portal call happened or succeeded, so the app always gets
            // the nickname that now applies.
            await SendPipeCommandToAppAsync("LocalDeviceNickname\u001F" + CleanDevicePipeField(savedNickname), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the first argument that is not blank after trimming, in trimmed form. For ("", "
        /// PC-1 ", "X") the result is "PC-1"; a null array or all-blank values give an empty
        /// string.
        /// </summary>
        private static string FirstNonEmptyDeviceValue(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (var value in values)
            {
                var trimmed = (value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                    return trimmed;
            }
            return string.Empty;
        }

        private static string DeviceDateText(DateTime value)
        {
            // A DateTime.MinValue time marks a missing value and becomes an empty field.
            if (value == DateTime.MinValue)
                return string.Empty;

            // The "O" round-trip format of a UTC value ends in Z, so every date field reaches the
            // app in the same time zone.
            var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces each of the three pipe separators with a space and trims, so a value such as a
        /// nickname cannot split a field, a row or the command. Null becomes empty.
        /// </summary>
        private static string CleanDevicePipeField(string value)
        {
            return (value ?? string.Empty)
                .Replace("\u001F", " ")
                .Replace("\u001E", " ")
                .Replace("\u001D", " ")
                .Trim();
        }
    }
}
