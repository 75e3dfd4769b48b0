/*
 * The service's constructor, the state fields its partial files share, its constants and the
 * WindowsSessionState enum. Session ids start at uint.MaxValue (none) and timestamps at
 * DateTime.MinValue (never).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    /// <summary>
    /// None is the start value, before the first refresh.
    /// </summary>
    public enum WindowsSessionState
    {
        None = 0,
        Unknown,
        Booting,
        LoginWindow,
        LoggedIn,
        Locked
    }

    public partial class Service : ServiceBase
    {
        /// <summary>
        /// The App's inbound pipe, named like RemoteViewer.Service and RemoteViewer.Helper.
        /// </summary>
        private const string AppPipeName = "RemoteViewer.App";
        private const string SessionHelperPipeName = "RemoteViewer.Helper";
        private const string SessionHelperRealtimeInputPipeName = "RemoteViewer.Helper.Input";

        private const int SessionHelperStartupGraceMs = 2500;
        private const int SlowSessionHelperPipeStageTraceMs = 250;
        private const int SessionHelperPipeSendLockTimeoutMs = 1000;
        private const int DefaultNamedPipeWriteTimeoutMs = 3000;

        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private System.ComponentModel.IContainer components = null;

        private readonly object _stateSync = new object();
        private readonly object _sessionHelperLifecycleSync = new object();
        private readonly object _screenRouteSync = new object();
        private readonly object _sessionLockSecureDesktopWaitSync = new object();
        private readonly object _screenInputDispatchSync = new object();

        private readonly Dictionary<string, ActiveScreenViewer> _activeScreenViewers = new Dictionary<string, ActiveScreenViewer>();
        private readonly Dictionary<string, CachedWebRtcReceiverCapabilities> _lastWebRtcReceiverCapabilitiesByTechId = new Dictionary<string, CachedWebRtcReceiverCapabilities>();

        private WindowsSessionState _currentWindowsState = WindowsSessionState.None;
        private string _currentDesktop = string.Empty;
        private string _helperDesktop = string.Empty;
        private string _currentSessionUser = string.Empty;
        private uint _currentInteractiveSessionId = uint.MaxValue;
        private uint _lastExplicitConsoleLockSessionId = uint.MaxValue;
        private uint _lastAuthenticatedDesktopSessionId = uint.MaxValue;
        private bool _lastExplicitConsoleLockState;

        private DateTime _lastHelperStateUtc = DateTime.MinValue;
        private DateTime _forceSessionHelperUntilUtc = DateTime.MinValue;
        private DateTime _preferAppScreenHostAfterUnlockUntilUtc = DateTime.MinValue;
        private DateTime _lastSessionStateHeartbeatUtc = DateTime.MinValue;
        private DateTime _lastAppSeenUtc = DateTime.MinValue;
        private volatile bool _appConnected;

        private Process _sessionHelperProcess;
        private string _sessionHelperLaunchDesktop = string.Empty;
        private string _lastSessionHelperStartedDesktop = string.Empty;
        private int _lastSessionHelperStartedPid;
        private uint _lastSessionHelperStartedSessionId = uint.MaxValue;
        private DateTime _lastSessionHelperStartedUtc = DateTime.MinValue;
        private DateTime _lastSessionHelperStartAttemptUtc = DateTime.MinValue;
        private DateTime _lastSessionHelperPipeSuccessUtc = DateTime.MinValue;
        private int _sessionHelperPipeFailureStreak;

        private readonly SemaphoreSlim _sessionHelperPipeSendLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _sessionHelperRealtimeInputSendLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _accountLoginSemaphore = new SemaphoreSlim(1, 1);

        private Task _screenRouteTail = Task.CompletedTask;
        private CancellationTokenSource _sessionLockSecureDesktopWaitCts;
        private readonly LinkedList<ScreenInputDispatchItem> _screenInputDispatchQueue = new LinkedList<ScreenInputDispatchItem>();
        private bool _screenInputDispatchPumpRunning;

        /// <summary>
        /// The persistent realtime input connection, used under _sessionHelperRealtimeInputSendLock.
        /// </summary>
        private NamedPipeClientStream _sessionHelperRealtimeInputPipe;
        private StreamWriter _sessionHelperRealtimeInputWriter;

        /// <summary>
        /// Key of the last SessionState sent to the broker (null makes the next refresh resend)
        /// and the screen host the last refresh wanted; both under _stateSync.
        /// </summary>
        private string _lastPublishedSessionStateKey;
        private bool _lastRefreshWantedHelper;

        private readonly OrderedPipeCommandSender _appPipeSender;
        private readonly OrderedPipeCommandSender _helperPipeSender;

        internal WebAPI _webLogin;
        private PendingAccountLogin _pendingAccountLogin;

        /// <summary>
        /// Static like _portalFetchSync; the list is replaced whole, never changed in place.
        /// </summary>
        private static List<WebAPI.PersistentDeviceDto> _portalCachedDevices;
        private static bool _portalFetchInFlight;
        private static List<DeviceListRow> _lastNonEmptyDeviceRows;

        private Task _appPipeListenerTask;
        private Task _screenPipeListenerTask;
        private Task _appLifecycle;
        private Task _stateMonitor;
        private Task _wakeConfigurationMonitor;
        private WindowsAutomaticUpdateManager _automaticUpdateManager;

        public Service()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            _appPipeSender = new OrderedPipeCommandSender(AppPipeName, "Service.AppPipe", null);
            _helperPipeSender = new OrderedPipeCommandSender(SessionHelperPipeName, "Service.HelperPipe", null);
        }
    }
}
