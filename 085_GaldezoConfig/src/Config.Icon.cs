/*
 * One icon option, Exit, which starts true and is set only from within this assembly.
 */
namespace Galdezo.Config
{
    public class Icon
    {
        bool _exit = true;
        public bool Exit
        {
            get { return _exit; }
            internal set { _exit = value; }
        }
    }
}
