/*
 * Groups three session references into one object: two Session instances, exposed as Session and
 * Device, and a DeviceSession exposed as Local, all null after construction until code in the same
 * assembly assigns them.
 */
using System.Net.Sockets;

namespace Galdezo.Server.DAL
{
    public class CombinedSession
    {

        private Session _Session;
        private DeviceSession _Local;
        private Session _Device;
        
        public CombinedSession()
        { 
        }
       
        public Session Session
        {
            get { return _Session; }
            internal set { _Session = value; }
        }

        public DeviceSession Local
        {
            get { return _Local; }
            internal set { _Local = value; }
        }

        public Session Device
        {
            get { return _Device; }
            internal set { _Device = value; }
        }
        
     }
}
