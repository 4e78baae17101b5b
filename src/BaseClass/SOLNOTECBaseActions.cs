/*
 * Base of a driver that talks to one unit: its identity, link state and the events through which
 * it reports to its owner.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECRelayDevice> onAdd;
        public Action<SOLNOTECRelayDevice> onUpdate;

        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool isLinked { get; set; }
        public bool isOnline { get; set; }
        public int pollingSeconds { get; set; } = 30;

        public virtual void Dispose() { }
    }
}
