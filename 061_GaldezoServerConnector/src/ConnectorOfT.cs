/*
 * Binds untyped connector configuration to type T: ConfigType reports T and Initialize forwards to
 * the typed overload.
 */
using System;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.Connector
{    
    public abstract class Connector<T> : Connector where T : class 
    {
        protected abstract void Initialize(T config);

        public sealed override Type ConfigType
        {
            get { return typeof(T); }
        }

        public Connector()
        {
        }

        public sealed override void Initialize(object config)
        {
            // A config that isn't a T arrives as null instead of throwing.
            Initialize(config as T);
        }
    }
}
