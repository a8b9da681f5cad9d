/*
 * An assembly-only attribute that holds a PluginRestModel setting, which is Include by default.
 */
using System;
using System.Reflection;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Config;

namespace Galdezo.Server.BLL
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class PluginAttribute : Attribute
    {
        public PluginRestModel Model { get; set; } = PluginRestModel.Include;
    }
}
