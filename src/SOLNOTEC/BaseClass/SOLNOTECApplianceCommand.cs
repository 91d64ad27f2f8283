/*
 * Describes one appliance command as an id, a display name, an icon name and an enabled flag, all
 * plain settable properties.
 */
namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// A command offered by an appliance.
    /// </summary>
    public class SOLNOTECApplianceCommand {
        /// <summary>
        /// Strings start empty and enabled starts true, so a new command is usable without setting
        /// anything.
        /// </summary>
        private string _id=string.Empty;
        private string _name=string.Empty;
        private string _icon=string.Empty;
        private bool _enabled=true;

        public string id {
            get {
                return _id;
            }
            set {
                _id=value;
            }
        }

        public string name {
            get {
                return _name;
            }
            set {
                _name=value;
            }
        }

        public string icon {
            get {
                return _icon;
            }
            set {
                _icon=value;
            }
        }

        public bool enabled {
            get {
                return _enabled;
            }
            set {
                _enabled=value;
            }
        }

        /// <summary>
        /// Returns the name alone; the enabled flag does not change the text.
        /// </summary>
        public override string ToString() {
            return name+(enabled ? string.Empty : "");
        }
    }
}
