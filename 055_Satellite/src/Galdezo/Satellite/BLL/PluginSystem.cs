using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using Galdezo.Logger;
using Galdezo.Satellite.Config;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// Contains the control code to load the plugins and handle all requests to them.
  /// </summary>
  public static class PluginSystem
  {
    /// <summary>
    /// The loaded plugin assemblies.
    /// </summary>
    private static readonly Dictionary<string, PluginAssembly> plugins = new Dictionary<string, PluginAssembly>(16, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes all plugins that are registered.
    /// </summary>
    public static void Initialize()
    {
      // Always load the core extensions.
      var baseplugins = Path.Combine(Configuration.BasePath, "modules");
      LoadAssembly(baseplugins, true);

      // First pass we prepare and load all the plugins. We do not yet call
      // the initialize methods as we need to ensure that the core API funciton
      // and more are initizlized before we move on.
      LoadPlugins(Configuration.BasePath, "Galdezo.Satellite.*.dll", false);
      LoadPlugins(Configuration.BasePath, "Plugin.*.dll");
      LogManager.Write(LogLevel.Verbose, "Aktivierte Plugins: ");

      // The model is a separate load step that we use to load all the different extensions. This is done
      // so that we can load all models separately and in a specific order as each model can be depending
      // on another one.
      foreach (var plugin in plugins)
      {
        if (plugin.Value.ShouldLoad)
        {
          LogManager.Write(LogLevel.Debug, "Installiere Schema für '{0}'...", plugin.Key);
          try
          {
            Galdezo.Satellite.BLL.Database.Model.Load(plugin.Value.LoadedAssembly);
          }
          catch (ReflectionTypeLoadException ex)
          {
            var sb = new StringBuilder(512);
            foreach (var exception in ex.LoaderExceptions)
            {
              sb.AppendLine(exception.ToString());
            }
            LogManager.Write(LogLevel.Error, "Fehler beim Lesen der Daten {0}", sb.ToString());
            throw;
          }
        }
      }
      // All plugins loaded without errors, so we assume that the model is loaded and present in the web application
      // as well.
      LogManager.Write(LogLevel.Verbose, "Plugins wurden aktiviert");
      LogManager.Write(LogLevel.Verbose, "Plugin-System ist bereit.");
    }

    /// <summary>
    /// Loads the specified plugin into the system.
    /// </summary>
    /// <param name="filename">The file to load.</param>
    /// <param name="initialize">True if this is a register (model) bound module.</param>
    internal static void LoadAssembly(string filename, bool initialize = true)
    {
      try
      {
        lock (plugins)
        {
          if (!plugins.ContainsKey(filename))
          {
            // LoadFrom, not LoadFile: on .NET LoadFile gives each file its own load context, so a plugin that the
            // program already references (Galdezo.Satellite.BLL) would stand twice, with two sets of statics.
            plugins[filename] = new PluginAssembly(Assembly.LoadFrom(filename), initialize);
            LogManager.Write(LogLevel.Verbose, "Aktiviere Plugin von {0}", filename);
          }
        }
      }
      catch (Exception ex)
      {
        LogManager.Write(LogLevel.Warning, "Fehler beim Laden des Plugins '{0}'. Ursache: {1}", filename, ex.ToString());
      }
    }

    /// <summary>
    /// Loads an entire folder with plugins.
    /// </summary>
    /// <param name="workspace">The root folder we are in.</param>
    /// <param name="pattern">The pattern to load.</param>
    /// <param name="register">True if this is a register (model) bound module.</param>
    internal static void LoadPlugins(string workspace, string pattern, bool register = true)
    {
      try
      {
        foreach (var d in Directory.EnumerateFiles(workspace, pattern))
        {
          try
          {
            // If this plugin is already loaded, we do not do it a second time.
            lock (plugins)
            {
              if (!plugins.ContainsKey(d))
              {
                plugins[d] = new PluginAssembly(Assembly.LoadFrom(d), register);
                LogManager.Write(LogLevel.Verbose, "Aktiviere Plugin von {0}", d);
              }
            }
          }
          catch (Exception ex)
          {
            LogManager.Write(LogLevel.Warning, "Fehler beim Laden des Plugins '{0}'. Ursache: {1}", d, ex.ToString());
          }
        }
      }
      catch (Exception ex)
      {
        LogManager.Write(LogLevel.Warning, "Fehler beim Laden des Plugins '{0}'. Ursache: {1}", workspace, ex.ToString());
      }
    }

    /// <summary>
    /// Returns all the classes that are available for a given type in all plugins.
    /// </summary>
    /// <param name="type">The base type or interface that we are requesting.</param>
    /// <returns>The found types.</returns>
    public static IEnumerable<Type> GetClasses(Type type)
    {
      foreach (var plugin in PluginSystem.plugins)
      {
        foreach (var candidate in plugin.Value.LoadedAssembly.GetTypes())
        {
          // Ignore non-classes as they cannot be objects.
          if (candidate.IsInterface || candidate.IsAbstract || candidate == type)
          {
            continue;
          }

          // Return the type if the given type is eithe his parent or one of the interfaces that
          // it is implementing.
          if (candidate.IsSubclassOf(type) || candidate.GetInterface(type.FullName) != null)
          {
            yield return candidate;
          }
        }
      }
    }

    /// <summary>
    /// Returns all the classes that are available for a given type in all plugins.
    /// </summary>
    /// <param name="type">The base type or interface that we are requesting.</param>
    /// <param name="model">true if this is a register (model) bound plugin.</param>
    /// <returns>The found types.</returns>
    public static IEnumerable<Type> GetClasses(Type type, bool model)
    {
      foreach (var plugin in PluginSystem.plugins)
      {
        // Skip all plugins that do not match our requirement.
        if (plugin.Value.ShouldLoad != model)
        {
          continue;
        }

        foreach (var candidate in plugin.Value.LoadedAssembly.GetTypes())
        {
          // Ignore non-classes as they cannot be objects.
          if (candidate.IsInterface || candidate.IsAbstract || candidate == type)
          {
            continue;
          }

          // Return the type if the given type is eithe his parent or one of the interfaces that
          // it is implementing.
          if (candidate.IsSubclassOf(type) || candidate.GetInterface(type.FullName) != null)
          {
            yield return candidate;
          }
        }
      }
    }

    /// <summary>
    /// Represents an internal plugin in the assembly.
    /// </summary>
    class PluginAssembly
    {
      /// <summary>
      /// The assembly from there.
      /// </summary>
      internal Assembly LoadedAssembly;

      /// <summary>
      /// Flag if the plugin has to be loaded into the model (default:true)
      /// </summary>
      internal bool ShouldLoad;

      internal PluginAssembly(Assembly assembly, bool register)
      {
        this.LoadedAssembly = assembly;
        this.ShouldLoad = register;
      }
    }
  }
}
