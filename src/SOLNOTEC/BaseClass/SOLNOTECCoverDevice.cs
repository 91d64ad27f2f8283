namespace SOLNOTEC.BaseClass {
    public enum SOLNOTECCoverCat {
        shade
    }

    public enum SOLNOTECMoveState {
        stopped,
        open,
        closed
    }

    /// <summary>
    /// A blind, shade or curtain. Position runs from 0 (closed) to 1 (open).
    /// </summary>
    public class SOLNOTECCoverDevice:SOLNOTECBaseDevice {
        public SOLNOTECCoverCat Category { get; set; }

        public bool hasStop { get; set; }

        public bool hasTransition { get; set; }

        public bool hasPosition { get; set; }

        public SOLNOTECMoveState state { get; set; }

        /// <summary>
        /// The position runs from 0 (closed) to 1 (open). The example host divides a percent by 100
        /// before calling setPosition.
        /// </summary>
        public double position { get; set; }

        public bool isOn { get; set; }

        /// <summary>
        /// The set methods do nothing in this class, so a cover only moves through a subclass that
        /// overrides them.
        /// </summary>
        public virtual void setOpen() {
        }

        public virtual void setClose() {
        }

        public virtual void setStop() {
        }

        public virtual void setPosition(double value) {
        }
    }
}
