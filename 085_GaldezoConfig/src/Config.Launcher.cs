/*
 * Launcher window and behaviour settings. Most flags get their defaults from initializers and have
 * internal setters, so only this assembly changes them. Position and size (X, Y, Height, Width)
 * are nullable with public setters, and null means no value was given. State starts at zero and
 * SideMenu at null.
 */
namespace Galdezo.Config
{
    public class Launcher
    {
        bool _close = true;
        public bool Close
        {
            get { return _close; }
            internal set { _close = value; }
        }

        /// <summary>
        /// A plain int with no range check here, and zero is its value until it is set.
        /// </summary>
        int _state;
        public int State
        {
            get { return _state; }
            internal set { _state = value; }
        }

        /// <summary>
        /// Null until set, so a caller can tell "not supplied" apart from a real zero, for example
        /// X = null versus X = 0.
        /// </summary>
        int? _x;
        public int? X
        {
            get { return _x; }
            set { _x = value; }
        }

        int? _y;
        public int? Y
        {
            get { return _y; }
            set { _y = value; }
        }

        int? _height;
        public int? Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// This field backs Width despite its spelling, so a rename must change both the field and
        /// the two accessors.
        /// </summary>
        int? _widht;
        public int? Width
        {
            get { return _widht; }
            set { _widht = value; }
        }

        bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            internal set { _enabled = value; }
        }

        bool _start = true;
        public bool Start
        {
            get { return _start; }
            internal set { _start = value; }
        }

        bool _tiles;
        public bool Tiles
        {
            get { return _tiles; }
            internal set { _tiles = value; }
        }

        bool _startConnected;
        public bool StartConnected
        {
            get { return _startConnected; }
            internal set { _startConnected = value; }
        }

        bool _minimal;
        public bool Minimal
        {
            get { return _minimal; }
            internal set { _minimal = value; }
        }

        bool _contextMenu = true;
        public bool ContextMenu
        {
            get { return _contextMenu; }
            internal set { _contextMenu = value; }
        }

        string _sideMenu;
        public string SideMenu
        {
            get { return _sideMenu; }
            internal set { _sideMenu = value; }
        }
    }
}
