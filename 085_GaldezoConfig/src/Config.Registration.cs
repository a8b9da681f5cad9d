/*
 * Registration settings pair a RegistrationType with a username and password string, and all three
 * setters are internal.
 */
using System;

namespace Galdezo.Config
{
    public enum RegistrationType
    {
        User = 0,
        Credentials,
    }

    public class Registration
    {
        /// <summary>
        /// This holds User, the enum's zero value, until it is set.
        /// </summary>
        RegistrationType _type;
        public RegistrationType Type
        {
            get { return _type; }
            internal set { _type = value; }
        }

        string _username;
        public string Username
        {
            get { return _username; }
            internal set { _username = value; }
        }

        string _password;
        public string Password
        {
            get { return _password; }
            internal set { _password = value; }
        }

    }
}
