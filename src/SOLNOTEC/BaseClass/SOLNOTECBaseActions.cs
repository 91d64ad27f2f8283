using System;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// The callbacks through which a driver reports to its host.
    /// </summary>
    public class SOLNOTECBaseActions:IDisposable {
        /// <summary>
        /// A callback may be left unset. OnException in the login transcript invokes it with ?. so
        /// an unset one is skipped.
        /// </summary>
        public Action<string> onConsole;
        public Action<string,Exception> onException;
        public Action<string> onError;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidIP;
        public Action onInvalidLogin;

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Address { get; set; }=string.Empty;

        public string SerialNumber { get; set; }=string.Empty;

        public virtual void Dispose() {
        }
    }
}
