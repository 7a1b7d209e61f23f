using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Continua.Common;
using Continua.Common.Exceptions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.PlugIns
{
  [Serializable]
  [PlugIn("File System",
        "File System",
        "Simple source repository for using a folder on the server as the source repository",
        HelpUrlKey = "FileSystemRepositoryPlugInHelp",
        HelpUrlResource = "Continua.Modules.Builds.Resources")]
  public class FileSystemRepositoryPlugIn : VersionControlPlugIn
  {
    /// <summary>
    /// Matches a date and time that comes directly before ERROR at the start of a line, so error
    /// messages in failure reports do not change from run to run.
    /// </summary>
    private static Regex errorTimeStampRegex = new Regex(@"^[\d/]+\s[\d:]+\sERROR", RegexOptions.Multiline | RegexOptions.Compiled);

    [PlugInProperty("Location", "Path",
                  Validation = PluginValidationType.IsDirectory, IsIdentifying = true,
                  Protected = "Changing the Path will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.",
                  IsRequired = true, Description = "Directory to monitor for changes.")]
    public string DirectoryPath { get; set; }

    [PlugInProperty("Options", "Recursive",
          Description = "Recursively check all subdirectories.",
          Type = PlugInPropertyType.CheckBox)]
    public bool Recursive { get; set; }

    #region VersionControlPlugIn members

    public override string ExecutableFileName
    {
      get { return "robocopy.exe"; }
    }

    public override string PropertyCollectorPattern
    {
      get { return @"^Robocopy.*"; }
    }

    public override string GetRepoUrl()
    {
      return DirectoryPath;
    }

    public override string GetDescription()
    {
      return "File System: " + DirectoryPath;
    }

    public override string GetRepoTypeName()
    {
      return "File System";
    }

    public override bool SupportsDelayedCacheCommit
    {
      get { return false; }//Robocopy is outside of our control, so we have to copy as soon as possible to avoid losing changes
    }

    public override bool Validate(IRepositoryExecutionContext context)
    {
      if (!Directory.Exists(DirectoryPath))
        throw new ValidationException(DirectoryPath + " does not exist.");
      return true;
    }

    public override IEnumerable<Changeset> GetNewChangesets(IRepositoryExecutionContext context, RepositoryCache cache, IChangesetFactory factory)
    {
      var changesets = new List<Changeset>();
      var output = Run(context, cache.Folder);
      // The first poll only fills the cache and records a single synthetic changeset, because
      // every file would otherwise be reported as new; LastChangeSetID is then set to 1 so later
      // polls parse the copy output.
      if (context.LastChangeSetID == -1)//First run
      {
        changesets.Add(factory.Create("default", "Continua", DateTime.UtcNow, DateTime.UtcNow.Ticks.ToString(), "Continua CI initial changeset detection", null, true));
        context.LastChangeSetID = 1;
        return changesets;
      }

      var changeset = ParseOutput(output, factory, cache.Folder);
      if (changeset != null)
      {
        changesets.Add(changeset);
      }
      return changesets;
    }

    public override bool InitialiseRepository(IRepositoryExecutionContext context, RepositoryCache cache)
    {
      // Copy the repository contents into the cache
      var output = Run(context, cache.Folder);

      // Empty output means nothing was copied, so a marker file is created to give the initial
      // changeset something to hold; Run excludes that marker so /mir neither copies nor purges
      // it.
      if (String.IsNullOrWhiteSpace(output))
      {
        cache.CreateDummyFileForInitialChangeset();
      }

      return true;
    }

    /// <summary>
    /// Nothing to do here because GetNewChangesets has already mirrored the source into the cache.
    /// </summary>
    public override bool UpdateToChangeset(IRepositoryExecutionContext context, RepositoryCache cache, Changeset changeset)
    {
      //Cache should already be up to date from GetNewChangesets
      return true;
    }

    /// <summary>
    /// The cache counts as valid only when its folder exists and a revision is recorded; any
    /// failure is treated as invalid, which is logged unless it is a ProcessException.
    /// </summary>
    public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, RepositoryCache cache)
    {
      if (!Directory.Exists(cache.Folder))
        return false;
      try
      {
        return cache.RevisionExists();
      }
      catch (ProcessException)
      {
        return false;
      }
      catch (Exception e)
      {
        Log.Write.Error("File system repository", "An error occurred while checking the repository cache: {0}", e.ToDetailedString());
        return false;
      }
    }

    #endregion

    #region Private Members
    private string Run(IRepositoryExecutionContext context, string workingDirectory)
    {
      ProcessArguments args = new ProcessArguments(":");

      args.Add(DirectoryPath, QuoteType.AutoDouble);
      args.Add(workingDirectory, QuoteType.AutoDouble);
      // /mir also deletes cache files that are missing from the source, and these show up as
      // "*EXTRA File" rows that become deletions.
      args.Add("/mir"); //Mirror if /e (Copies subdirectories. Note that this option includes empty directories.) And /purge (Deletes destination files and directories that no longer exist in the source.) is on

      //Exclusions
      args.Add("/xd .hg");//Exclude Mercurial directory (in case the Path is pointing to a Mercurial repo)
      // Without this exclusion /mir would treat the marker as an extra file and delete it from the
      // cache on the next run.
      args.Add(string.Format("/xf {0}", "._Continua_CI_initial_changeset_marker"));//Exclude initial changeset marker file
      // Cache files newer than the source are not overwritten, so only source changes are reported
      // as Newer.
      args.Add("/xo");//Old Files and Directories that are older than the destination will not be copied
      args.Add("/ts");//Show Source File Time Stamps
      args.Add("/fp");//Full path names of files in the output
      args.Add("/ns");//Don’t log File sizes
      args.Add("/ndl");//No Directory list - don’t log directory names
      args.Add("/np");//No Progress – don’t display percentage copied
      args.Add("/njh");//No job header
      args.Add("/njs");//No Job Summary
      // Retries and waits are kept short so that a locked file makes the run fail fast instead of
      // waiting on Robocopy's much longer defaults.
      args.Add("/r:2");//2 retries
      args.Add("/w:2");//2 second wait time
      // With Recursive off, /lev:1 limits both the copy and the purge to the top folder.
      if (!Recursive)// Not recursive
        args.Add("/lev:1");//look only at the top level of the source tree - do not recurse

      return RunProcess(context, args);
    }

    private Changeset ParseOutput(string output, IChangesetFactory factory, string workingDirectory)
    {
      //Not really used for anything, but its needed in the database.
      Changeset changeset = factory.Create("default", "Not available", DateTime.UtcNow, DateTime.UtcNow.Ticks.ToString(), null, null, true);

      // Splits on both CR and LF with empty entries dropped, so each CRLF yields one row rather
      // than an extra blank one; output with no non-empty rows means nothing changed and no
      // changeset is produced.
      string[] rows = output.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      if (!rows.Any())
        return null;//No changesets were found

      foreach (string row in rows)
      {
        // Any row that fails to parse, for example on a bad date, is dropped so that one odd line
        // cannot lose the other changes in the same run.
        try
        {
          string[] tabs = row.Split(new[] {'\t'}, StringSplitOptions.RemoveEmptyEntries);
          // Only rows with at least action, timestamp and path are file rows; /ns removes the size
          // column, which keeps the path as the third field.
          if (tabs.Length < 3)
            continue;//not our row
          RepositoryAction action = ParseAction(tabs[0].Trim());
          // The /ts timestamp is in server local time and is converted to UTC to match the
          // changeset times.
          DateTime date = DateTime.Parse(tabs[1].Trim()).ToUniversalTime();
          // The path is absolute because of /fp, which the relative-directory calculation below
          // relies on.
          string path = tabs[2].Trim();
          string filename = path.GetFileName();
          // The .hgignore file is still copied, since only the .hg folder is excluded, but changes
          // to it are never reported.
          if (filename.ToLower() == ".hgignore")// Ignore Mercurial ignore file
            continue;//Not interested in change
          string relativeDir = "";
          int index = 0;
          switch (action)
          {
            case RepositoryAction.NewFile:
            case RepositoryAction.ModifiedFile:
              // Robocopy reports new and newer files by their source path, so the relative
              // directory starts after DirectoryPath plus the separator; extra files are reported
              // by their cache path, so those use the working directory length instead.
              index = DirectoryPath.Length + 1;
              break;
            case RepositoryAction.DeletedFile:
              index = workingDirectory.Length + 1;
              break;
          }
          // Unknown actions leave index at zero and are skipped, so only new, newer and extra
          // files ever become source files.
          if (index > 0)
          {
            relativeDir = path.SafeSubstring(index).GetDirectoryName();
            changeset.Files.Add(new SourceFile(changeset, workingDirectory, relativeDir, filename, date, action, action.ToString()));
          }
        }
        catch (Exception)
        {
          //Continue the show for other changes
        }
      }
      // A changeset whose rows were all skipped or ignored is reported as no change rather than as
      // an empty changeset.
      return changeset.Files.Count < 1 ? null : changeset;
    }

    private static RepositoryAction ParseAction(string action)
    {
      switch (action)
      {
        case "New File":
          return RepositoryAction.NewFile;
        case "Newer":
          return RepositoryAction.ModifiedFile;
        case "*EXTRA File":
          return RepositoryAction.DeletedFile;
        default:
          return RepositoryAction.Unknown;
      }
    }
    #endregion

    #region PropertyCollectorPlugIn members

    public override IEnumerable<PropertyCollector> GetDefaultCollectors()
    {
      return new List<PropertyCollector>
               {
                 new PropertyCollector(
                   Guid.Parse("{9C5B3094-303E-4546-98E8-973803D39719}"),
                   "Robocopy",
                   "Default property collector for Robocopy.",
                   new PathFinderPlugIn
                     {
                       Executable = "robocopy.exe",
                       PropertyName = "Path",
                       SearchPaths = new[] { "%PATH%" }
                     },
                   PropertyCollectorRunOn.Server
                 )
               };
    }
    #endregion

    #region Overrides of VersionControlPlugIn

    /// <summary>
    /// Runs the process
    /// </summary>
    /// <param name="arguments">Arguments to pass into Robocopy executable</param>
    ///<param name="context">Repository execution context</param>
    /// <param name="encoding">Encoding to use.</param>
    /// <param name="timeout_sec">Timeout in seconds.</param>
    /// <param name="workingdirectory">Work directory to run the Robocopy executable</param>
    /// <returns>Output from Robocopy command, minus any time stamps prepended to error outputs.</returns>
    protected override string RunProcess(IRepositoryExecutionContext context, ProcessArguments arguments,
      string workingdirectory = null, string textToWriteToStdIn = null, int timeout_sec = -1, Encoding encoding = null,
      Func<int, string, int> handleExitCode = null, Dictionary<string, string> environmentVars = null)
    {
      string exeFilename = GetExePathFromProperty(context);
      if (String.IsNullOrEmpty(exeFilename))
        throw new ToolNotFoundException(String.Format("The property '{0}' does not have a value. '{1}' might not be installed.", PropertyNamespace,
                                                      ExecutableFileName));
      // A value of -1 means no timeout was given, so the repository timeout from the context is
      // used instead.
      if (timeout_sec == -1)
        timeout_sec = context.RepositoryTimeout;
      // The collected property holds the folder, and the executable name is added to it here.
      string exePath = exeFilename.Combine(ExecutableFileName);
      if (!File.Exists(exePath))
        throw new ToolNotFoundException(string.Format("The Robocopy executable '{0}' cannot be found on the server. Check that the server has a Robocopy property collector that points to the Robocopy executable.", exePath));
      string output;
      int exitCode = ProcessRunner.RunProcess(
          exePath,
          arguments,
          context.CancelTokenSource != null ? context.CancelTokenSource.Token.WaitHandle : null,
          (IEnumerable<ProcessRunnerIOHandler>)null,
          out output,
          workingdirectory,
          textToWriteToStdIn,
          timeout_sec,
          encoding,
          environmentVars,
          false,
          true
        );

      // Robocopy exit codes are bit flags, and values of 8 and above mean at least one copy
      // failed; anything lower is a success, even when files were copied, extra or mismatched.
      if (exitCode < 8)
      {
        /*
          Return Description from robocopy help:
            0 - No files were copied. No failure was encountered. No files were mismatched. The files already exist in the destination directory; therefore the copy operation was skipped.
            1 - All files were copied successfully.
            2 - There are some additional files in the destination directory that are not present in the source directory. No files were copied.
            3 - Some files were copied. Additional files were present. No failure was encountered.
            5 - Some files were copied. Some files were mismatched. No failure was encountered.
            6 - Additional files and mismatched files exist. No files were copied and no failures were encountered. This means that the files already exist in the destination directory.
            7 - Files were copied, a file mismatch was present, and additional files were present.
          */
        return output;
      }
      else
      {
        output = StripOutErrorTimestamps(output); //timestamps are added whenever there is an error
        throw new ProcessException(string.Format("Running {0} with arguments: \"{3}\" failed with return code: {1} and error output: \"{2}\"",
            ExecutableFileName, exitCode, output.Snip(2000), arguments));
      }
    }

    private string StripOutErrorTimestamps(string roboCopyOutput)
    {
      roboCopyOutput = errorTimeStampRegex.Replace(roboCopyOutput, "ERROR"); //strip away the timestamps off the Errors
      return roboCopyOutput.TrimEnd(); //remove any trailing line breaks
    }
    #endregion
  }
}
