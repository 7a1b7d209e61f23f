/*
 * Resolves the label expressions on a build's shared resource locks into concrete shared resource
 * items, and reports which labels a build currently holds locks on, grouped by shared resource
 * name. For each lock that names a shared resource, the expression is expanded against the build's
 * variables and a root descriptor, then split into labels. The labels are matched to items through
 * the shared resource manager, created automatically when none match and the resource allows it,
 * shuffled, and stored back on the lock. Failures come back in a FuncResult's ErrorMessage rather
 * than as exceptions. The reporting path joins acquired lock records from the lock controller with
 * items fetched by id or by quota id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Querying;
using Continua.SharedResources;
using Continua.DTO;
using Continua.Shared.Descriptors;
using Continua.Stepping.Variables.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    internal class SharedResourceLockManager : ISharedResourceLockManager
    {
        /// <summary>
        /// Either character marks a multi-label expansion, so "a|b" and "a,b" both name two labels.
        /// </summary>
        private readonly char[] _listSeparators = new char[] { '|', ',' };
        private readonly ILogger _log;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly ISharedResourceLockController _sharedResourceLockController;

        public SharedResourceLockManager(ILogger log, ISharedResourceManager serverSharedResourceManager, ISharedResourceLockController sharedResourceLockController)
        {
            _log = log;
            _sharedResourceManager = serverSharedResourceManager;
            _sharedResourceLockController = sharedResourceLockController;
        }

        /// <summary>
        /// Fills MatchingSharedResourceItems on each lock in place. It stops at the first lock
        /// whose expression fails to expand, expands to whitespace, or still has no item after
        /// automatic creation, and locks processed before that keep their new items. Locks with a
        /// null SharedResource are skipped, and an exception from any step becomes the error
        /// message.
        /// </summary>
        public FuncResult ExpandSharedResourceLockLabelsUsingDescriptor(ISession session, Build build, Guid? agentId, List<SharedResourceLock> sharedResourceLocks, DynamicDescriptor rootDescriptor)
        {
            var res = new FuncResult();

            try
            {
                // One engine is built per call and reused for every lock, so all expressions see
                // the same build variables and root descriptor.
                var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build.Variables, true), rootDescriptor);

                foreach (var sharedLock in sharedResourceLocks)
                {
                    var sharedResource = sharedLock.SharedResource;
                    if (sharedResource != null)
                    {
                        var sharedResourceLabelExpression = sharedLock.Expression;

                        if (!expansionEngine.TryExpand(sharedResourceLabelExpression, out var descriptor, out var message))
                        {
                            res.ErrorMessage = string.Format("Stage cannot acquire shared resource lock for the expression '{0}' as it can not be expanded. Details: {1}", sharedResourceLabelExpression, message);
                            return res;
                        }

                        var labels = descriptor.ToString();
                        if (string.IsNullOrWhiteSpace(labels))
                        {
                            res.ErrorMessage = string.Format("Stage cannot acquire shared resource lock for the expression '{0}' as it expands to an empty value.", sharedResourceLabelExpression);
                            return res;
                        }

                        string[] labelsArr;
                        // Without a separator the whole expanded text is used as a single label,
                        // unchanged.
                        if (labels.IndexOfAny(_listSeparators) < 0)
                        {
                            labelsArr = new[] { labels };
                        }
                        else
                        {
                            // Splits on either separator, passing '"' as the quote character and
                            // asking for empty entries to be dropped.
                            labelsArr = labels.SplitWithQuotes(_listSeparators, '"', StringSplitOptions.RemoveEmptyEntries, true).ToArray();
                        }

                        var itemList = _sharedResourceManager.GetSharedResourceItems(sharedResource.Id, labelsArr);
                        // Labels are created only when no existing item matched any of them; if
                        // even one matched, the unmatched labels are not created. When creation is
                        // not allowed and nothing matched, the empty list goes on to be stored on
                        // the lock without an error.
                        if (itemList.Count < 1 && sharedResource.AllowAutomaticLabelCreation)
                        {
                            foreach (var missingLabel in labelsArr)
                            {
                                // A null result means the label was blank, contained a wildcard or
                                // failed to save, and that label is skipped.
                                var newLabel = CreateMissingLabel(session, agentId, sharedResource, missingLabel);
                                if (newLabel != null)
                                {
                                    itemList.Add(newLabel);
                                    _log.Debug("Server Agent Controller", "Automatically created a shared resource label '" + newLabel.Label + "' on the shared resource '" + sharedResource.FullName + "' for the label '" + sharedResourceLabelExpression + "' which expands to '" + labels + "'.");
                                }
                            }

                            // Reached only when every label was skipped, for example when all of
                            // them contain '*' or '?'.
                            if (itemList.Count < 1)
                            {
                                res.ErrorMessage = string.Format("Build cannot automatically create a quota list labels on the shared resource '{0}' for the label '{1}' which expands to '{2}'.", sharedResource.FullName, sharedResourceLabelExpression, labels);
                                return res;
                            }
                        }

                        //When assigning multiple labels from the same shared resource to Stage Shared resource locks, 
                        //shuffle the list so all Stages don't try to acquire labels in the same order, ensuring they have a higher chance of acquiring one.
                        if (itemList.Count > 1)
                        {
                            itemList.Shuffle();
                        }

                        // Assigned whether or not the list is empty.
                        sharedLock.MatchingSharedResourceItems = itemList;
                    }
                }
            }
            catch (Exception ex)
            {
                res.ErrorMessage = "An error occurred when expanding the shared resource lock labels: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Saves a new item for the label with a quota of 1 and adds it to the shared resource's
        /// Items. When an agent id is given, the item is marked per-agent and gets a quota of 1 for
        /// that agent. Returns null instead of throwing for a blank label, a label containing '*'
        /// or '?', or any error while saving.
        /// </summary>
        private SharedResourceItem CreateMissingLabel(ISession session, Guid? agentId, SharedResource sharedResource, string missingExpandedLabel)
        {
            if (string.IsNullOrWhiteSpace(missingExpandedLabel)) return null;

            //Any labels with wildcard are not created.
            if (missingExpandedLabel.Contains("*") || missingExpandedLabel.Contains("?"))
            {
                _log.Debug("Server Agent Controller", "The shared resource lock '" + sharedResource.FullName + "' is requesting a label '" + missingExpandedLabel + "' which contains wildcards. This is not supported for automatic label creation.");
                return null;
            }

            try
            {
                var newSharedResource = new SharedResourceItem()
                {
                    Label = missingExpandedLabel,
                    Quota = 1,
                    SharedResource = sharedResource
                };
                session.Database.Insert(newSharedResource);
                sharedResource.Items.Add(newSharedResource);
                // The item is saved before the per-agent quota is added. If adding the quota then
                // throws, the item is already stored but the method still returns null.
                session.Database.SaveChanges();

                if (agentId != null)
                {
                    //a per-agent setting
                    newSharedResource.ForAgent = true;

                    var newQuota = new SharedResourceItemQuota()
                    {
                        Quota = 1,
                        AgentId = agentId.Value,
                        SharedResourceItem = newSharedResource
                    };
                    session.Database.Insert(newQuota);
                    newSharedResource.Quotas.Add(newQuota);
                }

                // Persists ForAgent and the new quota; when agentId is null this method has added
                // nothing since the previous save.
                session.Database.SaveChanges();

                return newSharedResource;
            }
            catch (Exception ex)
            {
                _log.Debug("Server Agent Controller", "An error occurred when saving an automatically created shared resource label '" + missingExpandedLabel + "' on the shared resource '" + sharedResource.FullName + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns, keyed by shared resource full name, one LabelLockCountDTO per acquired lock
        /// record of the build, holding the label, the read lock count and the write lock. Records
        /// with no matching item, or whose item has a blank shared resource name, are left out. An
        /// empty dictionary means nothing matched.
        /// </summary>
        public Dictionary<string, List<LabelLockCountDTO>> GetAcquiredShareResourceLocks(int buildId)
        {
            var acquiredSharedResourceLockItems = _sharedResourceLockController.GetAcquiredSharedResourceLockItemsForBuild(buildId);

            // Both lookups receive the same ids because a record's ItemQuotaId is matched first
            // against item ids and then against the ids of an item's quotas.
            var itemsWithQuotaIds = _sharedResourceManager.GetSharedResourceItemsWithQuotaIds(acquiredSharedResourceLockItems.Select(lc => lc.ItemQuotaId));
            var itemsWithIds = _sharedResourceManager.GetSharedResourceItemsWithIds(acquiredSharedResourceLockItems.Select(lc => lc.ItemQuotaId));
            var res = new Dictionary<string, List<LabelLockCountDTO>>();

            foreach (var acquiredSharedResourceLockItem in acquiredSharedResourceLockItems)
            {
                // The item-id match wins when an id exists in both sets.
                var labelItem = itemsWithIds.FirstOrDefault(i => i.Id == acquiredSharedResourceLockItem.ItemQuotaId);
                if (labelItem == null)
                {
                    labelItem = itemsWithQuotaIds.FirstOrDefault(s => s.Quotas.Any(q => q.Id == acquiredSharedResourceLockItem.ItemQuotaId));
                }
                if (labelItem != null)
                {
                    var sharedResourceName = labelItem.SharedResource?.FullName;
                    if (!string.IsNullOrWhiteSpace(sharedResourceName))
                    {
                        var lockCountDto = new LabelLockCountDTO(labelItem.Label, acquiredSharedResourceLockItem.ReadLockCount, acquiredSharedResourceLockItem.WriteLock);
                        // Records are grouped by name, so two labels locked on the same resource
                        // end up in one list, in the order the controller returned them.
                        if (res.ContainsKey(sharedResourceName))
                        {
                            res[sharedResourceName].Add(lockCountDto);
                        }
                        else
                        {
                            res[sharedResourceName] = new List<LabelLockCountDTO> { lockCountDto };
                        }
                    }
                }
            }

            return res;
        }
    }
}
