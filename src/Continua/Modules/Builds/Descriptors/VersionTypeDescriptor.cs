/*
 * Offers Default, DotNet and Semantic views of one version string, each returning a descriptor
 * that breaks the string into parts.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Descriptors
{
	public class VersionTypeDescriptor : StringValueDescriptor
	{
		private readonly string _version;

		public VersionTypeDescriptor()
		{
		}

		public VersionTypeDescriptor(string version) : base(version)
		{
			_version = version;
		}

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			descriptor = null;

			var n = name.ToLower();

			if (string.Equals(n, "default") || string.Equals(n, "dotnet")) {
				// The lowercased name is passed on, which is what lets VersionDescriptor recognise
				// "default" however the member was typed.
				descriptor = new VersionDescriptor(n, _version);
				return true;
			}

			if (string.Equals(n, "semantic")) {
				descriptor = new SemanticVersionDescriptor(_version);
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
				"Default",
				"DotNet",
				"Semantic"
			};
		}
	}
}
