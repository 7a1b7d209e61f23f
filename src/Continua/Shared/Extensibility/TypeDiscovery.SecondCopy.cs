/*
 * Keeps a per-T cache of plug-in types, filled by explicit registration and, while hasSearched is
 * false, by probing DLLs in the PlugIns folder under the application base directory. The probe
 * runs in a temporary AppDomain: InternalTypeDiscoverer loads each DLL there, collects
 * assembly-qualified names of matching classes and hands them back through AppDomain data, then
 * disposal unloads that domain. GetTypes resolves those names with Type.GetType, adds new types to
 * the shared list and sets the flag so later calls return the cached list. A separate map links
 * old type names to registered plug-in type names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Policy;
using Continua.Shared.Logging;

namespace Continua.Shared.Extensibility
{
    [Serializable]
    public static class TypeDiscovery<T>
    {
        /// <summary>
        /// Guards the directory probe in both GetTypes overloads; once true, they return _types
        /// without searching.
        /// </summary>
        private static bool hasSearched = true;
        private static object discoveryLock = new object();
        /// <summary>
        /// Shared by Register and both GetTypes overloads, each of which adds only types not
        /// already present.
        /// </summary>
        private static List<Type> _types = new List<Type>();
        private static Dictionary<string, string> _substitutes = new Dictionary<string, string>();

        public static void Register<TPlugIn>() where TPlugIn : T
        {
            Log.Write.Debug("Registering concrete type '{0}' as a '{1}'.", typeof(TPlugIn).Name, typeof(T).Name);
            Type plugInType = typeof(TPlugIn);
            // Non-public types are rejected with ArgumentException before anything is added.
            if (!plugInType.IsPublic)
            {
                throw new ArgumentException("Plugin types must be public.");
            }

            if (!_types.Contains(plugInType))
            {
                _types.Add(plugInType);
            }
        }

        public static void RegisterTypeSubstitute<TPlugIn>(string oldTypeName) where TPlugIn : T
        {
            // The first registration for an old name wins; later ones for the same name are
            // ignored.
            if (!_substitutes.ContainsKey(oldTypeName))
            {
                // Stores the short type name, not the assembly-qualified one.
                _substitutes.Add(oldTypeName, typeof(TPlugIn).Name);
            }
        }

        public static Dictionary<string, string> TypeSubstitutes
        {
            get { return _substitutes; }
        }

        public static IEnumerable<Type> GetTypes()
        {
            if (!hasSearched)
            {
                lock (discoveryLock)
                {
                    foreach (string typeName in GetTypeNames())
                    {
                        try
                        {
                            Type foundType = Type.GetType(typeName);
                            if (!_types.Contains(foundType))
                            {
                                _types.Add(foundType);
                            }
                        }
                        catch (TypeLoadException e)
                        {
                            // A name that cannot be loaded is logged and skipped, so the remaining
                            // names are still resolved.
                            Log.Write.Warning("Type Detection", string.Format(CultureInfo.CurrentCulture, "Could not load type '{0}': {1}", typeName, e.Message));
                        }
                    }

                    hasSearched = true;
                }
            }

            return _types;
        }

        public static IEnumerable<Type> GetTypes(Type _base)
        {
            if (!hasSearched)
            {
                lock (discoveryLock)
                {
                    foreach (string typeName in GetTypeNames())
                    {
                        try
                        {
                            Type foundType = Type.GetType(typeName);
                            // Only strict subclasses of _base are added; _base itself and types
                            // that only implement an interface are not.
                            if (foundType.IsSubclassOf(_base) && !_types.Contains(foundType))
                            {
                                _types.Add(foundType);
                            }
                        }
                        catch (TypeLoadException e)
                        {
                            Log.Write.Warning("Type Detection", string.Format(CultureInfo.CurrentCulture, "Could not load type '{0}': {1}", typeName, e.Message));
                        }
                    }

                    hasSearched = true;
                }
            }

            return _types;
        }

        private static IEnumerable<string> GetTypeNames()
        {
            // With no PlugIns folder an empty sequence is returned and no probe domain is created.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlugIns");
            if (!Directory.Exists(path))
            {
                return new string[0];
            }

            using (InternalTypeDiscoverer<T> discoverer = new InternalTypeDiscoverer<T>(path, "*.dll"))
            {
                var typeNames = discoverer.GetTypeNames();
                // The names come back as a plain array, so they stay usable after the using block
                // unloads the probe domain.
                return typeNames;
            }
        }
    }

    /// <summary>
    /// Marked Serializable so the instance can be carried into the probe domain when DoCallBack
    /// invokes its instance method there.
    /// </summary>
    [Serializable]
    internal class InternalTypeDiscoverer<T> : IDisposable
    {
        private string _path;
        private string _filter;
        private AppDomain _probeDomain;

        public InternalTypeDiscoverer(string path, string filter)
        {
            _path = path;
            _filter = filter;
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.PrivateBinPath = AppDomain.CurrentDomain.RelativeSearchPath;
            // The probe domain shares the current domain's base directory and private bin path, so
            // it probes assemblies from the same locations.
            _probeDomain = AppDomain.CreateDomain(typeof(T).Name + " Probe Domain", null, setup);
        }

        /// <summary>
        /// Runs inside the probe domain, so AppDomain.CurrentDomain here is the probe domain and
        /// the assemblies loaded here stay out of the calling domain.
        /// </summary>
        private void DoCrossDomainCall()
        {
            List<string> typeNames = new List<string>();
            Log.Write.Debug("Searching for implementations of type '{0}' in '{1}'.", typeof(T).Name, _path);
            foreach (string file in Directory.GetFiles(_path, _filter, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var loaded = System.Reflection.Assembly.LoadFile(file);

                    int found = 0;
                    foreach (Type type in loaded.GetExportedTypes())
                    {
                        // Keeps public, non-abstract classes assignable to T.
                        if (typeof(T).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                        {
                            found++;
                            typeNames.Add(type.AssemblyQualifiedName);
                            Log.Write.Debug(" - Found: " + type.AssemblyQualifiedName);
                        }
                    }
                    Log.Write.Debug(" --- Found {0} implementations in '{1}'.", found, file);

                }
                catch (Exception e)
                {
                    // A DLL that fails to load or list its types is logged and skipped.
                    Log.Write.Debug(" --- Could not load '{0}'. {1}", file, e.ToString());
                }
            }
            AppDomain.CurrentDomain.SetData("TypeNames", typeNames.ToArray());
        }

        public string[] GetTypeNames()
        {
            // DoCallBack must run first, because it stores the TypeNames data read on the next
            // line.
            _probeDomain.DoCallBack(DoCrossDomainCall);
            return _probeDomain.GetData("TypeNames") as string[];
        }

        public void Dispose()
        {
            if (_probeDomain != null)
            {
                AppDomain.Unload(_probeDomain);
                _probeDomain = null;
            }
        }
    }
}
