/*
 * Holds one set of air quality readings as seven pairs of a has-flag and a long value (index, VOC,
 * carbon dioxide, carbon monoxide, radon, PM10 and PM2.5), plus two lists of warning names. Every
 * property is a plain get and set with no checks, so a value and its flag are set independently
 * and nothing ties one to the other. The only derived member, isPresent, reads the flags and the
 * supported warning list to tell whether the object carries anything at all.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// Air quality readings and warnings.
    /// </summary>
    public class SOLNOTECAirQuality {
        /// <summary>
        /// Each flag sits before the value it goes with; values start at 0, so a reading of 0
        /// cannot be told apart from an unset one without its flag.
        /// </summary>
        private bool _hasIndex;
        private long _index;
        private bool _hasVoc;
        private long _voc;
        private bool _hasCarbonDioxide;
        private long _carbonDioxide;
        private bool _hasCarbonMonoxide;
        private long _carbonMonoxide;
        private bool _hasRadon;
        private long _radon;
        private bool _hasPm10;
        private long _pm10;
        private bool _hasPm2p5;
        private long _pm2p5;
        /// <summary>
        /// Both lists start empty rather than null, so isPresent can read Count on a new instance.
        /// </summary>
        private List<string> _supportedWarnings=new List<string>();
        private List<string> _activeWarnings=new List<string>();

        public bool hasIndex {
            get {
                return _hasIndex;
            }
            set {
                _hasIndex=value;
            }
        }

        public long index {
            get {
                return _index;
            }
            set {
                _index=value;
            }
        }

        public bool hasVoc {
            get {
                return _hasVoc;
            }
            set {
                _hasVoc=value;
            }
        }

        public long voc {
            get {
                return _voc;
            }
            set {
                _voc=value;
            }
        }

        public bool hasCarbonDioxide {
            get {
                return _hasCarbonDioxide;
            }
            set {
                _hasCarbonDioxide=value;
            }
        }

        public long carbonDioxide {
            get {
                return _carbonDioxide;
            }
            set {
                _carbonDioxide=value;
            }
        }

        public bool hasCarbonMonoxide {
            get {
                return _hasCarbonMonoxide;
            }
            set {
                _hasCarbonMonoxide=value;
            }
        }

        public long carbonMonoxide {
            get {
                return _carbonMonoxide;
            }
            set {
                _carbonMonoxide=value;
            }
        }

        public bool hasRadon {
            get {
                return _hasRadon;
            }
            set {
                _hasRadon=value;
            }
        }

        public long radon {
            get {
                return _radon;
            }
            set {
                _radon=value;
            }
        }

        public bool hasPm10 {
            get {
                return _hasPm10;
            }
            set {
                _hasPm10=value;
            }
        }

        public long pm10 {
            get {
                return _pm10;
            }
            set {
                _pm10=value;
            }
        }

        public bool hasPm2p5 {
            get {
                return _hasPm2p5;
            }
            set {
                _hasPm2p5=value;
            }
        }

        public long pm2p5 {
            get {
                return _pm2p5;
            }
            set {
                _pm2p5=value;
            }
        }

        /// <summary>
        /// The list setters store the reference they are given, so later changes the caller makes
        /// to that list show here too.
        /// </summary>
        public List<string> supportedWarnings {
            get {
                return _supportedWarnings;
            }
            set {
                _supportedWarnings=value;
            }
        }

        public List<string> activeWarnings {
            get {
                return _activeWarnings;
            }
            set {
                _activeWarnings=value;
            }
        }

        /// <summary>
        /// Gets whether any reading or warning is supported.
        /// </summary>
        public bool isPresent {
            // True as soon as one flag is set or at least one warning is supported; for example,
            // all flags false and supportedWarnings holding one name gives true. The values and
            // activeWarnings are not consulted, and a null supportedWarnings list makes this
            // getter throw.
            get {
                return hasIndex || hasVoc || hasCarbonDioxide || hasCarbonMonoxide || hasRadon || hasPm10 || hasPm2p5 || supportedWarnings.Count > 0;
            }
        }
    }
}
