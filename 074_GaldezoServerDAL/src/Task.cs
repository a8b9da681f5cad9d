namespace Galdezo.Server.DAL {
    using System;
    using System.Collections.Concurrent; 
    using System.Data.SqlClient;
    using Galdezo.DAL;
    
    /// <summary>
    /// The storage record of a background job, keyed by a Guid; the fields follow its life from
    /// creation through start, resume and completion.
    /// </summary>
    public class Task : DataObject<System.Guid>
    {
		#region private vars
        private System.Guid parent;
        private System.String name;
        private System.String type;
        private System.String createdBy;
        private System.DateTime createdAt;
        /// <summary>
        /// StartedBy, StartedAt, ContinueAt, CompletedAt, Target and Dependent are nullable, so
        /// null stands for "not set", unlike Parent and Source, which default to Guid.Empty.
        /// </summary>
        private System.Nullable<System.Guid> startedBy;
        private System.Nullable<System.DateTime> startedAt;
        private System.Nullable<System.DateTime> continueAt;
        private System.Nullable<System.DateTime> completedAt;
        /// <summary>
        /// Progress and State are single bytes, so each holds only 0 to 255.
        /// </summary>
        private System.Byte progress;
        private System.Byte state;
        private System.Guid source;
        private System.Nullable<System.Guid> target;
        private System.Nullable<System.Guid> dependent;
        /// <summary>
        /// Settings and Result are plain strings and are stored unparsed.
        /// </summary>
        private System.String settings;
        private System.String result;
		#endregion
		
		#region public properties
        public System.Guid Parent
        {
            get {return this.parent;}
            set {this.parent = value;}
        }
        public System.String Name
        {
            get {return this.name;}
            set {this.name = value;}
        }
        public System.String Type
        {
            get {return this.type;}
            set {this.type = value;}
        }
        public System.String CreatedBy
        {
            get {return this.createdBy;}
            set {this.createdBy = value;}
        }
        public System.DateTime CreatedAt
        {
            get {return this.createdAt;}
            set {this.createdAt = value;}
        }
        public System.Nullable<System.Guid> StartedBy
        {
            get {return this.startedBy;}
            set {this.startedBy = value;}
        }
        public System.Nullable<System.DateTime> StartedAt
        {
            get {return this.startedAt;}
            set {this.startedAt = value;}
        }
        public System.Nullable<System.DateTime> ContinueAt
        {
            get {return this.continueAt;}
            set {this.continueAt = value;}
        }
        public System.Nullable<System.DateTime> CompletedAt
        {
            get {return this.completedAt;}
            set {this.completedAt = value;}
        }
        public System.Byte Progress
        {
            get {return this.progress;}
            set {this.progress = value;}
        }
        public System.Byte State
        {
            get {return this.state;}
            set {this.state = value;}
        }
        public System.Guid Source
        {
            get {return this.source;}
            set {this.source = value;}
        }
        public System.Nullable<System.Guid> Target
        {
            get {return this.target;}
            set {this.target = value;}
        }
        public System.Nullable<System.Guid> Dependent
        {
            get {return this.dependent;}
            set {this.dependent = value;}
        }
        public System.String Settings
        {
            get {return this.settings;}
            set {this.settings = value;}
        }
        public System.String Result
        {
            get {return this.result;}
            set {this.result = value;}
        }
		#endregion

		#region public methodes
        /// <summary>
        /// A record built here is marked New and gets its identifier from SequentialGuid.NewGuid(),
        /// so every call produces a separate record with its own key.
        /// </summary>
        public Task() : base(DataObjectState.New, SequentialGuid.NewGuid())
        {
        }
        /// <summary>
        /// Used for a record whose key is already known; it starts as Unchanged, with every field
        /// at its default value until something assigns it.
        /// </summary>
        public Task(System.Guid id) : base(DataObjectState.Unchanged, id)
        {
        }
		#endregion
    }
}
