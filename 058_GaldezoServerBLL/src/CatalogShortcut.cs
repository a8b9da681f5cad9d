/*
 * Presents one package shortcut as a read-only REST entity belonging to a catalog item. Name and
 * Icon fall back to the item's values when the shortcut has none, and the ID combines the package
 * data ID with the shortcut ID. Create and Delete are always refused for it.
 */
using Galdezo.Common;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    public class CatalogShortcut : Entity<string>, IEntity
    {
        #region --- Context ---------------------------------------------------

        private CatalogItem mItem;

        #endregion

        #region --- Variables -------------------------------------------------

        /// <summary>
        /// Underlying package shortcut that Name, Description and Icon read from. The Item setter
        /// writes ParentID back into it.
        /// </summary>
        protected readonly PackageShortcut shortcut;

        /// <summary>
        /// Assigned only by the internal constructor. An instance made with the parameterless
        /// constructor keeps a null ID.
        /// </summary>
        private readonly string mId;

        #endregion

        #region --- IEntity ---------------------------------------------------

        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Parent; } }
        [RestProperty]
        public override string ID { get { return mId; } }

        #endregion

        #region --- Properties ------------------------------------------------

        /// <summary>
        /// Fallback order: the shortcut's own name, then the item's DisplayName, then the item's
        /// Name.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string Name { get { return shortcut.Name ?? (mItem.DisplayName ?? mItem.Name); } }
        [RestProperty(Searchable = true)]
        public string Description { get { return shortcut.Description; } }
        /// <summary>
        /// Marked nullable because both the shortcut icon and the item icon may be null.
        /// </summary>
        [RestProperty(Nullable = true)]
        public Content Icon { get { return shortcut.Icon ?? mItem.Icon; } }

        public override IEntity Parent { get { return mItem; } }
        /// <summary>
        /// The item is replaced, and its ID copied into the shortcut's ParentID, only when the item
        /// ID parses as a Guid. Otherwise both stay unchanged.
        /// </summary>
        internal CatalogItem Item { get { return mItem; } set { if(global::System.Guid.TryParse(value.ID, out global::System.Guid id)) { mItem = value; shortcut.ParentID = id; } } }

        #endregion

        #region --- Construction ----------------------------------------------

        /// <summary>
        /// Starts with no item and an empty PackageShortcut.
        /// </summary>
        public CatalogShortcut()
        {
            mItem = null;
            shortcut = new PackageShortcut();
        }

        internal CatalogShortcut(CatalogItemPackage item, PackageShortcut shortcut)
        {
            this.mItem = item;
            this.shortcut = shortcut;
            // Composite ID derived by WorkspaceItems.GetItemId from the package data ID and the
            // shortcut ID.
            this.mId = WorkspaceItems.GetItemId(item.Data.ID, shortcut.ID);
        }

        #endregion

        #region --- Access control --------------------------------------------

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if ((string.Equals(action, AccessType.Create)))
                return false;
            if (string.Equals(action, AccessType.Delete))
                return false;
            return base.IsAuthorized(environment, action);
        }

        #endregion
    }
}
