using System;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// What every device of a driver has.
    /// </summary>
    public class SOLNOTECBaseDevice {
        public Action<string> onConsole;
        public Action<string,Exception> onException;

        public string ID { get; set; }=string.Empty;

        public string Address { get; set; }=string.Empty;

        public string Manufacturer { get; set; }=string.Empty;

        public string Model { get; set; }=string.Empty;

        public string Name { get; set; }=string.Empty;

        public bool isAvailable { get; set; }

        /// <summary>
        /// False until the device's state has been read once.
        /// </summary>
        public bool isInitialized { get; set; }
    }

    /// <summary>
    /// A device that is switched on and off.
    /// </summary>
    public class SOLNOTECRelayDevice:SOLNOTECBaseDevice {
        public bool isOn { get; set; }

        public virtual void setOn() {
        }

        public virtual void setOff() {
        }
    }

    /// <summary>
    /// A single button.
    /// </summary>
    public class SOLNOTECButtonDevice:SOLNOTECBaseDevice {
        public int Number { get; set; }

        public virtual void setPress() {
        }
    }
}
