/*
 * Splits a four-part dotted version string into Major, Minor, Build and Revision text members,
 * with the order of the last two chosen by the selection name.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Descriptors
{
	public class VersionDescriptor : StringValueDescriptor
	{
		private readonly string _selectionName;

		private readonly string _version;

		private string _major;
		private string _minor;
		private string _build;
		private string _revision;

		public VersionDescriptor(string selectionName, string version) : base(version)
		{
			_selectionName = selectionName;
			_version = version;
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			// Parsing runs on every member lookup and first resets all four parts to empty, so a
			// null, empty or non-four-part version such as "1.2.3" yields empty members.
			ParseVersionString();

			switch (name.ToLower()) {
				case "major":
					descriptor = new TextDescriptor(_major) {
						Description = "The major component of the version number"
					};
					return true;
				case "minor":
					descriptor = new TextDescriptor(_minor) {
						Description = "The minor component of the version number"
					};
					return true;
				case "build":
					descriptor = new TextDescriptor(_build) {
						Description = "The build component of the version number"
					};
					return true;
				case "revision":
					descriptor = new TextDescriptor(_revision) {
						Description = "The revision component of the version number"
					};
					return true;
			}

			return false;
		}

		public override bool HasMembers()
		{
			return true;
		}

		public override IEnumerable<string> GetMemberNames()
		{
			return new[] {
				"Major",
				"Minor",
				"Build",
				"Revision"
			};
		}

		private void ParseVersionString()
		{
			_major = string.Empty;
			_minor = string.Empty;
			_build = string.Empty;
			_revision = string.Empty;

			if (string.IsNullOrEmpty(_version)) {
				return;
			}

			var parts = _version.Split('.');

			if (parts.Length != 4) {
				return;
			}

			_major = parts[0];
			_minor = parts[1];

			if (_selectionName == "default") {
				_revision = parts[2];
				_build = parts[3];
				return;
			}

			_build = parts[2];
			_revision = parts[3];
		}
	}
}
