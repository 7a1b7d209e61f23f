/*
 * Scans an AgentExtensions folder under the base path for DLLs, loads each one and has the first
 * exported concrete IAgentExtension class in it register with one shared load context. LoadAddins
 * then reads the context's map of concrete type names to abstract types and registers each valid
 * pair with the matching TypeRegistry generic by reflection. A failure to load one assembly is
 * logged and the scan moves on to the next.
 */
using Continua.API.Agent;
using Continua.API.PlugIns;
using Continua.Shared.Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Agent
{
    public class AgentExtensionLoader
    {
        private readonly string _basePath;
        private readonly ISimpleLogger _log;

        public AgentExtensionLoader(ISimpleLogger log, string basePath)
        {
            _basePath = basePath;
            _log = log;
        }

        public void LoadAddins()
        {
            // A missing base folder means nothing is registered and no error is raised.
            if (!Directory.Exists(_basePath)) { return; }

            var exts = ProbeAgentExtensions();

            if (exts != null)
            {
                var rType = typeof(TypeRegistry<>);

                foreach (var k in exts)
                {
                    var abstractType = k.Value;
                    var concreteType = Type.GetType(k.Key);

                    // IsSubclassOf is true only for a strict base-class relationship, so a pair
                    // whose abstract side is an interface, or the same type, is skipped.
                    if (concreteType.IsSubclassOf(abstractType))
                    {
                        // Closes TypeRegistry<> over the abstract type and invokes its public
                        // static RegisterPluginType with the concrete type, so the target is null.
                        rType.MakeGenericType(new Type[] { abstractType }).GetMethod("RegisterPluginType", BindingFlags.Static | BindingFlags.Public).Invoke(null, BindingFlags.Static | BindingFlags.Public, null, new[] { concreteType }, null);
                    }
                }
            }
        }

        Dictionary<string, Type> ProbeAgentExtensions()
        {
            IAgentExtensionLoadContext ctx = new AgentExtensionLoadContext(_log);

            var assemblies = new List<string>();

            var extensionFolder = Path.Combine(_basePath, "AgentExtensions");
            if (Directory.Exists(extensionFolder))
                assemblies.AddRange(Directory.GetFiles(extensionFolder, "*.dll", System.IO.SearchOption.TopDirectoryOnly));

            foreach (var a in assemblies)
            {
                try
                {
                    _log.Debug("Agent Extension Loader", " --- Loading Assembly '{0}'.", a);

                    // Only the first matching type per assembly is used. Load or type-listing
                    // exceptions reach the outer catch and are logged at debug level.
                    var extensionType = Assembly.LoadFrom(a)
                                                .GetExportedTypes()
                                                .Where(t => typeof(IAgentExtension).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                                                .FirstOrDefault();

                    if (extensionType == null)
                    {
                        continue;
                    }
                                            
                    _log.Debug($"Agent Extension Loader", $" - Found Extension : " + extensionType.AssemblyQualifiedName);

                    if ((Activator.CreateInstance(extensionType) is IAgentExtension e))
                    {
                        // A throwing Register is logged as an error without stopping the remaining
                        // assemblies.
                        try
                        {
                            e.Register(ctx);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Extensions", ex.Message);
                        }

                    }

                }
                catch (Exception e)
                {
                    _log.Debug("Agent Extension Loader", " --- Could not load '{0}'. {1}", a, e.ToString());
                }
            }

            // The private context interface exposes the name-to-type map, whose keys LoadAddins
            // resolves with Type.GetType.
            var bleh = (ctx as IAgentExtensionLoadContextPrivate).GetTypes();

            return bleh;
        }
    }
}
