/*
 * Keeps the build agents of one session's database: their registration when agents call in,
 * authorisation, stage limits, conditions and deletion, plus the agent properties that collectors
 * report or users set, and the evaluation of stage requirements and agent conditions against an
 * agent. Most changes end in AgentChanged, which starts a compatibility cache update for the agent
 * and publishes an AgentUpdatedMessage; property changes also invalidate the agent descriptor
 * cache, both the "hostname:port" entry and the whole cache. Work that talks to an agent, such as
 * sending keys or requesting property collection, runs on background tasks. Licensing is not
 * stored but worked out again by SetLicensed each time agents are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Properties;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Stepping.Expressions;
using Continua.Stepping.Variables.Descriptors;
using SharedCommon = Continua.Shared;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// The registered agents of one session: the builds_agent rows, their properties and
    /// conditions, and the check of a stage's requirements against an agent's properties.
    /// </summary>
    internal class ServerAgentManager : IServerAgentManager
    {
        /// <summary>
        /// Source name given to every log entry written here.
        /// </summary>
        private const string LogName = "Agent Manager";
        /// <summary>
        /// Namespace of the collected properties that IsTrue reads to set UNCAvailable,
        /// SSHAvailable and ForceSSH on the agent.
        /// </summary>
        private const string FileTransportNamespace = "ServerFileTransport";

        /// <summary>
        /// Every read and write here goes through this session's database, except
        /// RequestPropertyCollection, which opens its own session from _sessionFactory.
        /// </summary>
        private readonly ISession _session;
        private readonly IBuildController _buildController;
        private readonly IServerAgentController _agentController;
        private readonly IServerAgentCompatibilityCache _compatibilityCache;
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        private readonly IMessageBroker _messaging;
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;

        public ServerAgentManager(ISession session, ISessionFactory sessionFactory, IBuildController buildController, IServerAgentController agentController,
            IServerAgentCompatibilityCache compatibilityCache, IAgentDescriptorCache agentDescriptorCache, IMessageBroker messaging, ILogger log)
        {
            _session = session;
            _sessionFactory = sessionFactory;
            _buildController = buildController;
            _agentController = agentController;
            _compatibilityCache = compatibilityCache;
            _agentDescriptorCache = agentDescriptorCache;
            _messaging = messaging;
            _log = log;
        }

        #region Agents

        public int GetAgentPropertyIntegerValue(Guid registeredAgentId, string @namespace, string name, int defaultValue = 0) => throw new NotSupportedException();

        public string GetRegisteredAgentHostName(Guid registeredAgentId)
        {
            // Passes false, so an unknown id gives null rather than ResourceNotFoundException.
            return GetRegisteredAgentById(registeredAgentId, false)?.Hostname;
        }

        /// <summary>
        /// Example: entries [Authorized | Online, Offline] select an agent whose status is
        /// Authorized | Online | PropertiesCollected through the first entry, since extra flags do
        /// not matter.
        /// </summary>
        public IList<RegisteredAgent> GetRegisteredAgentsWithStatus(AgentStatus[] agentStatusFlags)
        {
            // An agent is selected when it has every flag of one of the entries; no entries select
            // every agent.
            return GetRegisteredAgents()
                .Where(a => agentStatusFlags == null || agentStatusFlags.Length == 0 || agentStatusFlags.Any(f => (a.Status & f) == f))
                .ToList();
        }

        public IList<CachedAgent> GetCachedAgents()
        {
            // Read once, so every agent in the list is licensed against the same total.
            var totalLicences = _buildController.TotalBuildLicences;
            // ToList loads the rows first, so each CachedAgent is built in memory over a loaded
            // agent rather than inside the query.
            return QueryAgents().ToList().Select(a =>
            {
                var cachedAgent = new CachedAgent(a);
                cachedAgent.SetLicensed(totalLicences);
                return cachedAgent;
            }).ToList();
        }

        public void ResetRegisteredAgentsPropertyHash() => throw new NotSupportedException();

        public void AuthorizeAll(AgentStatus[] agentStatusFlags)
        {
            // Only agents that would change are passed on; Authorize would otherwise still publish
            // a change for an agent it leaves as it is.
            foreach (var agent in GetRegisteredAgentsWithStatus(agentStatusFlags).Where(a => !a.IsAuthorized))
                Authorize(agent);
        }

        public void DeauthorizeAll(AgentStatus[] agentStatusFlags)
        {
            foreach (var agent in GetRegisteredAgentsWithStatus(agentStatusFlags).Where(a => a.IsAuthorized))
                Deauthorize(agent);
        }

        /// <summary>
        /// An agent that already has an Authorization is neither changed nor saved, but
        /// AgentChanged still runs, so the compatibility cache and subscribers hear of the call
        /// either way.
        /// </summary>
        public void Authorize(RegisteredAgent agent)
        {
            if (agent.Authorization == null)
            {
                // The system user of a background session is not a stored user.
                var user = _session.CurrentUser;
                // With no stored user, the Authorization is recorded with a null user.
                agent.Authorization = new Authorization(user != null && _session.Database.Contains(user) ? user : null);
                _session.Database.SaveChanges();
                // With no principal, the user name argument is null and the message is logged with
                // an empty name.
                _log.Information(LogName, "Agent '{0}' has been authorised by '{1}'", agent.Hostname, _session.Principal?.UserName);
            }
            AgentChanged(agent);
        }

        public void Deauthorize(RegisteredAgent agent)
        {
            // The Authorization is its own row. The agent's reference is cleared and the row
            // deleted, and both go out in one SaveChanges.
            var authorization = agent.Authorization;
            if (authorization != null)
            {
                agent.Authorization = null;
                _session.Database.Delete(authorization);
                _session.Database.SaveChanges();
                _log.Information(LogName, "Agent '{0}' has been deauthorised by '{1}'", agent.Hostname, _session.Principal?.UserName);
            }
            AgentChanged(agent);
        }

        public RegisteredAgent GetRegisteredAgentByHostname(string hostname, int port)
        {
            // A null hostname is compared as an empty string. Both sides are lowered, so
            // "Build-01" finds "build-01", but the port must match exactly; no match gives null,
            // which SetLicensed passes through.
            var name = (hostname ?? string.Empty).ToLower();
            return SetLicensed(_session.Database.Query<RegisteredAgent>(false).FirstOrDefault(a => a.Hostname.ToLower() == name && a.Port == port));
        }

        public RegisteredAgent GetRegisteredAgentById(Guid registeredAgentId, bool throwIfMissing = true)
        {
            // With the default throwIfMissing of true, an unknown id throws; otherwise null is
            // returned.
            var agent = _session.Database.Get<RegisteredAgent>(registeredAgentId);
            if (agent == null && throwIfMissing)
                throw new ResourceNotFoundException("agent", "id", registeredAgentId);
            return SetLicensed(agent);
        }

        public IEnumerable<RegisteredAgent> GetRegisteredAvailableAgents()
        {
            // Available as the agent controller selects agents: authorised, online and with its
            // properties collected.
            return GetRegisteredAgents().Where(a =>
            {
                var status = a.Status;
                // All three flags are needed; an agent that is online and authorised but still
                // without its properties is not available.
                return status.HasFlag(AgentStatus.Authorized) && status.HasFlag(AgentStatus.Online) && status.HasFlag(AgentStatus.PropertiesCollected);
            }).ToList();
        }

        /// <summary>
        /// The filter is trimmed and matched case-insensitively as a substring of the hostname or
        /// the address, so " BUILD " finds "build-01.local". Sorting happens in the query, and
        /// licensing is set on the loaded list.
        /// </summary>
        public IEnumerable<RegisteredAgent> GetRegisteredAgents(string filter = null)
        {
            var agents = QueryAgents();
            if (!string.IsNullOrWhiteSpace(filter))
            {
                var text = filter.Trim().ToLower();
                agents = agents.Where(a => a.Hostname.ToLower().Contains(text) || a.Address.ToLower().Contains(text));
            }
            return agents.OrderBy(a => a.Hostname).ToList().Select(SetLicensed).ToList();
        }

        public int GetRegisteredAvailableAgentCount()
        {
            // Loads the available agents and counts them in memory.
            return GetRegisteredAvailableAgents().Count();
        }

        /// <summary>
        /// Agents are matched by hostname alone, case-insensitively, so an agent calling in again
        /// on another port updates the same row. A first registration counts as coming online, so
        /// keys are sent and a change is published. A known agent that is online, on the same
        /// version and holding its properties only has its address, port, version and LastActive
        /// saved, with no message.
        /// </summary>
        public Guid Register(string address, string hostname, int port, string version, bool propertiesCollected, string collectorsHash)
        {
            var name = hostname.ToLower();
            var agent = _session.Database.Query<RegisteredAgent>(false).FirstOrDefault(a => a.Hostname.ToLower() == name);
            var isNew = agent == null;
            // The status is read before any field is changed, so it reflects the agent's state
            // from before this call.
            var wasOffline = isNew || agent.Status.HasFlag(AgentStatus.Offline);
            // Compared here because Version is overwritten below.
            var versionChanged = !isNew && agent.Version != version;

            if (isNew)
            {
                // A new agent starts with one concurrent stage and its conditions enabled.
                agent = new RegisteredAgent
                {
                    Hostname = hostname,
                    ConcurrentStageLimit = 1,
                    ConditionsEnabled = true
                };
            }

            // A call over the named pipe has no remote address: it comes from this machine.
            agent.Address = string.IsNullOrEmpty(address) ? "localhost" : address;
            agent.Port = port;
            agent.Version = version;
            agent.LastActive = DateTime.UtcNow;
            // The agent reports whether it holds its properties; it loses them when it restarts.
            agent.PropertiesCollected = agent.PropertiesCollected && propertiesCollected;
            if (isNew)
            {
                _session.Database.Insert(agent);
                _log.Information(LogName, "New agent '{0}' on port {1} has registered with the server", hostname, port);
            }
            // Saved before the background work starts, so the session opened by
            // RequestPropertyCollection can load the row by its id.
            _session.Database.SaveChanges();

            if (wasOffline || versionChanged)
            {
                // The agent encrypts what it sends with the server's keys; it is sent them when it
                // comes online.
                var registeredAgent = agent;
                // Not awaited; the call returns without waiting for the keys to be sent.
                Task.Run(() => _agentController.SendKeysToAgent(registeredAgent));
                AgentChanged(agent);
            }

            // Collection is requested only for authorised agents, and then only when their
            // properties are missing or the agent has just come online or changed version.
            if (agent.IsAuthorized && (!agent.PropertiesCollected || wasOffline || versionChanged))
            {
                // Passes the agent's collectors hash, so the collectors are only sent when the
                // server's set differs.
                RequestPropertyCollection(agent, collectorsHash);
            }

            return agent.Id;
        }

        public void UpdateAgentConditions(Guid agentId, List<Expression> conditions, bool conditionsEnabled)
        {
            // Throws ResourceNotFoundException for an unknown id before anything is changed.
            var agent = GetRegisteredAgentById(agentId);
            // The conditions are replaced as a whole; a null list leaves the agent with none.
            agent.Conditions.Clear();
            foreach (var condition in conditions ?? new List<Expression>())
                agent.Conditions.Add(condition);
            agent.ConditionsEnabled = conditionsEnabled;
            _session.Database.SaveChanges();
            AgentChanged(agent);
        }

        public void UpdateConditionsAvailability(Guid agentId, bool enabled)
        {
            var agent = GetRegisteredAgentById(agentId);
            agent.ConditionsEnabled = enabled;
            _session.Database.SaveChanges();
            AgentChanged(agent);
        }

        public void UpdateConcurrentStageLimit(Guid agentId, int limit)
        {
            // Checked before the agent is loaded, so a bad limit for an unknown agent gives a
            // ValidationException, not a not-found error.
            if (limit < 1)
                throw new ValidationException("The concurrent stage limit of an agent must be at least 1");

            var agent = GetRegisteredAgentById(agentId);
            agent.ConcurrentStageLimit = limit;
            _session.Database.SaveChanges();
            AgentChanged(agent);
        }

        public void Delete(Guid agentId)
        {
            // An unknown id returns silently.
            var agent = GetRegisteredAgentById(agentId, false);
            if (agent == null)
                return;

            // The agent's properties and quotas are deleted with it, and all deletions go out in
            // one SaveChanges.
            foreach (var property in _session.Database.Query<AgentProperty>(false).Where(p => p.AgentId == agentId).ToList())
                _session.Database.Delete(property);
            // Shared resource quotas point at the agent; stages keep its name once it is gone.
            foreach (var quota in _session.Database.Query<SharedResources.SharedResourceItemQuota>(false).Where(q => q.AgentId == agentId).ToList())
                _session.Database.Delete(quota);
            _session.Database.Delete(agent);
            _session.Database.SaveChanges();

            // The deleted entity is still in memory and gives the hostname and port of the cache
            // key. RemoveAgent is used instead of AgentChanged, since there is no agent left to
            // reassess.
            _agentDescriptorCache.Invalidate($"{agent.Hostname}:{agent.Port}");
            _compatibilityCache.RemoveAgent(agentId);
            _messaging.Publish(new AgentUpdatedMessage(agentId));
            _log.Information(LogName, "Agent '{0}' has been deleted by '{1}'", agent.Hostname, _session.Principal?.UserName);
        }

        #endregion

        #region Properties

        public IList<string> GetAgentPropertyNamespaces()
        {
            // Distinct namespaces across the properties of all agents.
            return _session.Database.Query<AgentProperty>().Select(p => p.Namespace).Distinct().ToList();
        }

        public int GetAgentPropertyCount(Guid registeredAgentId)
        {
            return _session.Database.Query<AgentProperty>().Count(p => p.AgentId == registeredAgentId);
        }

        public IEnumerable<AgentProperty> GetAgentProperties(Guid registeredAgentId)
        {
            // Ordered by namespace, then name.
            return _session.Database.Query<AgentProperty>(false).Where(p => p.AgentId == registeredAgentId)
                .OrderBy(p => p.Namespace).ThenBy(p => p.Name).ToList();
        }

        public IEnumerable<AgentProperty> GetUserSuppliedAgentProperties(Guid registeredAgentId) => throw new NotSupportedException();

        public string GetAgentPropertyValue(Guid registeredAgentId, string @namespace, string name) => throw new NotSupportedException();

        public void RefreshAgentProperties(Guid agentId)
        {
            var agent = GetRegisteredAgentById(agentId);
            // Clearing PropertiesCollected takes the agent out of GetRegisteredAvailableAgents
            // until ProcessCollectedProperties runs again.
            agent.PropertiesCollected = false;
            _session.Database.SaveChanges();
            // With null as the agent's hash, the collectors go with the request whenever the
            // server's hash is not null.
            RequestPropertyCollection(agent, null);
        }

        public AgentProperty UnsetProperty(Guid agentId, Guid propertyId)
        {
            var property = _session.Database.Get<AgentProperty>(propertyId);
            // A property of another agent gives the same not-found error as a missing id.
            if (property == null || property.AgentId != agentId)
                throw new ResourceNotFoundException("agent property", "id", propertyId);

            // Example: a collected property holding "8" that the user overrode with "16" goes back
            // to "8" and loses IsUserCreated, so the next collection overwrites it again.
            if (property.CollectorId == null && property.DefaultOrCollectedValue == null)
            {
                // A property the user made has nothing to fall back to.
                _session.Database.Delete(property);
            }
            else
            {
                // A collector's property with a null collected value ends as an empty string.
                property.Value = property.DefaultOrCollectedValue ?? string.Empty;
                property.IsUserCreated = false;
            }
            _session.Database.SaveChanges();
            PropertiesChanged(agentId);
            // Returned even when deleted, as the object that was removed.
            return property;
        }

        public AgentProperty GetAgentProperty(Guid propertyId)
        {
            return _session.Database.Get<AgentProperty>(propertyId) ?? throw new ResourceNotFoundException("agent property", "id", propertyId);
        }

        public AgentProperty SetOrUpdateProperty(Guid agentId, AgentProperty agentProperty)
        {
            // Only checks that the agent exists; it throws otherwise.
            GetRegisteredAgentById(agentId);
            if (string.IsNullOrWhiteSpace(agentProperty.Namespace) || string.IsNullOrWhiteSpace(agentProperty.Name))
                throw new ValidationException("An agent property needs a namespace and a name");

            // Matched by id first, then by namespace and name among this agent's properties,
            // case-insensitively.
            var existing = agentProperty.Id != Guid.Empty ? _session.Database.Get<AgentProperty>(agentProperty.Id) : null;
            existing = existing ?? FindProperty(GetAgentProperties(agentId), agentProperty.Namespace, agentProperty.Name);
            if (existing?.ReadOnly == true)
                throw new ValidationException($"Agent property '{existing.Namespace}.{existing.Name}' is read only");

            var isNew = existing == null;
            if (isNew)
            {
                // ElementType and Description are taken from the input only for a new property; an
                // existing one only gets a new value.
                existing = new AgentProperty(agentId)
                {
                    Namespace = agentProperty.Namespace,
                    Name = agentProperty.Name,
                    ElementType = agentProperty.ElementType,
                    Description = agentProperty.Description
                };
            }
            existing.Value = agentProperty.Value ?? string.Empty;
            // Marking it user-created keeps the value when the property is collected again.
            existing.IsUserCreated = true;
            if (isNew)
                _session.Database.Insert(existing);
            _session.Database.SaveChanges();
            PropertiesChanged(agentId);
            return existing;
        }

        /// <summary>
        /// The dictionary is keyed by collector id. A property is matched by namespace and name
        /// whatever collector owns it, so one reported by two collectors ends with the later
        /// collector's id. The existing list is kept in step with inserts and deletes, so later
        /// collectors see them and IsTrue reads the final state. Only properties of collectors in
        /// the dictionary can go stale; the others keep their properties.
        /// </summary>
        public void ProcessCollectedProperties(Guid agentId, Dictionary<Guid, List<SharedCommon.PropertyCollectors.DTO.PropertyDTO>> collectedProperties, string agentVersion)
        {
            var agent = GetRegisteredAgentById(agentId);
            var existing = GetAgentProperties(agentId).ToList();

            foreach (var collector in collectedProperties)
            {
                var collected = collector.Value ?? new List<SharedCommon.PropertyCollectors.DTO.PropertyDTO>();
                foreach (var dto in collected)
                {
                    var property = FindProperty(existing, dto.Namespace, dto.PropertyName);
                    var isNew = property == null;
                    if (isNew)
                        property = new AgentProperty(agentId) { Namespace = dto.Namespace, Name = dto.PropertyName };
                    // A value the user set stays; the collected one is kept beside it.
                    if (!property.IsUserCreated)
                        property.Value = dto.Value ?? string.Empty;
                    // The raw value is kept here, null included; UnsetProperty falls back to it.
                    property.DefaultOrCollectedValue = dto.Value;
                    property.CollectorId = collector.Key;
                    property.ElementType = dto.PropertyType;
                    property.ReadOnly = dto.ReadOnly;
                    // A null description keeps the old one.
                    property.Description = dto.Description ?? property.Description;
                    if (isNew)
                    {
                        _session.Database.Insert(property);
                        existing.Add(property);
                    }
                }

                // Properties the collector no longer reports are dropped, unless the user set them.
                foreach (var stale in existing.Where(p => p.CollectorId == collector.Key && !p.IsUserCreated
                                                          && FindDto(collected, p.Namespace, p.Name) == null).ToList())
                {
                    _session.Database.Delete(stale);
                    existing.Remove(stale);
                }
            }

            // Only this method sets PropertiesCollected to true.
            agent.PropertiesCollected = true;
            agent.LastActive = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(agentVersion))
                agent.Version = agentVersion;
            // Example: ServerFileTransport.UNCAvailable holding "True" or "true" gives true; "yes"
            // or a missing property gives false.
            agent.UNCAvailable = IsTrue(existing, "UNCAvailable");
            agent.SSHAvailable = IsTrue(existing, "SSHAvailable");
            agent.ForceSSH = IsTrue(existing, "ForceSSH");
            _session.Database.SaveChanges();

            _log.Debug(LogName, "Stored {0} properties from {1} collectors for agent '{2}'", existing.Count, collectedProperties.Count, agent.Hostname);
            // The agent's own entry and the whole descriptor cache are both invalidated, as in
            // PropertiesChanged.
            _agentDescriptorCache.Invalidate($"{agent.Hostname}:{agent.Port}");
            _agentDescriptorCache.Invalidate();
            AgentChanged(agent);
        }

        #endregion

        #region Requirements

        public bool CheckRequirements(CachedAgent agent, IEnumerable<SharedCommon.PropertyCollectors.DTO.PropertyDTO> agentPropertyDTOs,
            IEnumerable<Expression> requirements, string priorityExpression, Build build, out IList<string> messages, out string priorityValue)
        {
            // The descriptor is built from the build, the server's host, the agent's host and
            // port, and the property DTOs passed in rather than the stored properties.
            var serverInfo = _session.Resolve<IServerInfo>();
            var descriptor = RootDescriptorFactory.ForAgentRequirements(build, serverInfo.HostUrl, serverInfo.HostName, agent.Hostname, agent.Port,
                agentPropertyDTOs, _agentDescriptorCache, _session.Resolve<ISharedResourceLockManager>());
            var queryEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build.Variables), descriptor);
            var evaluator = new ExpressionEvaluator(queryEngine);

            messages = new List<string>();
            var met = true;
            // Every requirement and every agent condition is evaluated without stopping at the
            // first failure, so messages lists all of them.
            foreach (var requirement in requirements ?? Enumerable.Empty<Expression>())
            {
                var result = evaluator.Evaluate(requirement);
                if (!result.ConditionMet)
                {
                    met = false;
                    messages.Add("Requirement not met: " + result.FullMessage);
                }
            }

            // The agent's own conditions decide which stages it takes.
            if (agent.ConditionsEnabled)
            {
                foreach (var condition in agent.Conditions)
                {
                    var result = evaluator.Evaluate(condition);
                    if (!result.ConditionMet)
                    {
                        met = false;
                        messages.Add("Agent condition not met: " + result.FullMessage);
                    }
                }
            }

            // Stays null when something was not met, the expression is blank, or expansion fails
            // or yields null.
            priorityValue = null;
            if (met && !string.IsNullOrWhiteSpace(priorityExpression))
            {
                if (queryEngine.TryExpand(priorityExpression, out var priority, out var error))
                    priorityValue = priority?.GetValue()?.ToString();
                else
                    messages.Add($"Agent priority expression '{priorityExpression}' could not be evaluated: {error}");
            }

            return met;
        }

        /// <summary>
        /// Evaluates only the expressions passed in; the agent's own conditions are not added here.
        /// Example: with runtime false, a failing requirement whose left side holds "$Build.Number"
        /// gives IncompatibleButDynamic. With runtime true the result is only Compatible or
        /// Incompatible.
        /// </summary>
        public AgentCompatibility CheckConditionsOrRequirements(Descriptor descriptor, IEnumerable<Expression> requirements, VariableNamespace variables,
            out IList<string> messages, bool runtime = true)
        {
            var evaluator = new ExpressionEvaluator(new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(variables), descriptor));
            messages = new List<string>();
            var met = true;
            var dynamic = false;
            foreach (var requirement in requirements ?? Enumerable.Empty<Expression>())
            {
                // Outside a build, what refers to the build or its sources is only known when it runs.
                var isDynamic = !runtime && (IsDynamic(requirement.Left) || IsDynamic(requirement.Right));
                dynamic |= isDynamic;
                var result = evaluator.Evaluate(requirement);
                if (!result.ConditionMet)
                {
                    met = false;
                    messages.Add(result.FullMessage);
                }
            }

            if (met)
                return dynamic ? AgentCompatibility.CompatibleButDynamic : AgentCompatibility.Compatible;
            return dynamic ? AgentCompatibility.IncompatibleButDynamic : AgentCompatibility.Incompatible;
        }

        private static bool IsDynamic(string text)
        {
            // The prefixes count anywhere in the text and in any case, so "$build.x" is dynamic
            // too.
            return !string.IsNullOrEmpty(text) && new[] { "$Build.", "$Source.", "$Repository." }.Any(p => text.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        #endregion

        #region Helpers

        private IQueryable<RegisteredAgent> QueryAgents()
        {
            return _session.Database.Query<RegisteredAgent>(false);
        }

        /// <summary>
        /// Licences are not stored: a local agent always holds one, a remote agent needs more
        /// than one build licence.
        /// </summary>
        private RegisteredAgent SetLicensed(RegisteredAgent agent)
        {
            // Worked out again on each load by a CachedAgent built over the agent.
            if (agent != null)
                agent.Licensed = new CachedAgent(agent).SetLicensed(_buildController.TotalBuildLicences);
            return agent;
        }

        private static AgentProperty FindProperty(IEnumerable<AgentProperty> properties, string @namespace, string name)
        {
            // First match by namespace and name, both case-insensitive.
            return properties.FirstOrDefault(p => string.Equals(p.Namespace, @namespace, StringComparison.OrdinalIgnoreCase)
                                                  && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static SharedCommon.PropertyCollectors.DTO.PropertyDTO FindDto(IEnumerable<SharedCommon.PropertyCollectors.DTO.PropertyDTO> properties, string @namespace, string name)
        {
            return properties.FirstOrDefault(p => string.Equals(p.Namespace, @namespace, StringComparison.OrdinalIgnoreCase)
                                                  && string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsTrue(IEnumerable<AgentProperty> properties, string name)
        {
            // bool.TryParse ignores case and gives false for null, so a missing property counts as
            // false.
            return bool.TryParse(FindProperty(properties, FileTransportNamespace, name)?.Value, out var value) && value;
        }

        /// <summary>
        /// Asks the agent, in the background, to collect its properties with the server's
        /// collectors; they are sent along when the agent's set differs from the server's.
        /// </summary>
        private void RequestPropertyCollection(RegisteredAgent agent, string agentCollectorsHash)
        {
            // Only the id is captured; the background task loads the agent again in its own system
            // session rather than using _session.
            var agentId = agent.Id;
            Task.Run(() =>
            {
                try
                {
                    using (var session = _sessionFactory.CreateSessionAsSystem())
                    {
                        var registeredAgent = session.Database.Get<RegisteredAgent>(agentId);
                        var collectors = session.Resolve<IPropertyCollectorManager>().GetPropertyCollectors(false);
                        var hash = ServerAgentController.GetCollectorsHash(collectors);
                        // The collectors are sent only when the hashes differ; the server's hash
                        // is always sent.
                        _agentController.SendPropertyCollectorsToAgent(registeredAgent, hash == agentCollectorsHash ? null : collectors, hash);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged as warnings; the caller has already returned and
                    // never sees them.
                    _log.Warning(LogName, "Could not ask agent with id '{0}' to collect its properties: {1}", agentId, ex.Message);
                }
            });
        }

        private void PropertiesChanged(Guid agentId)
        {
            // Loads the agent again by id and throws if it no longer exists.
            var agent = GetRegisteredAgentById(agentId);
            _agentDescriptorCache.Invalidate($"{agent.Hostname}:{agent.Port}");
            _agentDescriptorCache.Invalidate();
            AgentChanged(agent);
        }

        private void AgentChanged(RegisteredAgent agent)
        {
            // Used by every change here except Delete, which removes the agent from the
            // compatibility cache instead.
            _compatibilityCache.BeginUpdateForAgent(agent.Id);
            _messaging.Publish(new AgentUpdatedMessage(agent.Id));
        }

        #endregion
    }
}
