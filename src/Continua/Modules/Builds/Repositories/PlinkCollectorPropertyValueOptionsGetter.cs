/*
 * Builds the value options for a version-control plug-in property from server properties whose
 * namespace starts with "Server.Plink" (any case). Each option's key is the namespace and property
 * name joined by a dot, and its label is the property name. A missing or non-version-control
 * plug-in type yields a single blank option. A missing property manager yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Repositories;
using Continua.Properties;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Repositories
{
	public class PlinkCollectorPropertyValueOptionsGetter:IPlugInPropertyValueOptionsGetter
	{
		private readonly IServerPropertyManager _serverPropertyManager;

		public PlinkCollectorPropertyValueOptionsGetter(IServerPropertyManager serverPropertyManager)
		{
			_serverPropertyManager = serverPropertyManager;
		}
		public IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null,
			string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
		{
			// Activator.CreateInstance needs a public parameterless constructor on pluginType, and
			// it builds a throwaway instance on every call just to test the type.
			if (pluginType == null || !(Activator.CreateInstance(pluginType) is VersionControlPlugIn))
			{
				//only compatible with version control plugins
				return new[]{new PlugInPropertyValueOption("","")};
			}
			var result = new List<PlugInPropertyValueOption>();
			if (_serverPropertyManager == null)
			{
				return result;
			}

			// Exclusions are comma-separated and matched against the property name only, ignoring
			// case, so "Key,key" both drop a property named KEY.
			var exludeValues = string.IsNullOrWhiteSpace(excludeDisplayNames)
				? new string[0]
				: excludeDisplayNames.SplitWithDelimiters(new[] {','}).ToArray();
			
			var properties = _serverPropertyManager.GetProperties();
			// The pattern has no trailing dot, so namespaces such as "server.plinkextra" also
			// match.
			var regex = new Regex("^Server\\.Plink",RegexOptions.IgnoreCase);
			foreach (var property in properties)
			{
				if (regex.IsMatch(property.Namespace) &&
				    (exludeValues.Length == 0 || !exludeValues.Any(excludeValue =>
					    property.PropertyName.Equals(excludeValue, StringComparison.OrdinalIgnoreCase))))
				{
					var key = property.Namespace + "." + property.PropertyName;
					result.Add(new PlugInPropertyValueOption(key, property.PropertyName));
				}
			}

			return result;
		}
	}
}
