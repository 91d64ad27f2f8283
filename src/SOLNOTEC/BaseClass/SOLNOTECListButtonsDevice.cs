using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// A device that offers a list of buttons. Each item holds the values of one entry, its label
    /// first.
    /// </summary>
    public class SOLNOTECListButtonsDevice:SOLNOTECBaseDevice {
        public virtual List<string[]> Items() {
            return new List<string[]>();
        }

        public virtual void setPress(int index,string[] values) {
        }
    }
}
