/*
 * Exposes a project's name, description and slug as named members of a dynamic descriptor, each
 * wrapped in a TextDescriptor with its own help text, so callers can look values up by member
 * name. Lookups for any other name fall through to the base descriptor. The member-name list puts
 * the three project members ahead of the base ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;

namespace Continua.Common.Descriptors {
	public class ProjectDescriptor : DynamicDescriptor {
		private readonly ProjectDTO _project = null;

		public ProjectDescriptor() {
			Description = "Details of current project";
		}

		public ProjectDescriptor(ProjectDTO project)
			: this() {
			_project = project;
		}

		/// <summary>
		/// Matching is case-insensitive through ToLower, so "SLUG" and "slug" both hit; with no
		/// project, every member yields an empty string rather than null.
		/// </summary>
		public override bool TryGetMember(string name, out IDescriptor descriptor) {
			switch(name.ToLower()) {
				case "name":
					descriptor = new TextDescriptor(_project == null ? "" : _project.Name);
				    descriptor.Description = "The name of the project the current configuration is a part of";
					return true;
				case "description":
					descriptor = new TextDescriptor(_project == null ? "" : _project.Description);
				    descriptor.Description = "The description of the project the current configuration is a part of";
					return true;
				case "slug":
					descriptor = new TextDescriptor(_project == null ? "" : _project.Slug);
				    descriptor.Description = "A shortened version of the project name which is safe to use within URLs and other whitespace sensitive identifiers";
					return true;
			}
			return base.TryGetMember(name, out descriptor);
		}

		public override bool HasMembers() {
			return true;
		}

		/// <summary>
		/// Unlike the members, the descriptor's own value is null, not an empty string, when no
		/// project was given.
		/// </summary>
		public override object GetValue() {
            return _project == null ? null : _project.Name;
		}

		public override IEnumerable<string> GetMemberNames() {
			return new[] {"Name", "Description", "Slug"}.Concat(base.GetMemberNames());
		}
	}
}
