/*
 * Adds an optional artifacts output directory to dotnet actions that derive from this class.
 * Derived actions call AddCommonArguments while building their command line. The argument is
 * written only when the configured .NET major version is at least 8. Validate checks the raw path
 * expression whenever it is set, whatever the version.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    public class DotNetArtifactActionBase : DotNetActionBase
    {
        #region PlugIn Properties
        /// <summary>
        /// The regex hides this field for property namespaces from NetCore.App.1 through
        /// NetCore.App.7, in line with the version gate in AddCommonArguments.
        /// </summary>
        [DataMember(Order = 14), PlugInProperty("Settings", "Artifacts Path", Order = 14, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, 
            IsRequired = false, Expandable = true, Group = "Settings", Description = @"All build output files will go in subfolders under the specified path, separated by project. [--artifacts-path]"), 
         VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotMatchRegEx, @"^NetCore\.App\.[1-7]\.")]
        public virtual string ArtifactsPath { get; set; }
        #endregion

        /// <summary>
        /// Virtual, so derived actions can add further shared arguments. It only appends, so
        /// callers control where in the argument list the switch lands.
        /// </summary>
        protected virtual void AddCommonArguments(IBuildSteppingContext context, ProcessArguments args)
        {
            
            // The artifacts switch is written only for .NET 8 or later. An ArtifactsPath left over
            // from an older version is ignored.
            if (this.DotNetMajorVersionIsLeast(8))
            {
                // output directory
                string artifactsPath = context.ExpandSafeString(this.ArtifactsPath, "Artifacts Path");
                if (!String.IsNullOrWhiteSpace(artifactsPath))
                {
                    string artifactsPathAdjusted = context.AnchorPathToWorkspace(artifactsPath.Trim());
                    args.AddWithValue("--artifacts-path", artifactsPathAdjusted,  QuoteType.Always);
                }
            }
        }

        public override bool Validate(IExpansionContext context)
        {
            // output directory
            if (!String.IsNullOrWhiteSpace(this.ArtifactsPath))
            {
                ExpressionUtils.ValidateExpressionPathField(this.ArtifactsPath, "Artifacts Path", isDirectory: true);
            }

            return base.Validate(context);
        }
    }
}
