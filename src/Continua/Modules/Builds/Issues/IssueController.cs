/*
 * Turns new changesets into issue records by parsing issue ids from each changeset's comment with
 * the regex of its repository's issue connector. OnApplicationStarting subscribes both message
 * consumers. Each Consume reduces its message to a sequence of changeset ids and passes it to
 * UpdateIssueList, which works through the batch in one system session. A failure on one changeset
 * is logged as a warning, and the loop moves on to the next id.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared.Application;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Issues
{
    /// <summary>
    /// Listens for both single and batched new-changeset messages. It stores on each changeset the
    /// issues parsed from its comment.
    /// </summary>
    internal class IssueController : IStartableSingleton,
                                     IConsumerOf<NewChangesetMessage>,
                                     IConsumerOf<NewChangesetsMessage>
    {
        private readonly Shared.Logging.ILogger _log;
        private readonly ISessionFactory        _sessionFactory;
        private readonly IMessageBroker         _messaging;

        public IssueController(ISessionFactory sessionFactory, IMessageBroker messaging, Shared.Logging.ILogger log)
        {
            _sessionFactory = sessionFactory;
            _messaging      = messaging;
            _log            = log;
        }

        public void OnApplicationStarting()
        {
            // The casts choose which IConsumerOf registration Subscribe gets, because this class
            // implements two of them.
            _messaging.Subscribe((IConsumerOf<NewChangesetMessage>)this);
            _messaging.Subscribe((IConsumerOf<NewChangesetsMessage>)this);
        }

        public void Consume(NewChangesetsMessage message)
        {
            // An empty batch returns here, before any session is opened.
            if (!message.Changesets.Any())
            {
                return;
            }

            // Select is lazy, so the ids are only enumerated inside UpdateIssueList's loop, while
            // the session is open.
            var changesetIds = message.Changesets.Select(c => c.Id);
            UpdateIssueList(changesetIds);
        }

        public void Consume(NewChangesetMessage message)
        {
            if (message.Changeset is null)
            {
                return;
            }

            // Wraps the single id in a sequence so that both message types share one code path.
            var changesetIds = Enumerable.Repeat(message.Changeset.Id, 1);
            UpdateIssueList(changesetIds);
        }

        private void UpdateIssueList(IEnumerable<Guid> changesetIds)
        {
            // One system session serves the whole batch. SaveChanges is called once per changeset,
            // after that changeset's issues are added.
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                // The manager is resolved once and reused for every id in the batch.
                var changesetManager = session.Resolve<IChangesetManager>();

                foreach (var changesetId in changesetIds)
                {
                    // An empty id is logged and skipped instead of being looked up.
                    if (changesetId == Guid.Empty)
                    {
                        _log.Debug("Issue Controller", "Attempt to update issue list for changeset with empty id. Ignoring!");
                        continue;
                    }

                    // This is declared outside the try so the second catch can report the
                    // changeset's revision and repository. It stays null if loading throws.
                    Changeset changeset = null;
                    try
                    {
                        changeset = changesetManager.GetChangesetById(changesetId);
                    }
                    catch (Exception e)
                    {
                        var logMessage = string.Format("An error occurred while loading changeset with id '{0}' from the database:\n{1}", changesetId, e);
                        _log.Warning("Issue Controller", logMessage);
                    }

                    try
                    {
                        var connector = changeset.Repository.IssueConnector;
                        // A repository without a connector has no regex to parse with, so the
                        // changeset is skipped and nothing is saved for it.
                        if (connector is null)
                        {
                            continue;
                        }

                        var issueIds = IssueRegex.ParseIssueIds(changeset.Comment, connector.RegEx);
                        var issues   = new List<Issue>();

                        // One Issue is built for each entry ParseIssueIds returns: the key becomes
                        // the issue id and the value becomes Params. An empty result still sets
                        // the connector and saves.
                        foreach (var param in issueIds)
                        {
                            var issue = new Issue(param.Key)
                            {
                                Params = param.Value
                            };

                            issues.Add(issue);
                        }

                        // Records on the changeset the connector whose regex produced these
                        // issues.
                        changeset.IssueConnector = connector;
                        changeset.AddIssues(issues);
                        // This save is not undone by a failure on a later id, so changesets
                        // handled earlier in the batch keep their issues.
                        session.Database.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        // The null-conditional operators let this message be built even when the
                        // load above failed and left changeset null.
                        var logMessage = string.Format("An error occurred while adding issues to changeset with id '{0}' and revisions '{1}' for repository '{2}':\n {3}",
                                                       changesetId,
                                                       changeset?.VCSRevision ?? "(null)",
                                                       changeset?.Repository?.Name ?? "(null)",
                                                       e);
                        _log.Warning("Issue Controller", logMessage);
                    }
                }
            }
        }
    }
}
