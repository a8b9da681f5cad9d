/*
 * Holds one Filter row in memory as a Guid-keyed data object with five fields, each exposed
 * through a get/set property that stores and returns the value unchanged, without validation. The
 * parameterless constructor gives a new object a fresh key and the New state, while the id
 * constructor marks an existing item ReadOnly.
 */
using System;
using System.Data.SqlClient;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    #region Filter Data Object

    /// <summary>
    /// DataObject for the Filter table
    /// </summary>
    public class Filter : DataObject<Guid>
    {
        #region Private properties

        /// <summary>
        /// Key of the parent record; stays Guid.Empty until assigned.
        /// </summary>
        private Guid parent;
        private string type;
        private string value;
        /// <summary>
        /// Stored as a byte, so operator codes range from 0 to 255.
        /// </summary>
        private byte filterOperator;
        private string settings;
        
        #endregion

        #region Public properties

        public Guid Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Value
        {
            // The this qualifier is required because the setter's implicit value parameter shadows
            // the field of the same name.
            get { return this.value; }
            set { this.value = value; }
        }

        public byte Operator
        {
            get { return filterOperator; }
            set { filterOperator = value; }
        }

        public string Settings
        {
            get { return settings; }
            set { settings = value; }
        }
        
        #endregion
        
        #region Constructors

        /// <summary>
        /// Constructor for creating a new item
        /// </summary>
        public Filter()
            : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }

        /// <summary>
        /// Constructor for an existing item
        /// </summary>
        /// <param name="id">The unique identifier for this item</param>
        public Filter(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {
        }

        #endregion
    }

    #endregion
}
