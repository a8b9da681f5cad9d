/*
 * Holds one filter collection record as a data object keyed by a Guid, with a parent Guid, byte
 * type and operator codes, a name and a description, none of them checked when set. A new instance
 * starts in the New state with a fresh sequential Guid, while one built from a given id starts
 * ReadOnly.
 */
using System;
using Galdezo.DAL;
namespace Galdezo.Server.DAL
{
    public class FilterCollection : Galdezo.DAL.DataObject<Guid>
    {
        #region Variables
        Guid _parent = new Guid();
        /// <summary>
        /// Type and operator are kept as raw byte codes that start at zero.
        /// </summary>
        byte _type = 0;
        byte _operator = 0;
        string _name;
        string _description;
        #endregion

        #region Properties
        public Guid Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
        public byte Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public byte Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        #endregion
        #region Constructors
        public FilterCollection()
            : base(DataObjectState.New, SequentialGuid.NewGuid())
        {

        }
        public FilterCollection(Guid id)
            : base(DataObjectState.ReadOnly, id)
        {

        }
        #endregion
    }
}
