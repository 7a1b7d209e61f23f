using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Continua.Shared.Logging;
using AlphaIO = Alphaleonis.Win32.Filesystem;

namespace Continua.Shared.Extensibility
{
  /// <summary>
  /// Provides ways to locate types within PIP assemblies.
  /// </summary>
  /// <remarks> Provides methods to register and lookup concrete instances of a base class/interface within a plug-in assembly.</remarks>
  [Serializable]
  public static class TypeDiscovery<T>
  {
    /// <summary>
    /// Each closed type T gets its own copy of these static fields, so every base type keeps
    /// separate registrations and a separate discovery flag.
    /// </summary>
    private static bool hasSearched = true;
    private static readonly object discoveryLock = new object();

    private static readonly List<Type> _types = new List<Type>();
    /// <summary>
    /// Keyed by the old type name. The value is the substitute's short Name, not its
    /// assembly-qualified name.
    /// </summary>
    private static readonly Dictionary<string, string> _substitutes = new Dictionary<string, string>();

    /// <summary>
    /// Registers the specified externalised type.
    /// </summary>
    /// <typeparam name="TPlugIn">The type of the plug-in.</typeparam>
    public static void Register<TPlugIn>() where TPlugIn : T
    {
      Log.Write.Debug("Registering concrete type '{0}' as a '{1}'.", typeof(TPlugIn).Name, typeof(T).Name);

      var type = typeof(TPlugIn);
      if (!type.IsPublic) throw new ArgumentException("Plugin types must be public.");
      // Registering the same type twice leaves a single entry.
      if (!_types.Contains(type)) _types.Add(type);
    }

    /// <summary>
    /// Registers the plug-in type.
    /// </summary>
    /// <param name="plugInType">Type of the plug-in.</param>
    public static void RegisterPluginType(Type plugInType)
    {
      var baseType = typeof(T);

      if (!baseType.IsAssignableFrom(plugInType))
        throw new ArgumentException(string.Format("Plugin types must be descend from {0}", baseType.Name));

      if (!plugInType.IsPublic) 
        throw new ArgumentException("Plugin types must be public.");

      // A type already in the list is not added again.
      if (!_types.Contains(plugInType)) 
        _types.Add(plugInType);
    }

    /// <summary>
    /// When type persistence fails on load type of desirialisation, register type substitutes to fill the gap
    /// </summary>
    public static void RegisterTypeSubstitute<TPlugIn>(string oldTypeName) where TPlugIn : T
    {
      // The first substitute registered for an old name wins. Later registrations for that name
      // are ignored rather than throwing.
      if (!_substitutes.ContainsKey(oldTypeName))
        _substitutes.Add(oldTypeName, typeof(TPlugIn).Name);
    }

    /// <summary>
    /// Get Type substitute dictionary for persistence load
    /// </summary>
    public static Dictionary<string, string> TypeSubstitutes {
      // Returns the live shared dictionary, so changes made by a caller affect every later lookup.
      get { return _substitutes; }
    }

    /// <summary>
    /// Discovers all concrete types that inherit from the given class or interface.
    /// </summary>
    public static IEnumerable<Type> GetTypes()
    {
      if (!hasSearched)
      {
        // The flag is tested outside the lock, so two callers can both enter. The Contains checks
        // keep the list free of duplicates either way.
        lock (discoveryLock)
        {
          foreach (var theTypeName in GetTypeNames())
          {
            try
            {
              var type = Type.GetType(theTypeName);
              if (!_types.Contains(type)) _types.Add(type);
            }
            catch (TypeLoadException exception)
            {
              Log.Write.Warning("Type Detection", string.Format(CultureInfo.CurrentCulture, "Could not load type '{0}': {1}", theTypeName, exception.Message));
            }
          }
          // The flag is set only after every name has been tried. A load failure is logged and
          // skipped, not retried.
          hasSearched = true;
        }
      }
      return _types;
    }

    /// <summary>
    /// Discovers all concrete types that inherit from the given class.
    /// </summary>
    /// <param name="_base">Base class to inherit from.</param>
    public static IEnumerable<Type> GetTypes(Type _base)
    {
      if (!hasSearched)
      {
        lock (discoveryLock)
        {
          foreach (var theTypeName in GetTypeNames())
          {
            try
            {
              var type = Type.GetType(theTypeName);
              if (!type.IsSubclassOf(_base))
                continue;
              if (!_types.Contains(type)) _types.Add(type);
            }
            catch (TypeLoadException exception)
            {
              Log.Write.Warning("Type Detection", string.Format(CultureInfo.CurrentCulture, "Could not load type '{0}': {1}", theTypeName, exception.Message));
            }
          }
          hasSearched = true;
        }
      }
      return _types;
    }

    /// <summary>
    /// Gets the type names that exist within the PlugIns folder.
    /// </summary>
    /// <returns>A list of strings</returns>
    private static IEnumerable<string> GetTypeNames()
    {
      var path = AlphaIO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlugIns");

      if (!AlphaIO.Directory.Exists(path)) return new string[0];

      // Disposing unloads the probe domain once the names are returned. The names come back as a
      // string array, so they outlive the unloaded plug-in assemblies.
      using (var discoverer = new InternalTypeDiscoverer<T>(path, "*.dll"))
      {
        return discoverer.GetTypeNames();
      }
    }
  }

  internal class InternalTypeDiscoverer<T> : IDisposable
  {
    private readonly string _path;
    private readonly string _filter;
    private AppDomain _probeDomain;

    /// <summary>
    /// Handles the construction of a type discoverer instance.
    /// </summary>
    /// <param name="path">Path to the plugin directory.</param>
    /// <param name="filter">File search pattern.</param>
    public InternalTypeDiscoverer(string path, string filter)
    {
      _path = path;
      _filter = filter;

      // The probe domain shares the host's base and private bin paths, so plug-ins resolve the
      // same dependencies as the host.
      var setup = new AppDomainSetup
        {
          ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
          PrivateBinPath = AppDomain.CurrentDomain.RelativeSearchPath
        };
      _probeDomain = AppDomain.CreateDomain(typeof(T).Name + " Probe Domain", null, setup);
    }

    /// <summary>
    /// Determines which assemblies include the provided type.
    /// </summary>
    private void DoCrossDomainCall()
    {
      var types = new List<string>();
      Log.Write.Debug("Searching for implementations of type '{0}' in '{1}'.", typeof(T).Name, _path);

      foreach (var file in AlphaIO.Directory.GetFiles(_path, _filter, SearchOption.TopDirectoryOnly))
      {
        try
        {
          // Loading inside the probe domain means these assemblies are released when that domain
          // unloads.
          var assembly = System.Reflection.Assembly.LoadFrom(file);
          // Assemblies that reference an assembly named "Continua" are skipped entirely.
          bool isAssemblyInUse = assembly.GetReferencedAssemblies().ToList().Select(x => x.Name).Contains("Continua");

          if (isAssemblyInUse)
            continue;

          int count = 0;
          foreach (var classType in assembly.GetExportedTypes())
          {
            // Only public concrete classes assignable to T are kept. Interfaces, abstract classes
            // and non-exported types are excluded.
            if ((typeof(T).IsAssignableFrom(classType)) && (classType.IsClass) && (!classType.IsAbstract))
            {
              count++;
              types.Add(classType.AssemblyQualifiedName);
              Log.Write.Debug(" - Found: " + classType.AssemblyQualifiedName);
            }
          }
          Log.Write.Debug(" --- Found {0} implementations in '{1}'.", count, file);
        }
        catch (Exception ex)
        {
          Log.Write.Debug(" --- Could not load '{0}'. {1}", file, ex.ToString());
        }
      }

      // This runs inside the probe domain, so the result is stored in that domain's data, where
      // GetTypeNames reads it back.
      AppDomain.CurrentDomain.SetData("TypeNames", types.ToArray());
    }

    /// <summary>
    /// Gets a list of types that are discovered within the configured path for configured string filter pattern
    /// </summary>
    public string[] GetTypeNames()
    {
      // The callback executes in the probe domain, not in the caller's domain.
      _probeDomain.DoCallBack(DoCrossDomainCall);
      return _probeDomain.GetData("TypeNames") as string[];
    }

    #region IDisposable Members

    public void Dispose()
    {
      // Dispose can be called repeatedly. After the first unload the field is null and later calls
      // do nothing.
      if (_probeDomain == null) return;
      AppDomain.Unload(_probeDomain);
      _probeDomain = null;
    }

    #endregion
  }

}
