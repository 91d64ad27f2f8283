using System;

namespace SOLNOTEC.BaseClass {
    /// <summary>
    /// Associates an API identifier with a class, enumeration or field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Enum|AttributeTargets.Field,AllowMultiple=false)]
    public class SOLNOTECApiAttribute:Attribute {
        /// <summary>
        /// Set only by the constructor, and read-only through Id. Null is stored as given.
        /// </summary>
        private string _id;

        public SOLNOTECApiAttribute(string id) {
            SetId(id);
        }

        public string Id {
            get {
                return _id;
            }
        }

        private void SetId(string id) {
            _id=id;
        }
    }
}
