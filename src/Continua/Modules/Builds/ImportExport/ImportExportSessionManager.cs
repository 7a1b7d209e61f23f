/*
 * Runs project imports and exports on background tasks and keeps in-memory state, per user id,
 * that the flow needs between requests: the uploaded document, import and export selections, the
 * generated export content, and timestamped status messages for each direction.
 * StoreImportedDocument must come before StartImport, because RunImport reads the document back
 * and reports a timeout if it is missing or older than two hours. RunExport stores the generated
 * text and then posts a Complete message, so a client polling messages can fetch the text with
 * GetExportContent. Session entries expire two hours after they are stored, and status messages
 * after twelve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Interfaces;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.ImportExport
{
  public sealed class ImportExportSessionManager : IStartableSingleton, IImportExportSessionManager, IDisposable
  {
    /// <summary>
    /// A session entry counts as live while LastAccessed is at most this old. LastAccessed is set
    /// only when an entry is stored, so reading an entry does not extend its life.
    /// </summary>
    private static readonly TimeSpan _sessionTimeout          = TimeSpan.FromHours(2);
    /// <summary>
    /// Status messages older than this are pruned on each add. Reads that pass no since value also
    /// leave them out.
    /// </summary>
    private static readonly TimeSpan _statusMessageTimeout    = TimeSpan.FromHours(12);

    /// <summary>
    /// Always taken with the Guid.Empty key, so writers for different users exclude each other. The dictionaries
    /// below are plain Dictionary instances and must only be touched inside these locks.
    /// </summary>
    private static readonly ReadWriteLockList<Guid> _importStatusMessageListLock = new ReadWriteLockList<Guid>(LockRecursionPolicy.NoRecursion);
    private static readonly ReadWriteLockList<Guid> _exportStatusMessageListLock = new ReadWriteLockList<Guid>(LockRecursionPolicy.NoRecursion);

    private readonly ILogger                                                  _log;
    private readonly ISessionFactory                                          _sessionFactory;
    /// <summary>
    /// Each of these four maps holds at most one entry per user id. Storing again replaces the
    /// whole entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ExportSession>                _exportSessionDictionary        = new ConcurrentDictionary<Guid, ExportSession>();
    private readonly ConcurrentDictionary<Guid, ImportSession>                _importSessionDictionary        = new ConcurrentDictionary<Guid, ImportSession>();
    private readonly ConcurrentDictionary<Guid, ImportedDocumentSession>      _importedDocSessionDictionary   = new ConcurrentDictionary<Guid, ImportedDocumentSession>();
    private readonly ConcurrentDictionary<Guid, ExportContentSession>         _exportContentSessionDictionary = new ConcurrentDictionary<Guid, ExportContentSession>();
    /// <summary>
    /// Keyed by user id. Each list holds that user's messages in the order they were added, and
    /// reads sort them by timestamp.
    /// </summary>
    private readonly Dictionary<Guid, List<ImportStatusMessage>>              _importStatusMessageDictionary  = new Dictionary<Guid, List<ImportStatusMessage>>();
    private readonly Dictionary<Guid, List<ExportStatusMessage>>              _exportStatusMessageDictionary  = new Dictionary<Guid, List<ExportStatusMessage>>();
    /// <summary>
    /// Its token is passed to both import and export tasks, and Dispose releases it.
    /// </summary>
    private readonly CancellationTokenSource                                  _importCancelSource;

    /// <summary>
    /// Holds the latest import task, whichever user started it, so a new import can be refused
    /// while this one is still pending or running.
    /// </summary>
    private Task _importTask;


    public ImportExportSessionManager(ILogger log, ISessionFactory sessionFactory)
    {
      _log = log;
      _importCancelSource = new CancellationTokenSource();
      _sessionFactory = sessionFactory;
    }

    /// <summary>
    /// Starts the import on a dedicated long-running thread. The caller's old import messages are
    /// purged first, even when the busy check below then throws.
    /// </summary>
    public void StartImport(Guid userId, ImportSelectionDTO selections)
    {
      PurgeAllImportStatusMessages(userId);
      // An unfinished previous task blocks a new import. A task that has completed, faulted or
      // been cancelled does not.
      if (_importTask != null && (!_importTask.IsCompleted || _importTask.Status == TaskStatus.Running || _importTask.Status == TaskStatus.WaitingToRun || _importTask.Status == TaskStatus.WaitingForActivation))
        throw new ValidationException("Another user is currently importing a project file. Please wait until the current import has finished.");
      
      _importTask = Task.Factory.StartNew(() => RunImport(userId, selections), _importCancelSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      // The continuation only logs. RunImport posts its own error messages for the user.
      _importTask.ContinueWith(OnImportComplete, TaskContinuationOptions.ExecuteSynchronously);
    }

    private void OnImportComplete(Task task)
    {
      // A task with no exception is ignored. Only a task that carries an exception is logged, with
      // the exception's full text.
      if (!task.IsFaulted && task.Exception == null)
        return;
      if (task.Exception != null)
        _log.Warning("Import Session Manager", "An unexpected error while importing a project file", task.Exception.ToString());
    }

    private void RunImport(Guid userId, ImportSelectionDTO selections)
    {
      try
      {
        AddStatusMessage(userId, ImportStatus.Importing, "Starting import");
        // The document must have been stored with StoreImportedDocument within the last two hours.
        // For example, one stored 2 h 1 min earlier gives null, and the user sees the timeout
        // message instead.
        ImportedDocument document = GetImportedDocument(userId);
        if (document == null)
        {
          AddStatusMessage(userId, ImportStatus.Errored, "Your session timed out. Please import the document again");
          return;
        }

        // The import runs in a session created as system, which is disposed when ImportDocument
        // returns.
        using(var session = _sessionFactory.CreateSessionAsSystem())
        {
          session.Resolve<IImportManager>(false).ImportDocument(userId, selections, document);
        }
      }
      catch (Exception ex)
      {
        // Any exception becomes an Errored status message so the polling user learns of the
        // failure, and the same text goes to the error log.
        string message = "A unexpected error occurred while importing a document: " + ex.ToDetailedString();
        AddStatusMessage(userId, ImportStatus.Errored, message);
        _log.Error("Import Session Manager", message);
      }
    }

    /// <summary>
    /// No busy check is made here, so several exports can run at once, each writing to its own
    /// user's content and messages.
    /// </summary>
    public void StartExport(Guid userId, ExportSelectionDTO selections)
    {
      PurgeAllExportStatusMessages(userId);
      var task = Task.Factory.StartNew(() => RunExport(userId, selections), _importCancelSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      task.ContinueWith(OnExportComplete, TaskContinuationOptions.ExecuteSynchronously);
    }

    private void OnExportComplete(Task task)
    {
      if (!task.IsFaulted && task.Exception == null)
        return;
      if (task.Exception != null)
        _log.Warning("Export Session Manager", "An unexpected error while exporting a project to file", task.Exception.ToString());
    }

    private void RunExport(Guid userId, ExportSelectionDTO selections)
    {
      try
      {
        AddStatusMessage(userId, ExportStatus.Exporting, "Starting export&hellip;");
        using (var session = _sessionFactory.CreateSessionAsSystem())
        {
          string content = session.Resolve<IExportManager>(false).GetExportContent(userId, selections);
          // Content is stored before the Complete message is added, so a client that sees Complete
          // can fetch the content straight away.
          StoreExportContent(userId, content);

          // A null ExportFormat takes the enum's default value. For example, FileName "build" with
          // Json gives "build.json", while "Build.JSON" is kept as is because the suffix test
          // ignores case.
          string extension = selections.ExportFormat.GetValueOrDefault() == ExportFormat.Json ? ".json" : ".yaml";
          string filename = selections.FileName.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase)
            ? selections.FileName
            : selections.FileName + extension;
          AddStatusMessage(userId, ExportStatus.Complete, $"Export complete. Downloading file: \"{filename}\"");
        }
      }
      catch (Exception ex)
      {
        string message = "A unexpected error occurred while importing a document: " + ex.ToDetailedString();
        // Two messages are added on failure: Errored with the exception details, then Failed with
        // a short summary.
        AddStatusMessage(userId, ExportStatus.Errored, message);
        AddStatusMessage(userId, ExportStatus.Failed, "Export failed!");
        _log.Error("Import Session Manager", message);
      }
    }

    /// <summary>
    /// Returns a copy built under the read lock, so callers can enumerate it freely, and an unknown
    /// user gets an empty list. Messages must be strictly newer than since, so passing the
    /// timestamp of the last message seen returns only later ones. With no since, the last twelve
    /// hours are returned, oldest first.
    /// </summary>
    public IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? since = null)
    {
      var messages = new List<ImportStatusMessage>();
      _importStatusMessageListLock.WithReadLock(Guid.Empty, null, () =>
      {
        if (_importStatusMessageDictionary.ContainsKey(userId))
        {
          var statusList = _importStatusMessageDictionary[userId];
          if (statusList.Count <= 0)
            return;
          var filteredList = statusList
            .Where(x => x.Timestamp > (since ?? (DateTime.UtcNow - _statusMessageTimeout)))
            .OrderBy(x => x.Timestamp);
          messages.AddRange(filteredList);
        }
      });
      return messages;
    }

    /// <summary>
    /// Applies the same filtering and ordering as GetImportStatusMessages to the export messages.
    /// </summary>
    public IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? since = null)
    {
      var messages = new List<ExportStatusMessage>();
      _exportStatusMessageListLock.WithReadLock(Guid.Empty, null, () =>
      {
        if (_exportStatusMessageDictionary.ContainsKey(userId))
        {
          var statusList = _exportStatusMessageDictionary[userId];
          if (statusList.Count <= 0)
            return;
          var filteredList = statusList
            .Where(x => x.Timestamp > (since ?? (DateTime.UtcNow - _statusMessageTimeout)))
            .OrderBy(x => x.Timestamp);
          messages.AddRange(filteredList);
        }
      });
      return messages;
    }

    /// <summary>
    /// Appends under the write lock and creates the user's list on first use or when a null list is
    /// stored. Before appending, it removes that user's messages that are twelve hours old or more.
    /// Other users' lists are left alone, so they shrink only when those users add or purge.
    /// </summary>
    public void AddStatusMessage(Guid userId, ImportStatus status, string message)
    {
      ImportStatusMessage importStatus = new ImportStatusMessage(status, message);
      _importStatusMessageListLock.WithWriteLock(Guid.Empty, null, () =>
      {
        List<ImportStatusMessage> statusList;
        if (_importStatusMessageDictionary.ContainsKey(userId))
        {
          statusList = _importStatusMessageDictionary[userId];
          if (statusList == null)
          {
            statusList = new List<ImportStatusMessage>();
            _importStatusMessageDictionary[userId] = statusList;
          }
          statusList.RemoveAll(x => x.Timestamp <= DateTime.UtcNow - _statusMessageTimeout);
        }
        else
        {
          statusList = new List<ImportStatusMessage>();
          _importStatusMessageDictionary.Add(userId, statusList);
        }
        statusList.Add(importStatus);
      });
    }

    /// <summary>
    /// Export counterpart of the import overload above. It uses its own lock and dictionary.
    /// </summary>
    public void AddStatusMessage(Guid userId, ExportStatus status, string message)
    {
      var exportStatus = new ExportStatusMessage(status, message);
      _exportStatusMessageListLock.WithWriteLock(Guid.Empty, null, () =>
      {
        List<ExportStatusMessage> statusList;
        if (_exportStatusMessageDictionary.ContainsKey(userId))
        {
          statusList = _exportStatusMessageDictionary[userId];
          if (statusList == null)
          {
            statusList = new List<ExportStatusMessage>();
            _exportStatusMessageDictionary[userId] = statusList;
          }
          statusList.RemoveAll(x => x.Timestamp <= DateTime.UtcNow - _statusMessageTimeout);
        }
        else
        {
          statusList = new List<ExportStatusMessage>();
          _exportStatusMessageDictionary.Add(userId, statusList);
        }
        statusList.Add(exportStatus);
      });
    }

    /// <summary>
    /// Clears the list and removes the user's key. Lists already returned by
    /// GetImportStatusMessages are copies and keep their items.
    /// </summary>
    public void PurgeAllImportStatusMessages(Guid userId)
    {
      _importStatusMessageListLock.WithWriteLock(Guid.Empty, null, () =>
      {
        if (!_importStatusMessageDictionary.ContainsKey(userId))
          return;
        var statusList = _importStatusMessageDictionary[userId];
        statusList?.Clear();
        _importStatusMessageDictionary.Remove(userId);
      });
    }

    public void PurgeAllExportStatusMessages(Guid userId)
    {
      _exportStatusMessageListLock.WithWriteLock(Guid.Empty, null, () =>
      {
        if (!_exportStatusMessageDictionary.ContainsKey(userId))
          return;
        var statusList = _exportStatusMessageDictionary[userId];
        statusList?.Clear();
        _exportStatusMessageDictionary.Remove(userId);
      });
    }

    #region ISessionManager Members

    /// <summary>
    /// Storing also purges other users' expired sessions across all four maps. The entry just
    /// stored is fresh, so it survives whatever sessionType is passed.
    /// </summary>
    public void StoreSelections(Guid userId, ExportSelectionDTO selections)
    {
      var session = new ExportSession() {Selections = selections, LastAccessed = DateTime.UtcNow};
      _exportSessionDictionary.AddOrUpdate(userId, session, (_, __) => session);
      PurgeExpiredSessions(userId, ImportExportSessionType.ExportSelection);
    }

    public void StoreSelections(Guid userId, ImportSelectionDTO selections)
    {
      var session = new ImportSession { Selections = selections, LastAccessed = DateTime.UtcNow };
      _importSessionDictionary.AddOrUpdate(userId, session, (_, __) => session);
      PurgeExpiredSessions(userId, ImportExportSessionType.ImportSelection);
    }

    public void StoreImportedDocument(Guid userId, ImportedDocument document)
    {
      var session = new ImportedDocumentSession { Document = document, LastAccessed = DateTime.UtcNow };
      _importedDocSessionDictionary.AddOrUpdate(userId, session, (_, __) => session);
      PurgeExpiredSessions(userId, ImportExportSessionType.ImportDocument);
    }

    /// <summary>
    /// Reading neither removes nor refreshes the entry, so the two-hour limit still runs from the
    /// time it was stored.
    /// </summary>
    public ImportedDocument GetImportedDocument(Guid userId)
    {
      ImportedDocument document = null;
      if (_importedDocSessionDictionary.TryGetValue(userId, out var session) && session.LastAccessed >= (DateTime.UtcNow - _sessionTimeout))
        document = session.Document;
      return document;
    }

    private void StoreExportContent(Guid userId, string content)
    {
      var session = new ExportContentSession() { Content = content, LastAccessed = DateTime.UtcNow };
      _exportContentSessionDictionary.AddOrUpdate(userId, session, (_, __) => session);
      PurgeExpiredSessions(userId, ImportExportSessionType.ExportContent);
    }

    /// <summary>
    /// TryRemove makes the content readable once, so a second call returns null. An entry older
    /// than two hours is removed as well, and null is returned.
    /// </summary>
    public string GetExportContent(Guid userId)
    {
      string content = null;
      if (_exportContentSessionDictionary.TryRemove(userId, out var session) && session.LastAccessed >= (DateTime.UtcNow - _sessionTimeout))
        content = session.Content;
      return content;
    }

    /// <summary>
    /// Removes entries whose LastAccessed is more than two hours old from all four maps, whatever
    /// sessionType is. An entry exactly two hours old is kept, which matches the getters, since
    /// they still return it. Removing from a ConcurrentDictionary while enumerating it is allowed.
    /// </summary>
    public void PurgeExpiredSessions(Guid? exceptUserId = null, ImportExportSessionType sessionType = ImportExportSessionType.Any)
    {
      foreach(var kvp in _exportSessionDictionary.Where(x => x.Value.LastAccessed < (DateTime.UtcNow - _sessionTimeout)))
      {
        // exceptUserId spares that user's entry only when sessionType names this map's kind. For
        // the export-selection map, that kind is Any.
        if (sessionType == ImportExportSessionType.Any && exceptUserId.HasValue && kvp.Key == exceptUserId.Value)
          continue;
        _exportSessionDictionary.TryRemove(kvp.Key, out _);
      }

      foreach (var kvp in _importSessionDictionary.Where(x => x.Value.LastAccessed < (DateTime.UtcNow - _sessionTimeout)))
      {
        if (sessionType == ImportExportSessionType.ImportSelection && exceptUserId.HasValue && kvp.Key == exceptUserId.Value)
          continue;
        _importSessionDictionary.TryRemove(kvp.Key, out _);
      }

      foreach (var kvp in _importedDocSessionDictionary.Where(x => x.Value.LastAccessed < (DateTime.UtcNow - _sessionTimeout)))
      {
        if (sessionType == ImportExportSessionType.ImportDocument && exceptUserId.HasValue && kvp.Key == exceptUserId.Value)
          continue;
        _importedDocSessionDictionary.TryRemove(kvp.Key, out _);
      }

      foreach (var kvp in _exportContentSessionDictionary.Where(x => x.Value.LastAccessed < (DateTime.UtcNow - _sessionTimeout)))
      {
        if (sessionType == ImportExportSessionType.ExportContent && exceptUserId.HasValue && kvp.Key == exceptUserId.Value)
          continue;
        _exportContentSessionDictionary.TryRemove(kvp.Key, out _);
      }
    }

    public ExportSelectionDTO GetExportSelections(Guid userId)
    {
      ExportSelectionDTO selections = null;
      if (_exportSessionDictionary.TryGetValue(userId, out var session) && session.LastAccessed >= (DateTime.UtcNow - _sessionTimeout))
        selections = session.Selections;
      return selections;
    }

    /// <summary>
    /// Returns Guid.Empty when the user has no live export selections.
    /// </summary>
    public Guid GetExportProjectId(Guid userId)
    {
      ExportSelectionDTO selections = null;
      if (_exportSessionDictionary.TryGetValue(userId, out var session) && session.LastAccessed >= (DateTime.UtcNow - _sessionTimeout))
        selections = session.Selections;
      return selections?.ProjectId ?? Guid.Empty;
    }

    public ImportSelectionDTO GetImportSelections(Guid userId)
    {
      ImportSelectionDTO selections = null;
      if (_importSessionDictionary.TryGetValue(userId, out var session) && session.LastAccessed >= (DateTime.UtcNow - _sessionTimeout))
        selections = session.Selections;
      return selections;
    }

    /// <summary>
    /// Nothing happens at startup. Background tasks start only from StartImport and StartExport.
    /// </summary>
    public void OnApplicationStarting()
    {
    }

    /// <summary>
    /// Releases the shared cancellation source and the latest import task. Export tasks are not
    /// kept in a field, so they are not disposed here.
    /// </summary>
    public void Dispose()
    {
      if (_importCancelSource != null)
        _importCancelSource.Dispose();
      if (_importTask != null)
        _importTask.Dispose();
    }

    #endregion

    #region Inner classes

    /// <summary>
    /// Each session class pairs a stored value with the UTC time it was stored, and the two-hour
    /// expiry checks compare against that time.
    /// </summary>
    class ExportSession
    {
      internal DateTime LastAccessed { get; set; }
      internal ExportSelectionDTO Selections { get; set; }
    }

    class ImportSession
    {
      internal DateTime LastAccessed { get; set; }
      internal ImportSelectionDTO Selections { get; set; }
    }

    class ImportedDocumentSession
    {
      internal DateTime LastAccessed { get; set; }
      internal ImportedDocument Document { get; set; }
    }

    class ExportContentSession
    {
      internal DateTime LastAccessed { get; set; }
      internal string Content { get; set; }
    }

    #endregion
  }
}
