/*
 * Holds one content option, Hash, which starts true and can be changed only from within this
 * assembly.
 */
namespace Galdezo.Config
{
    public class Content
    {
        bool _hash = true;
        public bool Hash
        {
            get { return _hash; }
            internal set { _hash = value; }
        }

    }
}
