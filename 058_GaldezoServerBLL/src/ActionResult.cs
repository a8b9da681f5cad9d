/*
 * Carries an action's REST reply. The internal setters let only this assembly fill it, and
 * Credential holds the optional nested credential.
 */
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource]
    public class ActionResult
    {
        [RestProperty]
        public string Action { get; internal set; }
        [RestProperty]
        public int Display { get; internal set; }
        [RestProperty]
        public string URI { get; internal set; }
        [RestProperty]
        public int CloseAfter { get; internal set; }
        [RestProperty]
        public ActionCredential Credential { get; internal set; }
    }
}
