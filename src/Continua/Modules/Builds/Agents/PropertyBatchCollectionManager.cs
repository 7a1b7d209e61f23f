/*
 * Assembles agent property collections that arrive in several batches, keyed by collection id in a
 * concurrent dictionary shared by all calls. The expected order is AddCollectedPropertiesBatch for
 * each batch, then CompletePropertyCollection, which removes the entry, checks the batch count and
 * passes the merged properties to IServerAgentManager.ProcessCollectedProperties.
 * CleanupOrphanedBatches discards entries whose latest batch is older than 20 minutes. Both entry
 * points look up the agent's registered hostname first and throw ContinuaException when it is
 * missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua;

namespace Continua.Modules.Builds.Agents
{
    internal class PropertyBatchCollectionManager : IPropertyBatchCollectionManager
    {
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;

        public PropertyBatchCollectionManager(ISessionFactory sessionFactory,
            ILogger log)
        {
            _sessionFactory = sessionFactory;
            _log = log;
        }

        /// <summary>
        /// Tracks a single collection in progress. Concurrent calls for the same collection can
        /// update one instance at the same time, so the counters and timestamp are changed through
        /// Interlocked.
        /// </summary>
        private class PropertyBatchCollector
        {
            private int _receivedBatches;
            private int _totalBatches;
            /// <summary>
            /// The time is stored as ticks so that Interlocked can read and write the 64-bit value
            /// as a single atomic operation.
            /// </summary>
            private long _receivedAtTicks;

            public ConcurrentDictionary<Guid, List<PropertyDTO>> Properties { get; } = 
                new ConcurrentDictionary<Guid, List<PropertyDTO>>();

            public PropertyBatchCollector(Guid agentId, Guid collectionId, int totalBatches, DateTime receivedAt)
            {
                AgentId = agentId;
                CollectionId = collectionId;
                _totalBatches = totalBatches;
                _receivedAtTicks = receivedAt.Ticks;
            }

            public Guid AgentId { get; set; }
            public Guid CollectionId { get; set; }

            public int ReceivedBatches => _receivedBatches;
            public int TotalBatches => _totalBatches;
            
            /// <summary>
            /// The rebuilt DateTime has Kind Unspecified. This does not affect comparisons with
            /// UtcNow, which compare ticks only.
            /// </summary>
            public DateTime ReceivedAt => new DateTime(System.Threading.Interlocked.Read(ref _receivedAtTicks));

            public void SetReceivedBatches(int value)
            {
                System.Threading.Interlocked.Exchange(ref _receivedBatches, value);
            }

            public void UpdateBatchReceived(int totalBatches, DateTime receivedAt)
            {
                System.Threading.Interlocked.Exchange(ref _totalBatches, totalBatches);
                System.Threading.Interlocked.Exchange(ref _receivedAtTicks, receivedAt.Ticks);
                // The count goes up once per call, not once per distinct batch number, so a batch
                // that is sent twice is counted twice. The total is overwritten with the latest
                // caller's value.
                System.Threading.Interlocked.Increment(ref _receivedBatches);
            }
        }

        private readonly ConcurrentDictionary<Guid, PropertyBatchCollector> 
            _batchedProperties = new ConcurrentDictionary<Guid, PropertyBatchCollector>();

        public void AddCollectedPropertiesBatch(Guid agentId, Guid collectionId, 
            Dictionary<Guid, List<PropertyDTO>> properties, int batchNumber, int totalBatches)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var agentManager = session.Resolve<IServerAgentManager>(requireTransaction: false);
                var agentHostName = agentManager.GetRegisteredAgentHostName(agentId);

                // An unregistered agent is rejected before anything is stored.
                if (string.IsNullOrEmpty(agentHostName))
                {
                    _log.Warning("Property Batch Collection", 
                        "Received property batch from unregistered agent {0}, collection {1}", 
                        agentId, collectionId);
                    throw new ContinuaException("Agent is not registered on the server");
                }

                try
                {
                    // Store the batch for this collection
                    var collector = _batchedProperties.AddOrUpdate(collectionId,
                        key => {
                            // The first batch of a collection creates the collector with a count
                            // of 1.
                            var newCollector = new PropertyBatchCollector(agentId, collectionId, totalBatches, DateTime.UtcNow);
                            newCollector.SetReceivedBatches(1);
                            return newCollector;
                        },
                        (key, existing) => {
                            // Each later batch refreshes the total and the timestamp and
                            // increments the count; batchNumber is used only for logging.
                            existing.UpdateBatchReceived(totalBatches, DateTime.UtcNow);
                            return existing;
                        });

                    // Merge the properties from this batch
                    foreach (var kvp in properties)
                    {
                        // Entries are merged by key, so a later batch that has the same Guid
                        // replaces the earlier list instead of adding to it.
                        collector.Properties[kvp.Key] = kvp.Value;
                    }

                    _log.Debug("Property Batch Collection", 
                        "Received property batch {0}/{1} for agent {2}, collection {3}", 
                        batchNumber, totalBatches, agentHostName, collectionId);
                }
                catch (Exception ex)
                {
                    _log.Error("Property Batch Collection", 
                        "Error receiving property batch for agent {0}, collection {1}: {2}", 
                        agentHostName, collectionId, ex.ToDetailedString());
                    // The exception is rethrown after logging so that the caller still sees the
                    // failure.
                    throw;
                }
            }
        }

        public PropertyCollectionConfirmation CompletePropertyCollection(Guid agentId, Guid collectionId, string agentVersion)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var agentManager = session.Resolve<IServerAgentManager>(requireTransaction: false);
                var agentHostName = agentManager.GetRegisteredAgentHostName(agentId);

                if (string.IsNullOrEmpty(agentHostName))
                {
                    _log.Warning("Property Batch Collection", 
                        "CompletePropertyCollection called for unregistered agent {0}, collection {1}", 
                        agentId, collectionId);
                    throw new ContinuaException($"Agent {agentId} is not registered on the server");
                }

                try
                {
                    Dictionary<Guid, List<PropertyDTO>> properties;

                    // The entry is removed before the count check, so an incomplete collection is
                    // discarded. For example, 3 of 4 batches returns a failed confirmation,
                    // "Incomplete: 3/4 batches", and the 3 stored batches are lost.
                    if (_batchedProperties.TryRemove(collectionId, out var collector))
                    {
                        // Check if we have all batches
                        if (collector.ReceivedBatches != collector.TotalBatches)
                        {
                            _log.Warning("Property Batch Collection", 
                                "Incomplete property collection {0} for agent {1}: {2}/{3} batches", 
                                collectionId, agentHostName, collector.ReceivedBatches, collector.TotalBatches);
                            return new PropertyCollectionConfirmation(false, 
                                $"Incomplete: {collector.ReceivedBatches}/{collector.TotalBatches} batches");
                        }

                        // Copies the concurrent map into a plain dictionary before handing it to
                        // the agent manager.
                        properties = new Dictionary<Guid, List<PropertyDTO>>(collector.Properties);
                        
                        _log.Debug("Property Batch Collection", 
                            "Processing {0} properties for agent {1}, collection {2}", 
                            properties.Count, agentHostName, collectionId);
                    }
                    else
                    {
                        // No batches received - assume empty collection
                        properties = new Dictionary<Guid, List<PropertyDTO>>();
                        
                        // This branch also runs when cleanup has already removed the entry, or
                        // when Complete is called twice for one collection, so an empty property
                        // set is then processed and success is reported.
                        _log.Debug("Property Batch Collection", 
                            "Processing empty property collection for agent {0}, collection {1}", 
                            agentHostName, collectionId);
                    }

                    // Process the collected properties
                    agentManager.ProcessCollectedProperties(agentId, properties, agentVersion);

                    return new PropertyCollectionConfirmation(true, "Properties processed successfully");
                }
                catch (Exception ex)
                {
                    _log.Error("Property Batch Collection", 
                        "Error completing property collection for agent {0}: {1}", 
                        agentHostName, ex.ToDetailedString());
                    throw;
                }
            }
        }

        public void CleanupOrphanedBatches()
        {
            try
            {
                // The age is measured from the latest batch, because each batch refreshes
                // ReceivedAt. A collection last touched 25 minutes ago is removed, while one
                // touched 15 minutes ago stays.
                var cutoffTime = DateTime.UtcNow.AddMinutes(-20);
                var orphaned = 0;

                // Iterating over a snapshot lets entries be removed during the loop.
                foreach (var kvp in _batchedProperties.ToArray())
                {
                    var collector = kvp.Value;
                    if (collector.ReceivedAt < cutoffTime)
                    {
                        // The removal fails if CompletePropertyCollection took the entry at the
                        // same moment; that entry is then neither logged nor counted.
                        if (_batchedProperties.TryRemove(kvp.Key, out _))
                        {
                            _log.Warning("Property Batch Collection", 
                                "Cleaned up orphaned property batch for agent {0}, collection {1} (age: {2} minutes)", 
                                collector.AgentId, collector.CollectionId, 
                                (DateTime.UtcNow - collector.ReceivedAt).TotalMinutes);
                            orphaned++;
                        }
                    }
                }

                if (orphaned > 0)
                {
                    _log.Information("Property Batch Collection", 
                        "Cleaned up {0} orphaned property batches", orphaned);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, errors here are logged and not rethrown.
                _log.Error("Property Batch Collection", 
                    "Error in batch cleanup: {0}", ex.ToDetailedString());
            }
        }
    }
}
