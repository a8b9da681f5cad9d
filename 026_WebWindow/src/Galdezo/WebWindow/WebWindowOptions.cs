using System.Collections.Generic;

namespace Galdezo.WebWindow
{
    /// <summary>
    /// Options for a web window: an optional parent handle and per-scheme resource handlers.
    /// </summary>
    public class WebWindowOptions
    {
        private ulong? _parent;
        /// <summary>
        /// Created once per instance and exposed read-only, so callers add entries instead of
        /// replacing the map.
        /// </summary>
        private readonly IDictionary<string, ResolveWebResourceDelegate> _schemeHandlers = new Dictionary<string, ResolveWebResourceDelegate>();

        public ulong? Parent { get => _parent; set => _parent = value; }
        public IDictionary<string, ResolveWebResourceDelegate> SchemeHandlers => _schemeHandlers;
    }
}
