/*
 * Holds one task record as a data object keyed by a Guid. Sixteen private fields are each exposed
 * through a property whose getter and setter read and write the field directly, with no checks.
 * The parameterless constructor makes a record in the New state with a freshly generated
 * sequential Guid. The Guid constructor instead marks a given id as ReadOnly. Neither constructor
 * sets any field, so every field starts at its type default until assigned.
 */
namespace Galdezo.Server.DAL {
    using global::System;
    using global::System.Collections.Concurrent; 
    using global::System.Data.SqlClient;
    using Galdezo.DAL;
    
    /// <summary>
    /// The Guid type argument fixes the key type that both constructors below pass to the base
    /// class.
    /// </summary>
    public class Task : DataObject<global::System.Guid>
    {
		#region private vars
        private global::System.Guid parent;
        private global::System.String name;
        private global::System.String type;
        private global::System.String createdBy;
        private global::System.DateTime createdAt;
        /// <summary>
        /// The nullable fields can be left empty rather than holding a placeholder, unlike
        /// createdAt and source, which hold DateTime.MinValue or Guid.Empty when never set.
        /// </summary>
        private global::System.Nullable<global::System.Guid> startedBy;
        private global::System.Nullable<global::System.DateTime> startedAt;
        private global::System.Nullable<global::System.DateTime> continueAt;
        private global::System.Nullable<global::System.DateTime> completedAt;
        /// <summary>
        /// Progress and state are bytes, so any assigned value must fit 0 to 255; the setters
        /// impose no narrower range.
        /// </summary>
        private global::System.Byte progress;
        private global::System.Byte state;
        private global::System.Guid source;
        private global::System.Nullable<global::System.Guid> target;
        private global::System.Nullable<global::System.Guid> dependent;
        private global::System.String settings;
        private global::System.String result;
		#endregion
		
		#region public properties
        public global::System.Guid Parent
        {
            get {return this.parent;}
            set {this.parent = value;}
        }
        public global::System.String Name
        {
            get {return this.name;}
            set {this.name = value;}
        }
        public global::System.String Type
        {
            get {return this.type;}
            set {this.type = value;}
        }
        public global::System.String CreatedBy
        {
            get {return this.createdBy;}
            set {this.createdBy = value;}
        }
        public global::System.DateTime CreatedAt
        {
            get {return this.createdAt;}
            set {this.createdAt = value;}
        }
        public global::System.Nullable<global::System.Guid> StartedBy
        {
            get {return this.startedBy;}
            set {this.startedBy = value;}
        }
        public global::System.Nullable<global::System.DateTime> StartedAt
        {
            get {return this.startedAt;}
            set {this.startedAt = value;}
        }
        public global::System.Nullable<global::System.DateTime> ContinueAt
        {
            get {return this.continueAt;}
            set {this.continueAt = value;}
        }
        public global::System.Nullable<global::System.DateTime> CompletedAt
        {
            get {return this.completedAt;}
            set {this.completedAt = value;}
        }
        public global::System.Byte Progress
        {
            get {return this.progress;}
            set {this.progress = value;}
        }
        public global::System.Byte State
        {
            get {return this.state;}
            set {this.state = value;}
        }
        public global::System.Guid Source
        {
            get {return this.source;}
            set {this.source = value;}
        }
        public global::System.Nullable<global::System.Guid> Target
        {
            get {return this.target;}
            set {this.target = value;}
        }
        public global::System.Nullable<global::System.Guid> Dependent
        {
            get {return this.dependent;}
            set {this.dependent = value;}
        }
        public global::System.String Settings
        {
            get {return this.settings;}
            set {this.settings = value;}
        }
        public global::System.String Result
        {
            get {return this.result;}
            set {this.result = value;}
        }
		#endregion

		#region public methodes
        /// <summary>
        /// Each call passes a new key from SequentialGuid.NewGuid, together with the New state, to
        /// the base class; for example, CreatedAt stays DateTime.MinValue and Parent stays
        /// Guid.Empty until a caller assigns them.
        /// </summary>
        public Task() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }
        /// <summary>
        /// Passes the supplied id with the ReadOnly state to the base class; no properties are
        /// filled here, so callers must set them after construction.
        /// </summary>
        public Task(global::System.Guid id) : base(DataObjectState.ReadOnly, id)
        {
        }
		#endregion
    }
}
