/*
 * Runs two background loops that accept local named-pipe connections, one for general messages and
 * one for screen data, and hand each accepted client to its own handler task. Each loop builds an
 * access list once at start: full control for the system account and administrators, and
 * read/write for the console session's user, or for any interactive user when that user can't be
 * found. After each handoff the loop creates a fresh server instance so further clients can
 * connect. Cancelling the token ends both loops, while other errors dispose the current instance
 * and retry after one second.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// The loop owns the pipe only until a client connects; from then on the handler task owns
        /// it, and the loop never disposes it.
        /// </summary>
        private async Task PipeListenerLoopAsync(CancellationToken ct)
        {
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // This is read only once, so the allowed user is whoever holds the console session
            // when the loop starts, and a later sign-in by someone else is not reflected until the
            // loop starts again.
            SecurityIdentifier? consoleUserSid = TryGetConsoleSessionUserSid();
            if (consoleUserSid != null)
            {
                ps.AddAccessRule(new PipeAccessRule(consoleUserSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            else
            {
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? pipe = null;
                bool shouldRestart = false;
                try
                {
                    // The unlimited instance count (-1) lets a new instance be created while
                    // earlier clients are still being served. The zero buffer sizes leave sizing
                    // to the system, and the service only reads.
                    pipe = new NamedPipeServerStream("RemoteViewer.Service", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ps);
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    // The handler task is not awaited, so the loop goes back to accepting at once,
                    // and the handler's exceptions surface only on the discarded task.
                    _ = Task.Run(async () => await HandleAppPipeConnectionAsync(pipe, ct), ct);
                }
                catch (OperationCanceledException) 
                { 
                    try { pipe?.Dispose(); } catch { /*ignore*/ }
                    break; 
                }
                catch (Exception)
                {
                    shouldRestart = true;
                }
                if (shouldRestart)
                {
                    try { pipe?.Dispose(); } catch { /*ignore*/ }
                    // If cancellation arrives during this pause, the delay throws out of the
                    // method instead of the loop condition ending it.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Mirrors the message loop with the same access list, retry and handoff rules, differing
        /// only in the pipe name and the handler it starts.
        /// </summary>
        private async Task ScreenPipeListenerLoopAsync(CancellationToken ct)
        {
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            SecurityIdentifier? consoleUserSid = TryGetConsoleSessionUserSid();
            if (consoleUserSid != null)
            {
                ps.AddAccessRule(new PipeAccessRule(consoleUserSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            else
            {
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? pipe = null;
                bool shouldRestart = false;
                try
                {
                    pipe = new NamedPipeServerStream("RemoteViewer.Service.Screen", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ps);
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    _ = Task.Run(async () => await HandleScreenPipeConnectionAsync(pipe, ct), ct);
                }
                catch (OperationCanceledException)
                {
                    try { pipe?.Dispose(); } catch { /*ignore*/ }
                    break;
                }
                catch (Exception)
                {
                    shouldRestart = true;
                }
                if (shouldRestart)
                {
                    try { pipe?.Dispose(); } catch { /*ignore*/ }
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
