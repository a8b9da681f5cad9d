/*
 * Holds a Guid-keyed record that ties a Parent Guid to an Authenticator Guid, with Prefix and
 * Suffix strings; each of the four is a plain field behind get/set with no checks.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class IdentitySourceAuthenticator : DataObject<Guid>
    {
        private Guid _parent;
        private Guid _authenticator;
        private String _prefix;
        private String _suffix;

        #region Public Accessors

        public Guid Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public Guid Authenticator
        {
            get { return _authenticator; }
            set { _authenticator = value; }
        }

        public String Prefix
        {
            get { return _prefix; }
            set { _prefix = value; }
        }

        public String Suffix
        {
            get { return _suffix; }
            set { _suffix = value; }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Gets a fresh id from SequentialGuid.NewGuid() and hands the base DataObjectState.New.
        /// </summary>
        public IdentitySourceAuthenticator() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {

        }

        /// <summary>
        /// Reuses the given id with DataObjectState.ReadOnly, though the setters never consult that
        /// state.
        /// </summary>
        public IdentitySourceAuthenticator(Guid id) : base(DataObjectState.ReadOnly, id)
        {

        }
        #endregion
    }
}
