/*
 * Lists the property collector namespaces a version control plug-in may use, filtered by the
 * plug-in's PropertyCollectorPattern and by a list of names to exclude. A missing pluginType, or
 * one that does not create a VersionControlPlugIn, gives a single blank option.
 */
namespace Continua.Modules.Builds.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Shared.Extensions;
    using Continua.Properties;

    public class RepositoryCollectorPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        private readonly IPropertyCollectorManager _propertyCollectorManager;

        public RepositoryCollectorPropertyValueOptionsGetter( IPropertyCollectorManager propertyCollectorManager )
        {
            _propertyCollectorManager = propertyCollectorManager;
        }

        /// <summary>
        /// Only pluginType and excludeDisplayNames affect the result; pluginType is created with
        /// Activator.CreateInstance, which needs a parameterless constructor.
        /// </summary>
        public IEnumerable< PlugInPropertyValueOption > GetValueOptions( Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false )
        {
            VersionControlPlugIn versionControlPlugIn;
            if ( pluginType == null || ( versionControlPlugIn = Activator.CreateInstance( pluginType ) as VersionControlPlugIn ) == null )
                return new[] { new PlugInPropertyValueOption( "", "" ) };

            // With no collector manager the list comes back empty, not as the single blank option.
            var valueOptions = new List<PlugInPropertyValueOption>();
            if ( _propertyCollectorManager != null )
            {
                var propertyCollectors = _propertyCollectorManager.GetPropertyCollectors( false );
                // The match is case-insensitive and unanchored unless the pattern anchors itself,
                // so a pattern "Git" would match a namespace "MyGitCollector".
                var regex = new Regex( versionControlPlugIn.PropertyCollectorPattern, RegexOptions.IgnoreCase );
                // Comma-separated names are split into an array; a null, empty or whitespace
                // string means nothing is excluded.
                var excludes = string.IsNullOrWhiteSpace( excludeDisplayNames ) ? new string[ 0 ] : excludeDisplayNames.SplitWithDelimiters( new[] { ',' }, '"', '\0', StringSplitOptions.RemoveEmptyEntries, true, true ).ToArray();
                foreach ( var collector in propertyCollectors )
                {
                    if ( !regex.IsMatch( collector.Namespace ) )
                    {
                        continue;
                    }

                    // An exclusion matches the whole namespace, ignoring case, so "Git.Props"
                    // excludes "git.props" but not "git.props2".
                    if ( excludes.Length == 0 || !excludes.Any( excludeValue => collector.Namespace.Equals( excludeValue, StringComparison.OrdinalIgnoreCase ) ) )
                    {
                        valueOptions.Add( new PlugInPropertyValueOption( collector.Namespace, collector.Namespace ) );
                    }
                }
            }

            return valueOptions;
        }
    }
}
