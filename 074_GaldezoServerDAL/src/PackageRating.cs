/*
 * Holds one rating record as a string identity, a parent Guid and a byte rating, in a data object
 * that its constructor starts in the ReadOnly state.
 */
namespace Galdezo.Server.DAL {

    /// <summary>
    /// PackageRating
    /// </summary>
    public class PackageRating : Galdezo.DAL.DataObject {
        
        /// <summary>
        /// Null until assigned; the setter stores any string, including null or empty.
        /// </summary>
        private string pIdentity;
        
        /// <summary>
        /// A Guid struct, so it stays Guid.Empty until set.
        /// </summary>
        private global::System.Guid pParent;
        
        /// <summary>
        /// A byte, so the rating is limited to 0 through 255.
        /// </summary>
        private byte pRating;

        /// <summary>
        /// Identity
        /// </summary>
        public string Identity {
            get {
                return pIdentity;
            }
            set {
                pIdentity = value;
            }
        }

        /// <summary>
        /// Parent
        /// </summary>
        public global::System.Guid Parent {
            get {
                return pParent;
            }
            set {
                pParent = value;
            }
        }

        /// <summary>
        /// Rating
        /// </summary>
        public byte Rating {
            get {
                return pRating;
            }
            set {
                pRating = value;
            }
        }

        /// <summary>
        /// Each new instance passes ReadOnly to the base, yet the setters above write fields
        /// without checking that state.
        /// </summary>
        public PackageRating() :
                base(Galdezo.DAL.DataObjectState.ReadOnly) {
        }
    }
}
