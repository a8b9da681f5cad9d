/*
 * Wraps an API category keyed by Guid. The icon is converted to a Content wrapper once in the
 * constructor, while the other properties read the API object on each access.
 */
using System;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class Category : Entity<Guid>
    {
        private readonly API.Server.V3.Category category;
        private readonly Content icon;

        #region Properties

        public string Name => category.Name;
        public Content Icon => icon;
        public string Color => category.Color;
        public string Description => category.Description;

        #endregion Properties

        #region Constructors

        internal Category(API.Server.V3.Category value) : base(value.ID)
        {
            this.category = value;

            // Content.fromApi returns null when the category has no icon, so Icon may be null.
            this.icon = Content.fromApi(value.Icon);
        }

        #endregion Constructors

        #region Methods

        internal API.Server.V3.Category GetData() => category;

        #endregion Methods
    }
}
