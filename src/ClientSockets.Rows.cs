/*
 * Declares plain data holders nested in ClientSockets: a private record of one interface's gateway
 * address, MAC and two eligibility flags, plus public rows for a device and for its
 * wake-on-network status, both carrying a ClientId string. They have no behaviour and only carry
 * values assigned elsewhere.
 */
using System;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        private sealed partial class WakeOnLanInterfaceDto
        {
            /// <summary>
            /// Addresses are kept as strings, and unlike the row classes below these properties
            /// have no initialisers, so they start null.
            /// </summary>
            public string GatewayIPv4 { get; set; }
            public string GatewayMac { get; set; }
            public bool WakeEligible { get; set; }
            public bool RelayEligible { get; set; }
        }

        public sealed class BrokerDeviceRow
        {
            /// <summary>
            /// Every string field starts as string.Empty and every DateTime as DateTime.MinValue,
            /// so a fresh row holds no nulls.
            /// </summary>
            public string ClientId = string.Empty;
            public string MachineName = string.Empty;
            public string Nickname = string.Empty;
            public string DisplayName = string.Empty;
            public string DeviceType = string.Empty;
            public string SessionState = string.Empty;
            public DateTime LastPongUtc = DateTime.MinValue;
            public string UserName = string.Empty;
            public DateTime ConnectedAtUtc = DateTime.MinValue;
            public string OsVersion = string.Empty;
            public string Arch = string.Empty;
            public string InternalIp = string.Empty;
            public string AgentVersion = string.Empty;
            public string RemoteIP = string.Empty;
            public int TechnicianCount;
            public string SessionUser = string.Empty;
            public string DesktopName = string.Empty;
            /// <summary>
            /// Starts at uint.MaxValue rather than zero, so an unset row differs from one holding
            /// session 0.
            /// </summary>
            public uint ConsoleSessionId = 0xFFFFFFFFu;
        }

        public sealed class BrokerWakeOnLanRow
        {
            public string ClientId = string.Empty;
            /// <summary>
            /// Supported and Available are separate flags, both false until assigned, and Status
            /// and Reason are free text with no fixed values in this code.
            /// </summary>
            public bool Supported;
            public string Status = string.Empty;
            public string Reason = string.Empty;
            public bool Available;
            public DateTime UpdatedUtc = DateTime.MinValue;
        }
    }
}
