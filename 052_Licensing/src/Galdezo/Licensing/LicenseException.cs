using Galdezo.Common;

namespace Galdezo.Licensing
{
    /// <summary>
    /// A licence access token was refused.
    /// </summary>
    public class LicenseException : GaldezoException
    {
        public LicenseException(string code, string message)
            : base(code, message)
        {
        }
    }
}
