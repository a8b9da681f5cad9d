using System;
using Galdezo.DAL;

namespace Galdezo.Server.DAL
{
    /// <summary>
    /// Stored setting keyed by a string id. The parameterless constructor gives a New object with
    /// no id, while the string overload marks an Existing one under the given key, so the chosen
    /// constructor decides whether the base treats it as new or stored. Parent links the layer this
    /// value overrides, and Force only has meaning alongside ReadOnly in groups.
    /// </summary>
    public class Setting : DataObject<string>
    {
        /// <summary>
        /// Parent instance. Used for multi layer settings
        /// 
        /// For instance:
        /// 
        /// Package 1
        ///     Key -> Value
        /// 
        /// DesktopConfiguration A - Package 1
        ///     Key -> ValueX -- This overrides package 1 it's settings
        ///     
        /// DesktopConfiguration B - Package 1 & A
        ///     Key -> ValueY -- This overrides DesktopConfiguration A it's settings
        /// 
        /// </summary>
        public Guid Parent { get; set; }

        /// <summary>
        /// Indicate that this setting is inherited. The user or application who is using this setting, might change this flag
        /// </summary>
        public bool Inherited { get; set; }

        /// <summary>
        /// This option indicates that this option is read only for the current user/application
        /// </summary>
        public virtual bool ReadOnly { get; set; }

        /// <summary>
        /// The actual value of the setting
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// For use with groups with ReadOnly=true
        /// </summary>
        public bool Force { get; set; }
        
        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public Setting() : base(DataObjectState.New, null)
        {
        }

        /// <summary>
        /// Constructor for an existing setting
        /// </summary>
        /// <param name="id"></param>
        public Setting(string id)
            : base(DataObjectState.ReadOnly, id)
        {
        }
        #endregion
    }
}
