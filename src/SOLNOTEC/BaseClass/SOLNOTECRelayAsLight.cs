namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// Shows a relay as a light that is only ever fully on or off. sync copies the relay's state;
    /// on, off and a level go back to the relay.
    /// </summary>
    public class SOLNOTECRelayAsLight:SOLNOTECLightDevice {
        private readonly SOLNOTECRelayDevice _relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay) {
            _relay=relay;
        }

        public void sync() {
            ID=_relay.ID;
            Address=_relay.Address;
            Manufacturer=_relay.Manufacturer;
            Model=_relay.Model;
            Name=_relay.Name;
            isAvailable=_relay.isAvailable;
            isInitialized=_relay.isInitialized;
            isOn=_relay.isOn;
            I=isOn ? 1 : 0;
        }

        public override void setOn() {
            _relay.setOn();
        }

        public override void setOff() {
            _relay.setOff();
        }

        public override void setI() {
            if(I>0) {
                _relay.setOn();
            } else {
                _relay.setOff();
            }
        }
    }
}
