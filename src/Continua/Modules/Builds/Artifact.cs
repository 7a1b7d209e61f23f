/*
 * Describes one file registered as a build artifact, holding its name, path, size, hash, viewer
 * type and metadata for storage. Setting FileName or RelativePath also recomputes the matching
 * sort code, so the two sort-code properties follow their source values without a separate call.
 * The full constructor stamps a UTC creation time, marks the artifact not deleted and passes the
 * metadata through SetMetaData, which trims it to fit the 10 * 1024 length limit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds
{
	public class Artifact
	{
		#region Private fields

		private string _fileName;
		private string _relativePath;

		#endregion

		#region Constructors

		public Artifact()
		{
		}

		public Artifact(string fileName, string relativePath, long fileSize, string hash, string viewType, IDictionary<string, string> metadata)
		{
			this.FileName = fileName;
			this.RelativePath = relativePath;
			this.FileSize = fileSize;
			this.Hash = hash;
			this.ViewerType = viewType;

			this.Deleted = false;
			this.Created = DateTime.UtcNow;

			this.SetMetaData(metadata);
		}

		#endregion

		#region Public Properties

		public virtual Guid Id { get; set; }

		[Required]
		[StringLength(1024)]
		public virtual string FileName
		{
			get { return _fileName; }
			set
			{
				_fileName = value;
				// A null name gives a null sort code. The code is rebuilt on every assignment,
				// even when a value is assigned to itself, which AddMissingSortCodes in
				// ArtifactManager relies on.
				FileNameSortCode = (_fileName == null) ? null : _fileName.GetAlphaNumericOrderToken();
			}
		}

        public virtual string FileNameSortCode { get; set; }

		[Required]
		[StringLength(10 * 1024)]
		public virtual string RelativePath 
		{ 
			get { return _relativePath; } 
			set
			{
				_relativePath = value;
				RelativePathSortCode = (_relativePath == null) ? null : _relativePath.GetAlphaNumericOrderToken();
			}
		}

        public virtual string RelativePathSortCode { get; set; }

		public virtual long FileSize { get; set; }

		[Required]
		[StringLength(256)]
		public virtual string Hash { get; set; }

		public virtual bool Deleted { get; set; }

		public virtual DateTime Created { get; set; }

        /// <summary>
        /// Stores the declared viewer type. 
        /// If specified, the viewer type dictates how the artifact should be interpreted and displayed.
        /// </summary>
		[Required(AllowEmptyStrings = true)]
		[StringLength(128)]
        public virtual string ViewerType { get; set; }

		/// <summary>
		/// Artifact metadata. 
		/// Saved as JSON output of an IDictionary object.
		/// </summary>
		[Required]
		[StringLength(10 * 1024)]
		public virtual string MetaData { get; set; }

		public virtual void SetMetaData(IDictionary<string, string> metadata)
		{
			string json = metadata.ToJson();

			// Remove metadata if is too long
			while (json.Length > 10 * 1024)
			{
				// Picks the entry with the longest value, preferring the later of two equal
				// lengths; a null value loses to any non-null one, so a null entry is removed only
				// when every remaining value is null. For example, values of 6,000 and 5,000
				// characters lose the 6,000 one first. Entries are removed from the caller's
				// dictionary itself.
				var max = metadata.Aggregate((a, b) => (b.Value != null && (a.Value == null || a.Value.Length <= b.Value.Length)) ? b : a);
				metadata.Remove(max.Key);
				
				json = metadata.ToJson();
			}

			MetaData = json;
		}

		#endregion
	}
}
