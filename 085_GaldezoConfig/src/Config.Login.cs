/*
 * Login options: Enabled starts true, SSO false and IdentitySource null. All three setters are
 * internal, so only this assembly changes them after creation.
 */
namespace Galdezo.Config
{
    public class Login
    {
        bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            internal set { _enabled = value; }
        }

        bool _sso = false;
        public bool SSO
        {
            get { return _sso; }
            internal set { _sso = value; }
        }

        string _identitySource;
        public string IdentitySource
        {
            get { return _identitySource; }
            internal set { _identitySource = value; }
        }
    }
}
