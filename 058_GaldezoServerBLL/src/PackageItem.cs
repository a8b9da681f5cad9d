/*
 * Holds one package with a numeric stage, an entity-type source and six boolean flags, on top of
 * the inherited ItemInput members. Each property reads or writes only its own backing field, so
 * the values are independent and nothing is validated.
 */
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    public class PackageItem : ItemInput
    {
		private Package package;
		private byte stage;
		private EntityType source;
		private bool workspace;
		private bool desktop;
		private bool taskbar;
		private bool startMenu;
		private bool editable;
		private bool removable;
		public Package Package
		{
			get
			{
				return this.package;
			}
			set
			{
				this.package = value;
			}
		}
		/// <summary>
		/// A raw byte, unlike the enum stage on PackageEventItem, so any value from 0 to 255 is
		/// accepted as is.
		/// </summary>
		public byte Stage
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
        /// <summary>
        /// Any EntityType value is stored as given, undefined ones included.
        /// </summary>
        public EntityType Source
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
        /// <summary>
        /// This and the five flags after it default to false on a new instance, so an item that
        /// never sets them reports all of them off.
        /// </summary>
        public bool Workspace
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
        public bool Desktop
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

        public bool Taskbar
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

        public bool StartMenu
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

        public bool Editable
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

        public bool Removable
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

    }
}
