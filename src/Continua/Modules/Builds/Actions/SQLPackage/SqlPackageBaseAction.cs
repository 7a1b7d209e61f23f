/*
 * Builds the shared parts of a SqlPackage command line for the export and import actions: the
 * verbosity and parallelism switches, /P property pairs with a masked copy for the log, and
 * quoting of values that contain spaces. The export and import actions call AddBaseArguments and
 * AddProperties from their GetCommandLine. The Command Timeout field is read in two places: a
 * CommandTimeout line in Properties takes its value from the field, and otherwise the field is
 * added as its own /P after all other properties. The class also declares one tool-path collector
 * per SQL Server release and checks a literal command timeout at validation.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    public abstract class SqlPackageBaseAction : BuildExecuteAction, Continua.Stepping.Common.IRequireable
    {
        #region Properties 

        #region Options

        /// <summary>
        /// Only Quiet and Diagnostics add a switch; any other value adds nothing to the command
        /// line.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Logging", "Logging Verbosity", Order = 40, Default = "Normal", Description = "Specifies the amount of information to display in the build log. [/Quiet|/Diagnostics]", Type = PlugInPropertyType.Selection, Group = "Options", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public SqlPackageVerbosity Verbosity { get; set; }

        /// <summary>
        /// Kept as text so it can hold an expression; a literal value is checked in Validate, and
        /// the expanded value is checked again in AddProperties.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Options", "Command Timeout", Order = 12, Group = "Options", Default = "", Expandable = true, Validation = PluginValidationType.ExpandablePositiveIntegerOr0,
            Type = PlugInPropertyType.Text, Description = "The command timeout in seconds when executing queries against SQL Server. Leave blank to use the default of 30 seconds. [/p:CommandTimeout]")]
        public string CommandTimout { get; set; }

        /// <summary>
        /// A value of 0 or 8 adds no switch, because AddBaseArguments treats both as "leave
        /// SqlPackage's setting alone".
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Options", "Max Parallelism", Order = 13, Group = "Options", Default = "8", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0,
            MaxLength = 3, Description = "Degree of parallelism for concurrent operations running against a database. [/MaxParallelism]")]
        public int MaxParallelism { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Options", "Additional Arguments", Order = 14, Group = "Options", Expandable = true, Default = "", Type = PlugInPropertyType.Text,
            Description = "Any extra command-line parameters for SQLPackage.exe.", PlaceHolderText = "")]
        public string AdditionalArguments { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Each element may itself hold several lines, which AddProperties splits apart.
        /// </summary>
        [DataMember(Order = 80)]
        [PlugInProperty("Properties", "Properties", Order = 80, Group = "Properties", Size = 12, Type = PlugInPropertyType.Memo, MaxLength = 10240, Expandable = true,
            Description = "Specify one property per line. [/p]", PlaceHolderText = "property_name=property_value")]
        public string[] Properties { get; set; }

        #endregion
        #endregion

        protected void AddBaseArguments(IBuildSteppingContext context, ProcessArguments args)
        {
            #region Logging

            if (Verbosity == SqlPackageVerbosity.Quiet)
            {
                args.AddWithValue("/Quiet", "True");
            }
            else if (Verbosity == SqlPackageVerbosity.Diagnostics)
            {
                args.AddWithValue("/Diagnostics", "True");
            }

            #endregion

            // 8 matches the Default in the attribute above, so only values that differ from it are
            // passed; for example 4 adds /MaxParallelism with "4", while 0 or a negative value
            // adds nothing.
            if (MaxParallelism > 0 && MaxParallelism != 8)
            {
                args.AddWithValue("/MaxParallelism", MaxParallelism.ToString());
            }
        }

        protected void AddProperties(IBuildSteppingContext context, ProcessArguments args)
        {
            // Set when a CommandTimeout line in Properties has already used the Command Timeout
            // field, so the field is not added a second time at the end.
            bool customCommandTimeout = false;

            if (Properties != null && Properties.Length > 0)
            {
                foreach (var property in Properties)
                {
                    // Only "\r\n" separates lines, and empty lines are dropped.
                    var parts = property.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);

                    // Each expanded part has a real value and a masked value; warnings and the
                    // logged argument use only the masked one.
                    foreach (var part in context.ExpandStringsWithMask(parts, "Properties"))
                    {
                        var line = part.Value;
                        var maskedLine = part.MaskedValue;

                        //split into name/value
                        string content;
                        var name = line.SplitOnFirstMatch("=", out content);

                        // A line whose name is blank or whose value is empty is skipped with a
                        // warning, and the other lines are still processed.
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(content))
                        {
                            context.SendLogMessage(new Continua.Stepping.Common.Message(Continua.Stepping.Common.MessageStatusType.Warning, $"Unable to add property '{maskedLine}'. Invalid format.", true));
                            continue;
                        }

                        name = name.Trim();
                        content = content.Trim();
                        maskedLine = maskedLine.Trim();

                        // Stays null when the masked line can be logged as it is; it is set when
                        // the value is replaced by the timeout field or hidden.
                        string maskedValueExpanded = null;

                        // When the Command Timeout field is set, it overrides the value written on
                        // a CommandTimeout line. The flag is set before the check, so an invalid
                        // field value is not retried at the end either.
                        if (name.Equals("CommandTimeout", System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(CommandTimout))
                        {
                            var maskedString = context.ExpandStringWithMask(CommandTimout, "Command Timeout");
                            content = maskedString.Value;
                            maskedValueExpanded = maskedString.MaskedValue;
                            customCommandTimeout = true;

                            // After expansion the value must be a positive integer: "60" passes,
                            // while "0", "-5" and "abc" log a warning and skip this line.
                            if (string.IsNullOrWhiteSpace(content) || !int.TryParse(content, out var timeoutValue) || timeoutValue <= 0)
                            {
                                context.SendLogMessage(new Continua.Stepping.Common.Message(Continua.Stepping.Common.MessageStatusType.Warning, $"Unable to add property '{maskedLine}'. Invalid property value.", true));
                                continue;
                            }
                        }

                        var lowerCaseName = name.ToLower();

                        // Values of names containing "password" or "apikey", in any case, are
                        // hidden completely in the log: "DbPassword=x" is logged as
                        // DbPassword=**********.
                        if (lowerCaseName.Contains("password") || lowerCaseName.Contains("apikey"))
                        {
                            maskedValueExpanded = "**********";
                        }

                        // The masked result is rebuilt from the name only when the value was
                        // replaced; otherwise the trimmed masked line is used unchanged.
                        var maskedResult = maskedValueExpanded == null ? maskedLine : name + "=" + QuotePropertyOrVariable(maskedValueExpanded);

                        var result = name + "=" + QuotePropertyOrVariable(content);
                        args.AddWithValue("/P", result, maskedValue: maskedResult);
                    }
                }
            }

            // Runs only when no CommandTimeout line used the field. An invalid value logs a
            // warning and returns, which skips just this property because it is the last step.
            if (!customCommandTimeout && !string.IsNullOrEmpty(CommandTimout))
            {
                var maskedTimeout = context.ExpandStringWithMask(CommandTimout, "Command Timeout");
                var maskedValue = "CommandTimeout=" + QuotePropertyOrVariable(maskedTimeout.MaskedValue);

                if (string.IsNullOrWhiteSpace(maskedTimeout.Value) || !int.TryParse(maskedTimeout.Value, out var timeoutValue) || timeoutValue <= 0)
                {
                    context.SendLogMessage(new Continua.Stepping.Common.Message(Continua.Stepping.Common.MessageStatusType.Warning, $"Unable to add property '{maskedValue}'. Invalid property value.", true));
                    return;
                }

                var actualValue = "CommandTimeout=" + QuotePropertyOrVariable(maskedTimeout.Value);
                args.AddWithValue("/P", actualValue, maskedValue: maskedValue);
            }
        }

        /// <summary>
        /// A value without a space is returned unchanged. A value with a space loses any
        /// surrounding quotes, gets a lone trailing backslash doubled so it does not escape the
        /// closing quote, and is then wrapped in quotes. For example, C:\My Dir\ becomes "C:\My
        /// Dir\\".
        /// </summary>
        protected static string QuotePropertyOrVariable(string value)
        {
            if (!value.Contains(" "))
            {
                return value;
            }

            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                //remove quotes
                value = value.Substring(1, value.Length - 2);
            }

            // An existing double backslash is left alone, so the result never ends in three
            // backslashes.
            if (value.EndsWith("\\") && !value.EndsWith("\\\\"))
            {
                //add a second slash
                value = $"{value}\\";
            }

            //now re-add quotes
            value = $"\"{value}\"";

            return value;
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // SqlPackage runs in the build's workspace folder.
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Builds one collector per release by pairing the three arrays below by position. Each
        /// collector looks for sqlpackage.exe in the DAC\bin folder for that release under both
        /// Program Files folders and stores what it finds in "Path". For example, "2019" with "150"
        /// gives SqlPackage.2019, which searches %PROGRAMFILES%\Microsoft SQL Server\150\DAC\bin.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            var years = new[] { "2005", "2008", "2012", "2014", "2016", "2017", "2019" };

            var gacVersions = new[] { "90", "100", "110", "120", "130", "140", "150" };

            // Fixed collector ids, one per release, in the same order as the years.
            var guids = new[]
            {
                "{b85065c0-6b95-4755-9cdf-ffd4d395b9a6}",
                "{fb1ea3fe-8b1b-4413-acdd-144e024a3ef7}",
                "{e85105bd-f743-438c-998d-1d189fee58c8}",
                "{b28408ba-4914-4c5b-abac-e5e4e78ed859}",
                "{34fd7efb-e132-43b3-ae37-5478ea6f8a10}",
                "{8f13f94d-08eb-4ffa-b69b-4cfb308f2a0c}",
                "{c79ab523-a0e4-4bd2-bb17-2ac42e91fa7c}"
            };

            // The result is sized from years, so the three arrays must stay the same length and in
            // the same order.
            var result = new PropertyCollectorDefinition[years.Length];

            var combo = years.ZipMany(l => (l[0], l[1], l[2]), gacVersions, guids).ToList();

            int index = 0;

            foreach (var tuple in combo)
            {
                result[index++] = new PropertyCollectorDefinition(System.Guid.Parse(tuple.Item3), $"SqlPackage.{tuple.Item1}", $"SqlPackage {tuple.Item1}", new PathFinderPlugIn
                {
                    Executable = @"sqlpackage.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        $@"%PROGRAMFILES%\Microsoft SQL Server\{tuple.Item2}\DAC\bin",
                        $@"%PROGRAMFILES(x86)%\Microsoft SQL Server\{tuple.Item2}\DAC\bin"
                    }
                });
            }

            return result;
        }

        public override bool RequiresLicense()
        {
            return true;
        }

        /// <summary>
        /// Matches "SqlPackage" on its own or followed by a dot, such as "SqlPackage.2019", but not
        /// "SqlPackageX".
        /// </summary>
        public override string PropertyCollectorPattern => "^SqlPackage(?:\\.|$)";

        #region IRequireable Implementation

        public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
        {
            // Only a literal timeout is checked here; a blank value passes, and an expression is
            // checked after expansion in AddProperties.
            if (!string.IsNullOrWhiteSpace(CommandTimout) && !CommandTimout.IsExpression())
            {
                if (!int.TryParse(CommandTimout, out var value) || value <= 0)
                {
                    throw new Shared.Exceptions.ValidationException("The Command Timeout is not a valid positive integer or expression");
                }
            }

            return base.Validate(context);
        }

        #endregion
    }
}
