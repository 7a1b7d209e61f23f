using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.Modules.Builds.Agent.FileSync
{
    public class AgentRepositoryCache : IStoppable
    {
        /// <summary>
        /// Static, so it is shared by all instances and keyed by folder path. Read locks let
        /// concurrent revision checks and exports share one folder; write locks give Remove and the
        /// clone/pull path sole access. It is built with NoRecursion, and none of the callbacks
        /// here take another lock on the same path.
        /// </summary>
        private static readonly ReadWriteLockList<string> _repoCacheLockList = new ReadWriteLockList<string>(LockRecursionPolicy.NoRecursion);
        private readonly Mercurial _mercurial;
        private readonly IStoppable _stoppable;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ILogger _log;
        private readonly TransportContextDTO _transportContext;
        /// <summary>
        /// Format arguments are the Putty folder, the user id and the password. The result is a
        /// --ssh option that makes Mercurial launch plink.exe in batch mode with those credentials.
        /// </summary>
        private const string SSHCommand = "--ssh \"\\\"{0}\\plink.exe\\\" -ssh -C -l {1} -pw \\\"{2}\\\" -batch\"";

        public string DirectoryPath { get; set; }

        /// <summary>
        /// Encoding and all three timeouts are copied only when both transportContext and its
        /// MercurialProcessEncoding are non-null; otherwise the Mercurial defaults stay. SyncFrom
        /// reads _transportContext without a null check, so it needs a context, while Export does
        /// not touch it.
        /// </summary>
        public AgentRepositoryCache(string path, TransportContextDTO transportContext, IStoppable appContext, ILogger log, CancellationTokenSource cancellationTokenSource = null)
        {
            _mercurial = new Mercurial(cancellationTokenSource);
            if (transportContext != null && transportContext.MercurialProcessEncoding != null)
            {
                _mercurial.CodePage = transportContext.MercurialProcessEncoding.CodePage;
                _mercurial.UseUTF8 = transportContext.MercurialProcessEncoding.UseUTF8;
                _mercurial.CloneTimeoutInSeconds = transportContext.CloneTimeoutInSeconds;
                _mercurial.PullTimeoutInSeconds = transportContext.PullTimeoutInSeconds;
                _mercurial.ExportTimeoutInSeconds = transportContext.ExportTimeoutInSeconds;
            }
            _mercurial.RunningOnAgent = true;
            _stoppable = appContext;
            _cancellationTokenSource = cancellationTokenSource;
            _log = log;
            _transportContext = transportContext;
            DirectoryPath = path;
        }

        /// <summary>
        /// A folder counts as a repository cache only when it holds a .hg subfolder; a folder that
        /// merely exists does not.
        /// </summary>
        public static bool RepositoryCacheExists(string path)
        {
            return Directory.Exists(Path.Combine(path, ".hg"));
        }

        /// <summary>
        /// Deletes the folder's files and, recursively, its subfolders, but keeps DirectoryPath
        /// itself. It takes no lock of its own and is called from inside SyncFrom's write lock.
        /// </summary>
        private void Empty()
        {
            DirectoryInfo directory = new DirectoryInfo(DirectoryPath);
            foreach (FileInfo file in directory.GetFiles()) file.Delete();
            foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
        }

        private void SetSSHCommand(string sshId, string sshPassword)
        {
            // A null or empty id clears the option, so Mercurial runs without a custom ssh command
            // on the UNC path.
            _mercurial.SSHCommand = string.IsNullOrEmpty(sshId) ? null : string.Format(SSHCommand, Shared.Constants.Constants.ApplicationDirectoryPath + "\\Putty", sshId, sshPassword);
        }

        /// <summary>
        /// Any failure while comparing first revisions counts as "not a clone". SyncFrom then wipes
        /// the agent cache and clones afresh instead of pulling.
        /// </summary>
        private bool IsAgentRepositoryCacheACloneOfServerCache(string sourcePath)
        {
            try
            {
                return _mercurial.CompareFirstRevisons(sourcePath, DirectoryPath);
            }
            catch (Exception ex)
            {
                _log.Debug("AgentRepositoryCache", "An error occurred while comparing agent and server repository caches: {0}", ex.ToDetailedString());
                return false;
            }
        }

        /// <summary>
        /// Errors also return false, so an unreachable server is treated the same as a missing
        /// cache. SyncFrom responds by cleaning the agent folder and throwing.
        /// </summary>
        private bool CheckServerRepositoryCacheExists(string sourcePath)
        {
            try
            {
                return !_mercurial.CheckIfEmpty(sourcePath);
            }
            catch (Exception ex)
            {
                _log.Error("AgentRepositoryCache", "An error occurred while checking the repository cache: {0}", ex.ToDetailedString());
                return false;
            }
        }

        public void Remove()
        {
            _log.Debug("AgentRepositoryCache", "Acquiring write lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            // The write lock waits until any SyncFrom revision check or Export holding a read lock
            // on this path has finished before the tree is deleted.
            _repoCacheLockList.WithWriteLock(DirectoryPath, _cancellationTokenSource, () =>
            {
                if (Directory.Exists(DirectoryPath)) DirectoryHelper.DeleteTree(DirectoryPath);
            });
            _log.Debug("AgentRepositoryCache", "Released write lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Checks if the server repository cache exists, if it doesn't throw an exception. Creates the agent repository cache folder is one doesn't exist.
        /// If an agent repository cache doesn't exist then a clone will be made. Otherwise a mercurial pull will be made.
        /// </summary>
        public bool SyncFrom(string cacheRevision)
        {
            string sourcePath;
            var synched = false;

            _log.Debug("AgentRepositoryCache", "SyncFrom >> Start");

            //if the server is in SSH mode then the path needs to change to be the SSH connection string
            if (_transportContext.UseSSH)
            {
                var port = AppConfig.Current.Endpoints.ServerSSHPort;
                var host = AppConfig.Current.Endpoints.ServerHostName;
                sourcePath = $"ssh://{host}:{port}/{"/"}";
                SetSSHCommand(_transportContext.Credentials.Id, _transportContext.Credentials.Password);
            }
            else
            {
                sourcePath = _transportContext.UncPath;
                SetSSHCommand(null, null);
            }

            // Fast path: when a revision is asked for and is already in the local clone, the
            // method returns true without contacting the server and without taking the write lock.
            if (cacheRevision != null)
            {
                _log.Debug("AgentRepositoryCache", "SyncFrom >> Acquiring read lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
                _repoCacheLockList.WithReadLock(DirectoryPath, _cancellationTokenSource, () =>
                {
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> CheckRevisionIdExists DirectoryPath={0}, cacheRevision={1}", DirectoryPath, cacheRevision);

                    if (_mercurial.CheckRevisionIdExistsOnLocalRepo(DirectoryPath, cacheRevision)) synched = true;

                    _log.Debug("AgentRepositoryCache", "SyncFrom >> After running CheckRevisionIdExists synched={0}", synched);
                });
                _log.Debug("AgentRepositoryCache", "SyncFrom >> Released read lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            }

            if (synched)
            {
                return true;
            }

            _log.Debug("AgentRepositoryCache", "SyncFrom >> Acquiring write lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            // Slow path under the exclusive lock. It repairs or creates the folder, verifies the
            // server cache, checks that the local clone shares the server's first revision, and
            // then clones or pulls. synched reports that a clone or pull ran; it does not re-check
            // that cacheRevision is now present. Exceptions from Clone or Pull pass out of the
            // method.
            _repoCacheLockList.WithWriteLock(DirectoryPath, _cancellationTokenSource, () =>
            {
                var repositoryCacheExists = RepositoryCacheExists(DirectoryPath);
                //if existing agent cache folder, but the repository does not exist it may have been partially cloned
                //empty it before cloning
                if (!repositoryCacheExists && Directory.Exists(DirectoryPath))
                {
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> Agent cache missing but folder exists - emptying DirectoryPath={0}", DirectoryPath);
                    Empty();
                }
                else if (!Directory.Exists(DirectoryPath)) //create agent cache if folder does not exist - ensure it exists
                {
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> Agent cache folder missing - creating DirectoryPath={0}", DirectoryPath);
                    Directory.CreateDirectory(DirectoryPath);
                }

                _log.Debug("AgentRepositoryCache", "SyncFrom >> Checking cache folder missing - creating DirectoryPath={0}", DirectoryPath);
                var serverRepositoryCacheExists = CheckServerRepositoryCacheExists(sourcePath);
                if (!serverRepositoryCacheExists)
                {
                    // required cache on the server doesn't exist, we can't continue (we want to throw an exception to retry the script on a different agent)
                    // it's possible that an agent cache was left behind after a checkout has completed
                    // along with a retry script mechanism followed by the loss of the server or agent (restart or crash), this would lead to the cache being left behind
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> Server cache missing - cleaning agent cache folder DirectoryPath={0}", DirectoryPath);
                    DirectoryHelper.CleanFolder(DirectoryPath);
                    repositoryCacheExists = false;
                    var exceptionMessage = string.Format("The server repository cache at {0} is missing", sourcePath);
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> Throwing exception: {0}", exceptionMessage);
                    // The plain Exception leaves SyncFrom after the agent folder has been cleaned,
                    // so the next attempt starts with a fresh clone.
                    throw new Exception(exceptionMessage);
                }

                // Only an existing clone is compared. An agent cache cloned from a different
                // repository is cleaned here and then cloned below instead of pulled.
                if (repositoryCacheExists
                    && !IsAgentRepositoryCacheACloneOfServerCache(sourcePath)) //check the agent cache is actually a clone of the repo cache
                {
                    _log.Debug("AgentRepositoryCache", "SyncFrom >> Agent cache not a clone of server cache - cleaning agent cache folder DirectoryPath={0}", DirectoryPath);
                    DirectoryHelper.CleanFolder(DirectoryPath);
                    repositoryCacheExists = false;
                }

                if (serverRepositoryCacheExists)
                {
                    if (!repositoryCacheExists)
                    {
                        _log.Debug("AgentRepositoryCache", "SyncFrom >> Cloning from sourcePath={0} to DirectoryPath={1}", sourcePath, DirectoryPath);
                        _mercurial.Clone(sourcePath, DirectoryPath);
                    }
                    else
                    {
                        _log.Debug("AgentRepositoryCache", "SyncFrom >> Pulling from sourcePath={0} to DirectoryPath={1}", sourcePath, DirectoryPath);
                        _mercurial.Pull(DirectoryPath, sourcePath);
                    }
                    synched = true;
                }
            });
            _log.Debug("AgentRepositoryCache", "SyncFrom >> Released write lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            _log.Debug("AgentRepositoryCache", "SyncFrom >> End - synched={0}", synched);
            return synched;
        }

        /// <summary>
        /// Reads a dictionary of relative file names to dates that came out of the archive. It sets
        /// each listed file's UTC last write time, because files written by the archive would
        /// otherwise carry the export time. Missing files are skipped, and a per-file failure is
        /// logged without stopping the loop. The dictionary file is deleted in the finally block
        /// even when loading fails, and the outer catch logs every other error, so this method
        /// never throws.
        /// </summary>
        private void TouchFilesWithOriginalDates(string destinationPath)
        {
            try
            {
                string filename = PathUtilities.Combine(destinationPath, "._Continua_CI_timestamp_dictionary");

                if (!File.Exists(filename))
                {
                    return;
                }

                try
                {
                    var fileDates = FileUtilities.LoadDictionary(filename);
                    foreach (var fileName in fileDates.Keys)
                    {
                        var justFileName = PathUtilities.Combine(destinationPath, fileName);
                        if (File.Exists(justFileName))
                        {
                            try
                            {
                                DateTime time = fileDates[fileName];
                                File.SetLastWriteTimeUtc(justFileName, time);
                            }
                            catch (Exception ex)
                            {
                                _log.Debug("AgentRepositoryCache","Export - An error occurred while setting the last write time of file " + justFileName + " in the agent repository cache: " + ex.Message);
                            }
                        }
                    }
                }
                finally
                {
                    FileUtilities.DeleteFile(filename, 3, 10);
                }
            }
            catch (Exception ex)
            {
                _log.Debug("AgentRepositoryCache","Export - An error occurred while updating the last write time of files in the agent repository cache: " + ex.Message);
            }
        }

        public List<string> Export(string dest, string revision = null, string include = null, IEnumerable<string> excludes = null, bool listFiles = false)
        {
            _log.Debug("AgentRepositoryCache", "Export >> Start");

            // Archive reads the local clone, so any ssh command left over from SyncFrom is
            // cleared.
            _mercurial.SSHCommand = null;

            List<string> files = new List<string>();

            _log.Debug("AgentRepositoryCache", "Export >> Acquiring read lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            try
            {
                _repoCacheLockList.WithReadLock(DirectoryPath, _cancellationTokenSource, () =>
                {
                    List<string> newIncludes = new List<string>() { include };

                    if (!String.IsNullOrWhiteSpace(include))
                    {
                        if (include != "._Continua_CI_timestamp_dictionary")
                            newIncludes.Add("._Continua_CI_timestamp_dictionary");
                        if (include != "_CI_ChangesetDetails.xml")
                            newIncludes.Add("_CI_ChangesetDetails.xml");
                    }

                    files = _mercurial.Archive(DirectoryPath, dest, revision, newIncludes, excludes, listFiles);
                });
            }
            catch (Exception ex)
            {
                // Archive failures are logged and rethrown, so the caller's build fails instead of
                // continuing with a partial destination.
                _log.Debug("AgentRepositoryCache", "Export >> Error while exporting agent repo cache: {0}", ex.Message);
                throw;
            }

            // On cancellation the file list is returned at once. Marker cleanup and timestamp
            // restoration are skipped, and so is the released-lock log line.
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested) //if the archive fails it will throw an exception from the mercurial class, the build should fail
                return files;

            _log.Debug("AgentRepositoryCache", "Export >> Released read lock for path {0} on thread {1}", DirectoryPath, Thread.CurrentThread.ManagedThreadId);
            // Mercurial's archive metadata file is not part of the repository content, so it is
            // removed from the destination.
            string archivalFilepath = Path.Combine(dest, ".hg_archival.txt");
            if (File.Exists(archivalFilepath))
            {
                File.Delete(archivalFilepath);
            }

            string emptyChangesetMarkerPath = Path.Combine(dest, "._Continua_CI_empty_changeset_marker");
            if (File.Exists(emptyChangesetMarkerPath))
            {
                File.Delete(emptyChangesetMarkerPath);
            }

            //Update the last write times for files that were exported using mercurial
            TouchFilesWithOriginalDates(dest);

            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
                return files;

            _log.Debug("AgentRepositoryCache", "Export >> End - files count={0}", files.Count);
            return files;
        }

        #region IStoppable
        /// <summary>
        /// Stop is requested when the owning application context asks for it or when the optional
        /// token source has been cancelled.
        /// </summary>
        public bool IsStopRequested
        {
            get { return _stoppable.IsStopRequested || (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested); }
        }
        #endregion
    }
}
