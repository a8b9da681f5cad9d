/*
 * Holds one workspace entry as a data object keyed by a Guid. Its twenty private fields are each
 * exposed through a property whose getter returns the field and whose setter overwrites it with no
 * check or conversion. The constructor hands the id to the DataObject base together with
 * DataObjectState.New, so every instance built here starts marked as new. How that state changes
 * after loading or saving is left to the base class and its callers.
 */
using System;
using Galdezo.DAL;


using Galdezo.Common;



namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Identity comes only from the Guid given to the base. Every other value starts at its type's
    /// default (null, false or 0) until a caller assigns it.
    /// </summary>
    public class WorkspaceItem : DataObject<global::System.Guid>
    {
        
        #region Data Objectz

        private string shortcut;

        private global::System.Guid parent;

        private byte stage;

        private bool editable;

        private bool removable;

        private byte source;

        private bool workspace;

        private bool desktop;

        private bool taskbar;

        private bool startMenu;

        /// <summary>
        /// Nullable, so "no snapshot" can be told apart from any Guid value, unlike the plain Guid
        /// in parent.
        /// </summary>
        private global::System.Nullable<global::System.Guid> snapshot;

        private string altName;

        /// <summary>
        /// Null means no position has been set, which is different from a position of 0.
        /// </summary>
        private global::System.Nullable<int> position;

        private bool favorite;

        private bool autoLaunch;

        /// <summary>
        /// A byte holds 0 to 255. The setter stores whatever fits that range without further
        /// limits.
        /// </summary>
        private byte rating;

        /// <summary>
        /// Nullable, so an absent personal rating is kept apart from a rating of 0, unlike the
        /// non-nullable rating field.
        /// </summary>
        private global::System.Nullable<byte> personalRating;

        private byte state;

        /// <summary>
        /// No code here increments this counter. Recording a launch means reading LaunchCount,
        /// adding one and writing the sum back through the setter.
        /// </summary>
        private int launchCount;

        /// <summary>
        /// Stays null until a caller assigns a launch time. The DateTime is stored as passed,
        /// including its Kind.
        /// </summary>
        private global::System.Nullable<global::System.DateTime> lastLaunch;
        #endregion
        #region Properties

        /// <summary>
        /// Stores the string reference as given, so null and empty strings are both accepted.
        /// </summary>
        public string Shortcut
        {
            
            get
            {
                return this.shortcut;
            }
            set
            {
                this.shortcut = value;
            }
        }

        public global::System.Guid Parent
        {
            
            get
            {
                return this.parent;
            }
            set
            {
                this.parent = value;
            }
        }

        /// <summary>
        /// Stage through StartMenu are the eight virtual properties, so a derived class can
        /// override them to add checks or side effects. The remaining properties cannot be
        /// overridden.
        /// </summary>
        public virtual byte Stage
        {
            
            get
            {
                return this.stage;
            }
            set
            {
                this.stage = value;
            }
        }

        public virtual bool Editable
        {
            
            get
            {
                return this.editable;
            }
            set
            {
                this.editable = value;
            }
        }

        public virtual bool Removable
        {
            
            get
            {
                return this.removable;
            }
            set
            {
                this.removable = value;
            }
        }

        public virtual byte Source
        {
            
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public virtual bool Workspace
        {
            
            get
            {
                return this.workspace;
            }
            set
            {
                this.workspace = value;
            }
        }

        public virtual bool Desktop
        {
            
            get
            {
                return this.desktop;
            }
            set
            {
                this.desktop = value;
            }
        }

        public virtual bool Taskbar
        {
            
            get
            {
                return this.taskbar;
            }
            set
            {
                this.taskbar = value;
            }
        }

        public virtual bool StartMenu
        {
            
            get
            {
                return this.startMenu;
            }
            set
            {
                this.startMenu = value;
            }
        }

        public global::System.Nullable<global::System.Guid> Snapshot
        {
            
            get
            {
                return this.snapshot;
            }
            set
            {
                this.snapshot = value;
            }
        }

        public string AltName
        {
            
            get
            {
                return this.altName;
            }
            set
            {
                this.altName = value;
            }
        }

        public global::System.Nullable<int> Position
        {
            
            get
            {
                return this.position;
            }
            set
            {
                this.position = value;
            }
        }

        public bool Favorite
        {
            
            get
            {
                return this.favorite;
            }
            set
            {
                this.favorite = value;
            }
        }

        public bool AutoLaunch
        {
            
            get
            {
                return this.autoLaunch;
            }
            set
            {
                this.autoLaunch = value;
            }
        }

        public byte Rating
        {
            
            get
            {
                return this.rating;
            }
            set
            {
                this.rating = value;
            }
        }

        public global::System.Nullable<byte> PersonalRating
        {
            
            get
            {
                return this.personalRating;
            }
            set
            {
                this.personalRating = value;
            }
        }

        /// <summary>
        /// This byte is separate from the DataObjectState passed to the base in the constructor.
        /// The setter assigns only the local field and does not change that object state.
        /// </summary>
        public byte State
        {
            
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
            }
        }

        public int LaunchCount
        {
            
            get
            {
                return this.launchCount;
            }
            set
            {
                this.launchCount = value;
            }
        }

        public global::System.Nullable<global::System.DateTime> LastLaunch
        {
            
            get
            {
                return this.lastLaunch;
            }
            set
            {
                this.lastLaunch = value;
            }
        }
        #endregion
        #region Constructors
        
        /// <summary>
        /// Objects made through this constructor always start in the New state. The id is not
        /// examined here, so any Guid value is accepted, including one already used by another
        /// item.
        /// </summary>
        public WorkspaceItem(global::System.Guid id) : 
                base(DataObjectState.New, id)
        {
        }
        #endregion
    }
}
