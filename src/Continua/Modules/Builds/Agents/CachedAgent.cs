/*
 * Holds an in-memory snapshot of a RegisteredAgent's details, plus per-stage availability state
 * and a priority. The constructor and Refresh both fill it through Load, and Status is
 * recalculated from these fields by AgentHelper.CollectStatusFlags on every read. Availability
 * messages build up, each prefixed with the hostname, until they are cleared explicitly or by
 * Refresh. SetLicensed overwrites the Licensed value that Load copied.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Common.Agents;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    ///     Cached copy of a registered agent's details.
    /// </summary>
    public class CachedAgent : IAgentInfo, IAgentStatusInfo
    {
        public CachedAgent(RegisteredAgent registeredAgent)
        {
            // Both lists must exist before Load runs, because Load adds each condition to
            // Conditions.
            AvailabilityMessages = new List<string>();
            Conditions = new List<Expression>();
            Load(registeredAgent);
        }

        private void Load(RegisteredAgent registeredAgent)
        {
            Id = registeredAgent.Id;
            Archived = registeredAgent.Archived;
            Address = registeredAgent.Address;
            Hostname = registeredAgent.Hostname;
            Version = registeredAgent.Version;
            Port = registeredAgent.Port;
            foreach (var condition in registeredAgent.Conditions)
            {
                // The cache holds the results of condition.Copy() rather than the registered
                // agent's own expression objects.
                Conditions.Add(condition.Copy());
            }
            LastActive = registeredAgent.LastActive;
            // Authorized is true whenever any Authorization object is attached, whatever its user
            // or date.
            Authorized = registeredAgent.Authorization != null;
            ForceSSH = registeredAgent.ForceSSH;
            ConditionsEnabled = registeredAgent.ConditionsEnabled;
            Licensed = registeredAgent.Licensed;
            PropertiesCollected = registeredAgent.PropertiesCollected;
            FaultsCount = registeredAgent.Faults.Count;
            UNCAvailable = registeredAgent.UNCAvailable;
            SSHAvailable = registeredAgent.SSHAvailable;
            ConcurrentStageLimit = registeredAgent.ConcurrentStageLimit;
            AvailableForStage = registeredAgent.AvailableForStage;
        }

        public Guid Id { get; set; }

        public bool Archived { get; set; }
        public string Address { get; set; }
        public string Hostname { get; set; }
        public string Version { get; set; }
        public int Port { get; set; }
        public DateTime LastActive { get; set; }
        public bool Authorized { get; set; }
        public bool IsAuthorized => Authorized;

        public IList<Expression> Conditions { get; set; }

        public int FaultsCount { get; set; }

        #region Presentation fields - To display agent properties in grids

        public int ConcurrentStageLimit
        { get; set; }

        public bool UNCAvailable
        { get; set; }

        public bool SSHAvailable
        { get; set; }

        public bool ForceSSH
        { get; set; }

        public bool Licensed
        { get; set; }

        public bool ConditionsEnabled
        { get; set; }

        public bool PropertiesCollected
        { get; set; }

        /// <summary>
        /// This is computed afresh on each access, so Online can turn into Offline as time passes
        /// even though the cached fields stay the same.
        /// </summary>
        public AgentStatus Status => AgentHelper.CollectStatusFlags(this);

        #endregion

        public virtual bool IsLocal {
            get
            {
                // Address must equal "localhost" exactly, while Hostname is matched against the
                // machine name ignoring case.
                return Address == "localhost" || Hostname.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public override string ToString()
        {
            return "Agent: " + Hostname;
        }

        public string HostAndPort => $"{Hostname}:{Port}";

        #region Availability Fields

        public IList<string> AvailabilityMessages { get; set; }
        public bool AvailableForStage { get; set; }
        #endregion
        #region Priority / Ordering Fields
        public string Priority { get; set; }
        #endregion



        public void ClearAvailabilityMessages()
        {
            AvailabilityMessages.Clear();
        }

        /// <summary>
        /// Marks the agent unavailable for the stage. Previous messages are kept unless
        /// clearExistingMessages is true, so repeated calls append messages.
        /// </summary>
        public void SetToUnavailable(string message, bool clearExistingMessages = false)
        {
            if (clearExistingMessages)
                ClearAvailabilityMessages();
            AvailableForStage = false;
            AddAvailabilityMessage(message);
        }

        /// <summary>
        /// Works the same as the single-message overload but appends each message in order. An
        /// empty list still sets AvailableForStage to false.
        /// </summary>
        public void SetToUnavailable(IList<string> messages, bool clearExistingMessages = false)
        {
            if (clearExistingMessages)
                ClearAvailabilityMessages();
            AvailableForStage = false;
            foreach (var message in messages)
            {
                AddAvailabilityMessage(message);
            }
        }

        private void AddAvailabilityMessage(string message)
        {
            // For Hostname "build1" and message "offline" this stores "<b>build1</b>: offline".
            AvailabilityMessages.Add("<b>" + Hostname + "</b>: " + message);
        }

        /// <summary>
        /// This function updates the Licensed flag for this agent.
        /// </summary>
        public virtual bool SetLicensed(int numberOfLicences)
        {
            // A local agent is always licensed; any other agent needs more than one licence. With
            // 1 licence a remote agent is unlicensed, and with 2 it is licensed.
            Licensed = IsLocal || numberOfLicences > 1;
            return Licensed;
        }

        public void Refresh(RegisteredAgent registeredAgent)
        {
            // Load appends to both lists, so they are emptied first to avoid duplicate conditions.
            // AvailableForStage is then reloaded from the registered agent.
            AvailabilityMessages.Clear();
            Conditions.Clear();
            Load(registeredAgent);
        }
    }
}
