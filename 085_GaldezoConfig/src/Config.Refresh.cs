/*
 * Refresh settings: Interval starts at 3600 and Manual at true. Neither value is range-checked,
 * and only this assembly can set them.
 */
namespace Galdezo.Config
{
    public class Refresh
    {
        int _interval = 3600;
        public int Interval
        {
            get { return _interval; }
            internal set { _interval = value; }
        }

        bool _manual = true;
        public bool Manual
        {
            get { return _manual; }
            internal set { _manual = value; }
        }
    }
}
