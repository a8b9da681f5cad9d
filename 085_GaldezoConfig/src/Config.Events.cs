/*
 * Two event flags: Enabled starts true and Primary false, and both can be set only from within
 * this assembly.
 */
namespace Galdezo.Config
{
    public class Events
    {
        bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            internal set { _enabled = value; }
        }

        bool _primary;
        public bool Primary
        {
            get { return _primary; }
            internal set { _primary = value; }
        }
    }
}
