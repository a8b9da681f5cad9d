/*
 * Holds one session record as a Guid-keyed DataObject with a parent id, a type byte, an entity id,
 * a settings string, and creation and refresh times, all freely settable after construction.
 */
using System;
using System.Data.SqlClient;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    public class Session : DataObject<Guid>
    {
        private Guid _Parent;
        private byte _Type;
        private Guid _Entity;
        private string _Settings;
        private DateTime _CreatedAt;
        private DateTime _RefreshedAt;
        
        /// <summary>
        /// Starts a record in the New state with an id from SequentialGuid.NewGuid.
        /// </summary>
        public Session() : base(DataObjectState.New, SequentialGuid.NewGuid())
        { 
        }
        /// <summary>
        /// Wraps an existing id in the ReadOnly state; every other field keeps its type's default
        /// until set.
        /// </summary>
        public Session(Guid id) : base(DataObjectState.ReadOnly, id)
        { 
        }
        
        public Guid Parent
        {
            get { return _Parent; }
            set { _Parent = value; }
        }

        public byte Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public Guid Entity
        {
            get { return _Entity; }
            set { _Entity = value; }
        }

        public string Settings
        {
            get { return _Settings; }
            set { _Settings = value; }
        }

        public DateTime CreatedAt
        {
            get { return _CreatedAt; }
            set { _CreatedAt = value; }
        }

        public DateTime RefreshedAt
        {
            get { return _RefreshedAt; }
            set { _RefreshedAt = value; }
        }
    }
}
