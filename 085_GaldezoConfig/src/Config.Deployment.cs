/*
 * Deployment settings form a small tree: Deployment holds on/off flags, a reboot policy and a
 * DeploymentAutoStart child with its own flag, target name and timer. Every property except
 * AutoStart has a public setter. Unset values come from the field initializers or from the type's
 * zero value, such as false, null or 0.
 */
namespace Galdezo.Config
{
    public class DeploymentAutoStart
    {
        bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        string _deployment;
        public string Deployment
        {
            get { return _deployment; }
            set { _deployment = value; }
        }

        int _timer;
        public int Timer
        {
            get { return _timer; }
            set { _timer = value; }
        }
    }

    /// <summary>
    /// The explicit numbers keep each value fixed, and Never, as zero, is what a Reboot that was
    /// never set holds.
    /// </summary>
    public enum DeploymentReboot
    {
        Never = 0,
        Success = 1,
        Always = 2,
    }

    public class Deployment
    {
        bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        bool _start = true;
        public bool Start
        {
            get { return _start; }
            set { _start = value; }
        }

        bool _events = false;
        public bool Events
        {
            get { return _events; }
            set { _events = value; }
        }

        bool _cancel = true;
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        DeploymentReboot _reboot;
        public DeploymentReboot Reboot
        {
            get { return _reboot; }
            set { _reboot = value; }
        }

        /// <summary>
        /// Created along with the Deployment and replaceable only inside this class, so outside
        /// callers change the child's properties rather than swap the object.
        /// </summary>
        DeploymentAutoStart _autoStart = new DeploymentAutoStart();
        public DeploymentAutoStart AutoStart
        {
            get { return _autoStart; }
            private set { _autoStart = value; }
        }
    }
}
