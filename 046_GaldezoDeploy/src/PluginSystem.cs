using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;

namespace Galdezo.Deploy
{
    using Logger;

    /// <summary>
    /// Implements the plug-in system of the Galdezo.Deploy service.
    /// </summary>
    public static class PluginSystem
    {
        /// <summary>
        /// Gives access to all loaded modules.
        /// </summary>
        public static ICollection<Assembly> Modules
        {
            get { return modules; }
        }

        /// <summary>
        /// Load all action and filter handlers from the specified collection of plug-ins and announce
        /// them to the web service.
        /// </summary>
        /// <param name="assembly">The target assembly to load</param>
        public static int LoadPlugin(Assembly assembly)
        {
            // Counter for handler loads
            int loads = 0;

            foreach (Type type in assembly.GetTypes())
            {
                if (!type.IsInterface && !type.IsAbstract)
                {
                    if (type.IsSubclassOf(typeof(ActionHandler)))
                    {
                        // Count and announce handler
                        loads++;
                        ActionHandlers.Registry(type);
                    }
                    else if (type.IsSubclassOf(typeof(FilterHandler)))
                    {
                        // Count and announce handler
                        loads++;
                        FilterHandlers.Registry(type);
                    }
                }
            }

            // Return the number of handler loads
            return loads;
        }

        /// <summary>
        /// Loads all assemblies from the specified file, 
        /// </summary>
        /// <param name="path"></param>
        public static void LoadPlugin(string path)
        {
            try
            {
                // Attempt to load the assembly
                Assembly load = Assembly.LoadFile(path);
                if (load == null)
                    return;

                // If the assembly contains handlers
                if (LoadPlugin(load) > 0)
                    modules.Add(load);

                // Log entry
                LogManager.Write(LogLevel.Info, "Loaded module '{0}'", path);
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Collect exceptions and format message
                StringBuilder message = new StringBuilder(512);
                foreach (Exception fault in ex.LoaderExceptions)
                    message.AppendLine(fault.ToString());

                // Log exception
                LogManager.Write(LogLevel.Warning, "Module '{0}' could not be completely loaded:\n{1}", path, message.ToString());
            }
            catch (Exception ex)
            {
                // Log exception
                LogManager.Write(LogLevel.Warning, "Module '{0}' could not be loaded:\n{1}", path, ex.ToString());
            }
        }

        /// <summary>
        /// Loads all available plug-in assemblies from the specified path.
        /// </summary>
        /// <param name="path"></param>
        public static void LoadPlugins(string path)
        {
            LoadPlugins(path, "*.plugin");
        }

        /// <summary>
        /// Loads all available plug-in assemblies from the specified path.
        /// </summary>
        /// <param name="path"></param>
        public static void LoadPlugins(string path, string filter)
        {
            // Ensure path exists
            if (!Directory.Exists(path))
                return;

            // Process all files in the specified directory
            string[] files = Directory.GetFiles(path, filter);
            foreach (string file in files)
            {
                LoadPlugin(Path.GetFullPath(file));
            }
        }

        /// <summary>
        /// Contains a reference to all loaded module files.
        /// </summary>
        private static readonly List<Assembly> modules = new List<Assembly>(16);
    }
}
