/*
 * Exposes a build configuration to the descriptor query model. Its value is the configuration
 * name, and the members Id, Name and Description resolve case-insensitively to text descriptors,
 * each empty when no configuration was supplied.
 */
using System.Collections.Generic;

using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;

namespace Continua.Modules.Builds.Descriptors
{
	public class ConfigurationDescriptor : StringValueDescriptor
	{
		private readonly ConfigurationDTO _configuration;

		/// <summary>
		/// The parameterless form carries no configuration, only a description, so every member
		/// lookup on it yields empty text.
		/// </summary>
		public ConfigurationDescriptor()
			: base(null)
			=> Description = "Details of current configuration";

		public ConfigurationDescriptor(ConfigurationDTO configuration)
			: base(configuration?.Name)
			=> _configuration = configuration;

		public override bool TryGetMember(string name, out IDescriptor descriptor)
		{
			switch (name.ToLower())
			{
				// With no configuration the null-conditional yields null and ?? substitutes an
				// empty string; otherwise the Id is turned into text.
				case "id"          : descriptor = new TextDescriptor(_configuration?.Id.ToString() ?? "") { Description = "A unique identifier for this configuration" }; return true;
				case "name"        : descriptor = new TextDescriptor(_configuration != null ? _configuration.Name : "") { Description = "The name of this configuration" }; return true;
				case "description" : descriptor = new TextDescriptor(_configuration != null ? _configuration.Description : "") { Description = "The description of this configuration" }; return true;
			}

			descriptor = null;
			return false;
		}

		public override bool HasMembers() => true;

		public override IEnumerable<string> GetMemberNames() => new[] { nameof(ConfigurationDTO.Name), nameof(ConfigurationDTO.Description), nameof(ConfigurationDTO.Id) };
	}
}
