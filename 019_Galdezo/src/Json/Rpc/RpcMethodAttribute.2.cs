/*
 * Attribute for methods, at most one per method, carrying an optional settable Name.
 */
using System; 

namespace Galdezo.JSON.RPC
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    public class RpcMethodAttribute : Attribute
    {
        internal String _name;
        public String Name { get { return _name; } set { _name = value; } }
    }
}
