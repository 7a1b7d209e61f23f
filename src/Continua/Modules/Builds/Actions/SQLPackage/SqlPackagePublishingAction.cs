/*
 * SqlPackage action settings that add a required source .dacpac, an overwrite flag, an optional
 * publish profile and free-text variables on top of the target-database options of its base.
 * AddVariables turns each "name=value" line into a /V argument with a display form that hides
 * secrets, and Validate requires the source file to be a .dacpac path.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    [DataContract]
    public class SqlPackagePublishingAction : SqlPackageActionWithTargetDatabase
    {
        /// <summary>
        /// Validate requires it to be non-blank with a .dacpac extension.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Source File", Order = 21, IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text,
        FileSpecs = "dacpac", UseFileSpecs = true,
        Description = "The path to a file to be used as the source. This would generally have the extension .dacpac. [/SourceFile]",
        PlaceHolderText = @"$Workspace$\source.dacpac")]
        public string SourceFile { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty("Settings", "Overwrite existing files. [/OverwriteFiles]", Order = 25, Expandable = true, Default = "True", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteFiles { get; set; }

        /// <summary>
        /// Optional, and its path expression is checked only when it is set.
        /// </summary>
        [DataMember(Order = 26)]
        [PlugInProperty("Settings", "Publish Profile", Order = 26, Expandable = true, Default = "", UseFileSpecs = true, FileSpecs = "xml", Type = PlugInPropertyType.Text,
        Description = "The file path to a DAC Publish Profile. The profile defines a collection of properties and variables defining the target database connection and deployment settings. [/Profile]",
        PlaceHolderText = @"$Workspace$\publish.xml")]
        public string PublishProfile { get; set; }

        /// <summary>
        /// Each element may hold several lines because the field is a memo; AddVariables splits
        /// them on newlines.
        /// </summary>
        [DataMember(Order = 60)]
        [PlugInProperty("Variables", "Variables", Order = 60, Group = "Variables", Size = 12, Type = PlugInPropertyType.Memo, MaxLength = 10240, Expandable = true,
            Description = "Specify one variable per line. [/Variables]",
            PlaceHolderText = "variable_name=variable_value")]
        public string[] Variables { get; set; }

        /// <summary>
        /// Adds nothing when Variables is null or empty; otherwise each non-empty line is expanded
        /// with masking and split at its first '=', and one /V argument is added per valid line.
        /// </summary>
        protected void AddVariables(IBuildSteppingContext context, ProcessArguments args)
        {
            if (this.Variables == null || this.Variables.Length == 0)
            {
                return;
            }

            foreach (var variable in this.Variables)
            {
                var variables = variable.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var v in context.ExpandStringsWithMask(variables, "Variables"))
                {
                    // The part before the first '=' is treated as the variable name and the rest
                    // as its value, so "a=b=c" gives the name "a" and the value "b=c".
                    var value = v.Value.SplitOnFirstMatch("=", out var varValue);
                    var maskedValue = v.MaskedValue;
                    // Lines such as "Name=" with an empty value, or "=x" with a blank name, are
                    // rejected and logged as a warning.
                    if (!string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(varValue))
                    {
                        value = value.Trim();
                        varValue = varValue.Trim();
                        maskedValue = maskedValue.Trim();

                        // Hard-code masking of the variables that are probable secrets.
                        string mask = null;
                        var lowVariableName = value.ToLower();
                        // The match ignores case, so "DbPassword=abc" is shown in logs with the
                        // value "**********" no matter how it was expanded.
                        if (lowVariableName.Contains("password") || lowVariableName.Contains("apikey"))
                        {
                            mask = "**********";
                        }
                        // Names that are not hard-masked use the masked expansion of the whole
                        // line as their display text.
                        var maskedVariable = mask == null ? maskedValue : $@"{value}={QuotePropertyOrVariable(mask)}";

                        var unmaskedVariable = $@"{value}={QuotePropertyOrVariable(varValue)}"; // e.g. /v:Variable1="Value1";
                        // The process receives the real value, while the masked text is the form
                        // used for display.
                        args.AddWithValue("/V", unmaskedVariable, QuoteType.None, secret: false, SecretType.None, maskedVariable, false);
                    }
                    else
                    {
                        // The warning shows the masked text, so a malformed line does not expose
                        // expanded secrets.
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Unable to add property '{maskedValue}'. Invalid format.", true), false);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run before the base validation, so a missing Source File is reported first.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(SourceFile))
            {
                throw new ValidationException("The Source File is required");
            }

            ExpressionUtils.ValidateExpressionPathField(SourceFile, "Source File", ".dacpac");
            if (!string.IsNullOrWhiteSpace(PublishProfile))
            {
                ExpressionUtils.ValidateExpressionPathField(PublishProfile, "Publish Profile");
            }
            return base.Validate(context);
        }
    }
}
