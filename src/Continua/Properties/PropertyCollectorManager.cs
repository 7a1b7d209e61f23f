/*
 * Reads, saves, deletes and reverts property collectors through the session's database, and seeds
 * the built-in collectors. Updates, deletes and reverts load the collector through
 * GetPropertyCollectorById, which throws for an unknown id, and each change is saved at once.
 * CreateDefaults gathers definitions from fixed plug-ins, the builds module and registered action
 * and repository plug-in types, then inserts the missing ones or refreshes untouched ones.
 * DefaultPlugIn records the server's version of a plug-in; RevertPropertyCollector restores it and
 * IsOverridden compares against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensibility;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Properties
{
    /// <summary>
    /// The property collectors on core_propertycollector.
    /// </summary>
    internal class PropertyCollectorManager : IPropertyCollectorManager
    {
        private readonly ISession _session;

        public PropertyCollectorManager(ISession session)
        {
            _session = session;
        }

        /// <summary>
        /// Without the server's collectors, only those that run on agents.
        /// </summary>
        public IList<PropertyCollector> GetPropertyCollectors(bool includeServerCollectors)
        {
            // Kept as a query, so the RunOn filter and the ordering become part of one database
            // query.
            var collectors = _session.Database.Query<PropertyCollector>(false);
            // Without the server's collectors, only those whose RunOn is Agent remain.
            if (!includeServerCollectors)
                collectors = collectors.Where(c => c.RunOn == PropertyCollectorRunOn.Agent);
            return collectors.OrderBy(c => c.Namespace).ToList();
        }

        public IPageableEnumeration<PropertyCollector> GetPropertyCollectors(Paging paging)
        {
            var collectors = _session.Database.Query<PropertyCollector>(false);
            if (!string.IsNullOrWhiteSpace(paging.Filter))
            {
                var filter = paging.Filter.ToLower();
                // Case-insensitive substring of the namespace, so "env" matches "Environment".
                collectors = collectors.Where(c => c.Namespace.ToLower().Contains(filter));
            }
            collectors = string.IsNullOrWhiteSpace(paging.Sort) ? collectors.OrderBy(c => c.Namespace) : collectors.OrderBy(paging.Sort);
            // The whole filtered and sorted list is loaded, and Paged then picks the page in
            // memory.
            return collectors.ToList().Paged(paging);
        }

        public PropertyCollector GetPropertyCollectorById(Guid id)
        {
            // Turns a null from Get into ResourceNotFoundException; every operation by id relies
            // on this.
            return _session.Database.Get<PropertyCollector>(id) ?? throw new ResourceNotFoundException("property collector", "id", id);
        }

        public PropertyCollector SavePropertyCollector(Guid id, string @namespace, PropertyCollectorRunOn runOn, PropertyCollectorPlugIn plugIn)
        {
            // Both checks run before any database work; a whitespace-only namespace is rejected
            // too.
            if (string.IsNullOrWhiteSpace(@namespace))
                throw new ValidationException("A property collector needs a namespace.");
            if (plugIn == null)
                throw new ValidationException("A property collector needs a plug-in.");

            PropertyCollector collector;
            // An empty id means a new collector. It gets a new comb id, takes its description from
            // the plug-in and is marked user-created. Its DefaultPlugIn stays null, so it cannot
            // be reverted and never shows as overridden.
            if (id == Guid.Empty)
            {
                collector = new PropertyCollector(ContinuaGuidGenerator.GenerateComb(), @namespace, plugIn.Description, plugIn, runOn) { UserCreated = true };
                _session.Database.Insert(collector);
            }
            else
            {
                // The description and DefaultPlugIn stay as they were, so a new plug-in on a
                // server-stored collector makes IsOverridden true.
                collector = GetPropertyCollectorById(id);
                collector.Namespace = @namespace;
                collector.RunOn = runOn;
                collector.PlugIn = plugIn;
            }
            _session.Database.SaveChanges();
            return collector;
        }

        public PropertyCollector DeletePropertyCollector(Guid id)
        {
            var collector = GetPropertyCollectorById(id);
            // The server's own collectors can be deleted too; CreateDefaults inserts a default one
            // again under the same id the next time it runs.
            _session.Database.Delete(collector);
            _session.Database.SaveChanges();
            return collector;
        }

        public PropertyCollector RevertPropertyCollector(Guid id)
        {
            var collector = GetPropertyCollectorById(id);
            // A collector a user made has no DefaultPlugIn, so it always lands here.
            if (collector.DefaultPlugIn == null)
                throw new ValidationException($"The property collector '{collector.Namespace}' has no default to revert to.");
            // Afterwards PlugInString equals DefaultPlugInString, so IsOverridden is false.
            collector.PlugIn = collector.DefaultPlugIn;
            _session.Database.SaveChanges();
            return collector;
        }

        /// <summary>
        /// The fixed collectors on each side they run on, the builds module's defaults and those of
        /// each registered action and repository plug-in, each id once: a missing one is inserted as
        /// the server's; a stored one stays as it is, unless its definition replaces a plug-in that
        /// is still the definition's original.
        /// </summary>
        public void CreateDefaults()
        {
            var fixedPlugIns = new NonEditablePropertyCollectorPlugin[] { new ServerFileTransportPlugIn(), new EnvironmentVariablesPlugIn(), new OperatingSystemPlugin(), new LocalDataFolderDetailsPlugin() };
            // Each fixed plug-in yields one definition per side it runs on, each with its own id
            // from UniqueCollectorId, so a plug-in that runs on both sides gives two. Action types
            // are included only when they are concrete and IRequireable. Activator.CreateInstance
            // builds action and repository plug-ins through their parameterless constructors.
            var definitions = fixedPlugIns
                .SelectMany(p => new[] { true, false }.Where(forAgent => forAgent ? p.RunOnAgent : p.RunOnServer).Select(forAgent =>
                    new PropertyCollectorDefinition(p.UniqueCollectorId(forAgent), p.Namespace, p.Description, p, forAgent ? PropertyCollectorRunOn.Agent : PropertyCollectorRunOn.Server)))
                .Concat(BuildsModulePropertyCollectorFactory.GetDefaults())
                .Concat(TypeRegistry<Action>.GetTypes().Where(t => !t.IsAbstract && typeof(IRequireable).IsAssignableFrom(t))
                    .SelectMany(t => ((IRequireable)Activator.CreateInstance(t)).GetDefaultCollectors()))
                .Concat(TypeRegistry<RepositoryPlugIn>.GetTypes().SelectMany(t => ((RepositoryPlugIn)Activator.CreateInstance(t)).GetDefaultCollectors()));
            // For a repeated id, the first definition wins in concatenation order: fixed plug-ins,
            // the builds module, actions, then repositories.
            foreach (var definition in definitions.GroupBy(d => d.Id).Select(g => g.First()))
            {
                var collector = _session.Database.Get<PropertyCollector>(definition.Id);
                // A new collector gets the definition's plug-in as its default too, so it starts
                // out not overridden and can be reverted.
                if (collector == null)
                    _session.Database.Insert(new PropertyCollector(definition.Id, definition.Namespace, definition.Description, definition.PlugIn, definition.RunOn) { DefaultPlugIn = definition.PlugIn });
                else if (definition.ReplaceExisting && collector.PlugInString == definition.OriginalPlugInString)
                    collector.PlugIn = collector.DefaultPlugIn = definition.PlugIn;
            }
            // One save covers every insert and replacement made in the loop.
            _session.Database.SaveChanges();
        }
    }
}
