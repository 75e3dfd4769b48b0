/*
 * The agent's automatic update: a background loop that asks the customer portal for the latest
 * agent release (WebAPI.GetLatestAgentAsync, same portal address and PortalUrl setting as the
 * service's WebAPI), first a few minutes after start and then every six hours. When the portal
 * offers a version above this assembly's, the installer is downloaded to the temp folder; the
 * manager then waits while a remote access session is live, suspends remote access, and starts the
 * installer. If the installer cannot be started, remote access is resumed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    internal sealed class WindowsAutomaticUpdateManager : IDisposable
    {
        private const string PortalBaseUrl = "https://www.portal.example/customer-portal/";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        private readonly Func<bool> _hasLiveRemoteAccessSession;
        private readonly Action _suspendRemoteAccess;
        private readonly Action _resumeRemoteAccessAfterFailure;
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        private readonly WebAPI _portal = new WebAPI(PortalBaseUrl, "");

        public WindowsAutomaticUpdateManager(Func<bool> hasLiveRemoteAccessSession, Action suspendRemoteAccess, Action resumeRemoteAccessAfterFailure)
        {
            _hasLiveRemoteAccessSession = hasLiveRemoteAccessSession;
            _suspendRemoteAccess = suspendRemoteAccess;
            _resumeRemoteAccessAfterFailure = resumeRemoteAccessAfterFailure;
        }

        internal TimeSpan FirstCheckDelay { get; set; } = TimeSpan.FromMinutes(5);

        internal TimeSpan LiveSessionPollInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Starts the check loop; it ends when ct is cancelled or the manager is disposed.</summary>
        public void Start(CancellationToken ct)
        {
            CancellationToken loopToken = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token).Token;
            Task.Run(() => RunAsync(loopToken));
        }

        public void Dispose()
        {
            _disposeCts.Cancel();
        }

        private async Task RunAsync(CancellationToken ct)
        {
            TimeSpan delay = FirstCheckDelay;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    await CheckAndInstallAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("WindowsAutomaticUpdateManager.RunAsync", "update check failed", ex);
                }

                delay = CheckInterval;
            }
        }

        /// <summary>
        /// One check. Returns true when a newer installer was started; false when none is offered
        /// or it could not be started (remote access is then resumed). Throws when the portal or
        /// the download fails, and on cancellation.
        /// </summary>
        internal async Task<bool> CheckAndInstallAsync(CancellationToken ct)
        {
            WebAPI.AgentReleaseDto latest = await _portal.GetLatestAgentAsync(ct).ConfigureAwait(false);
            Version running;
            Version offered;
            if (!Version.TryParse(ClientSockets.GetAgentVersion(), out running) ||
                !Version.TryParse((latest.Version ?? string.Empty).Trim(), out offered) || offered <= running || string.IsNullOrWhiteSpace(latest.InstallerUrl))
            {
                RemoteViewerLog.Verbose("WindowsAutomaticUpdateManager.CheckAndInstallAsync", "no newer agent offered | running=" + running + " | offered=" + latest.Version);
                return false;
            }

            // A fresh random name, created new, so no file placed there beforehand is run.
            string installerPath = Path.Combine(Path.GetTempPath(), "RemoteViewerSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            RemoteViewerLog.Info("WindowsAutomaticUpdateManager.CheckAndInstallAsync", "newer agent found, downloading installer | running=" + running + " | offered=" + offered);
            await _portal.DownloadFileAsync(latest.InstallerUrl.Trim(), installerPath, ct).ConfigureAwait(false);

            if (_hasLiveRemoteAccessSession())
            {
                RemoteViewerLog.Info("WindowsAutomaticUpdateManager.CheckAndInstallAsync", "update waits until the live remote access session ends | offered=" + offered);
                do
                {
                    await Task.Delay(LiveSessionPollInterval, ct).ConfigureAwait(false);
                }
                while (_hasLiveRemoteAccessSession());
            }

            try
            {
                _suspendRemoteAccess();
                using (Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = false }))
                {
                }

                RemoteViewerLog.Info("WindowsAutomaticUpdateManager.CheckAndInstallAsync", "installer started | path=" + installerPath);
                return true;
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAutomaticUpdateManager.CheckAndInstallAsync", "installer could not be started | path=" + installerPath, ex);
                _resumeRemoteAccessAfterFailure();
                try
                {
                    File.Delete(installerPath);
                }
                catch (Exception)
                {
                }

                return false;
            }
        }
    }
}
