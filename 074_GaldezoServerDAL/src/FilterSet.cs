using System;

using Galdezo.DAL;

namespace Galdezo.Server.DAL {
    public class FilterSet : DataObject<Guid> {
        Guid _Parent;

        /// <summary>
        /// Unique key of the parent group.
        /// </summary>
        public Guid Parent {
            get { return _Parent; }
            set { _Parent = value; }
        }

        /// <summary>
        /// Creates an empty FilterSet.
        /// </summary>
        public FilterSet()
            :
            base(DataObjectState.New, SequentialGuid.NewGuid()) {
        }

        /// <summary>
        /// Creates an empty FilterSet.
        /// </summary>
        /// <param name="id">Unique key of the FilterSet.</param>
        public FilterSet(Guid id)
            :
            base(DataObjectState.ReadOnly, id) {
        }
    }
}
