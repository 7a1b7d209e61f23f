/*
 * Links a configuration, with its project, to its repositories and their statistics.
 */
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
	[DataContract]
	public class ConfigurationRepositoriesDTO : DataTransferObject
	{
		public ConfigurationRepositoriesDTO()
		{
		}

		/// <summary>
		/// Sets only Configuration. Repositories and RepositoryStats stay null after either
		/// constructor, so callers must create those lists.
		/// </summary>
		public ConfigurationRepositoriesDTO(SecurableEntityWithProjectDTO configuration)
		{
			Configuration = configuration;
		}

		[DataMember(Order = 11)]
		public SecurableEntityWithProjectDTO Configuration
		{
			get;
			set;
		}

		[DataMember(Order = 12)]
		public List<RepositoryDTO> Repositories
		{
			get;
			set;
		}

		[DataMember(Order = 13)]
		public List<RepositoryStatsDTO> RepositoryStats
		{
			get;
			set;
		}
	}
}
