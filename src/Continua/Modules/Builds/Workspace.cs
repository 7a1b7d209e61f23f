using System;
using System.ComponentModel.DataAnnotations;
using Continua.Modules.Builds.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds
{
	public class Workspace
	{
		private const string _preinitialisedWorkspaceFileName = "._Continua_CI_preinitialised_workspace_marker";
		private const string _preinitialisedWorkspaceFileContents = "Nothing to see here, move along folks";

		protected Workspace()
		{
		}

		public Workspace( Build build )
		{
			//set the path relative to the build module's root data directory
			//use the escaped project slug to form the partially unique prefix for the workspace path
			//this means when workspaces are listed in the String.Compare order of their RelativePath, they're grouped by project
			RelativePath = Path.Combine( "Ws", PathUtilities.Escape( build.Configuration.Project.Slug, "_" ), build.ShortId );
		}

		public virtual Guid Id { get; set; }
		public virtual bool CanCleanUp { get; set; }

		[StringLength( 1024 )]
		public virtual string RelativePath { get; set; }

		public virtual string LocalLocation
		{
			get { return Path.Combine( BuildConstants.LocalDataPath, RelativePath ); }
		}

		public virtual string UncLocation
		{
			get { return Path.Combine( BuildConstants.DataSharePath, RelativePath ); }
		}

		public virtual void UpdateVariables( Build build )
		{
			try
			{
				if ( !Directory.Exists( LocalLocation ) ) Directory.CreateDirectory( LocalLocation );

				VariableUtilities.SerialiseNamespaceHierarchy( build.Variables, LocalLocation );
			}
			catch ( Exception ex )
			{
				throw new WorkspaceException( "An error occurred while serialising variables to the workspace.", ex );
			}
		}

		public virtual VariableNamespace GetVariables()
		{
			try
			{
				// Null when the folder has not been created.
				return Directory.Exists( LocalLocation )
						   ? VariableUtilities.DeserialiseCurrentVariableNamespace( LocalLocation, Log.Write )
						   : null;
			}
			catch ( Exception ex )
			{
				throw new WorkspaceException( "An error occurred while deserialising variables from the workspace.", ex );
			}
		}

		public virtual bool Initialise( Build build )
		{
			try
			{
				// Must run before CreateDirectory, or the new folder would be moved aside.
				bool archived = ArchiveExistingWorkspaces( LocalLocation );
				//create the local path
				Directory.CreateDirectory( LocalLocation );

				//serialise variables to the workspace
				VariableUtilities.SerialiseNamespaceHierarchy( build.Variables, LocalLocation );
				VariableUtilities.SerialiseEnvironmentNamespace( LocalLocation );

				return archived;
			}
			catch ( Exception ex )
			{
				throw new WorkspaceException( "An error occurred while initialising the workspace.", ex );
			}
		}

		public virtual void Preinitialise()
		{
			try
			{
				ArchiveExistingWorkspaces( LocalLocation );

				Directory.CreateDirectory( LocalLocation );
				// The marker is written after the folder exists, so a later Initialise keeps this
				// folder.
				File.WriteAllText( PathUtilities.Combine( LocalLocation, _preinitialisedWorkspaceFileName ), _preinitialisedWorkspaceFileContents );
			}
			catch ( Exception ex )
			{
				throw new WorkspaceException( "An error occurred while creating the workspace.", ex );
			}
		}

		/// <summary>
		/// Returns false only when a marker file shows the folder was preinitialised; then the
		/// folder is kept as is. Returns true when nothing exists at the path or the earlier folder
		/// was moved aside.
		/// </summary>
		private static bool ArchiveExistingWorkspaces( string path )
		{
			if ( !Directory.Exists( path ) ) return true;

			//check for the preinitialised workspace file
			string preinitialliseMarkerFilePath = PathUtilities.Combine( path, _preinitialisedWorkspaceFileName );
			if ( File.Exists( preinitialliseMarkerFilePath ) )
			{
				// this directory has already been preinitialised
				// the preinitialised file will be removed now, so that this will never occur again
				File.Delete( preinitialliseMarkerFilePath );
				return false;
			}

			const string incrementalArchivePath = "{0}_{1}";
			string archivePath = path;
			int i = 0;
			// The first pass tests the path itself, which exists, so suffixes start at 0. If "abc"
			// and "abc_0" both exist, the folder moves to "abc_1".
			while ( Directory.Exists( archivePath ) )
			{
				archivePath = string.Format( incrementalArchivePath, path, i++ );
			}

			Directory.Move( path, archivePath );

			return true;
		}
	}
}
