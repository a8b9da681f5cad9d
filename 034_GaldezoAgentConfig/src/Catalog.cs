/*
 * Holds two flags settable only inside this assembly: SideMenu defaults on, Enabled defaults off.
 */
using Galdezo.Common;

namespace Galdezo.Agent.Config
{
    public class Catalog
    {
        public bool SideMenu { get; internal set; } = true;
        public bool Enabled { get; internal set; } = false;
    }
}
