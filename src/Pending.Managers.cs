// TEMPORARY placeholder shells so the Service/ClientSockets unit compiles while the managers are
// written on other branches. Deleted when the real files are merged. Never lands.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    internal sealed class WindowsPatchManager : IDisposable
    {
        internal WindowsPatchManager(Func<string, string, CancellationToken, Task> send, Func<bool> techniciansConnected) { }
        internal Task HandlePatchPolicyAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
        internal Task HandlePatchJobAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
        internal Task<WindowsRmmExecutionResult> RunAutomationAsync(string action, CancellationToken ct) { return Task.FromResult(new WindowsRmmExecutionResult()); }
        public void Dispose() { }
    }

    internal sealed class WindowsAutomationManager : IDisposable
    {
        internal WindowsAutomationManager(Func<string, string, CancellationToken, Task> send, Func<string, CancellationToken, Task<WindowsRmmExecutionResult>> runPatchAction) { }
        internal Task HandleAutomationJobAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
        public void Dispose() { }
    }

    internal sealed class WindowsAssetDiscoveryManager
    {
        internal WindowsAssetDiscoveryManager(Func<string, string, CancellationToken, Task> send) { }
        internal Task HandleAssetInventoryRequestAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
        internal Task HandleAssetDiscoveryJobAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
    }

    internal sealed class WindowsMonitoringManager : IDisposable
    {
        internal WindowsMonitoringManager(Func<string, string, CancellationToken, Task> send) { }
        internal Task HandleMonitoringPolicyAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
        public void Dispose() { }
    }

    internal sealed class WindowsNetworkMonitoringManager
    {
        internal WindowsNetworkMonitoringManager(Func<string, string, CancellationToken, Task> send) { }
        internal Task HandleNetworkMonitorJobAsync(string payload, CancellationToken ct) { return Task.CompletedTask; }
    }

    internal sealed class WindowsAutomaticUpdateManager : IDisposable
    {
        internal WindowsAutomaticUpdateManager(Func<bool> hasLiveRemoteAccessSession, Action suspendRemoteAccess, Action resumeRemoteAccessAfterFailure) { }
        internal void Start(CancellationToken ct) { }
        public void Dispose() { }
    }
}
