/*
 * Imports JUnit XML result files into a build step: the configured patterns are expanded and
 * matched to files, each file is parsed by JUnitParserHelper, and its unit tests are registered
 * with the server through the stepping context. The mapping properties decide where the Assembly
 * column value comes from, and a regular expression applied to each report's system output can
 * fail the action. Execute walks the files in turn, keeping a success flag and an error text that
 * it returns together as a tuple. An exception on any file ends the loop at once. Validate
 * requires at least one non-blank pattern before deferring to the base class.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using FileAttributes = System.IO.FileAttributes;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions
{
    [PlugIn("Testing","Import JUnit Tests", DefaultInstanceName = "Import JUnit Tests [${FilePatterns}]", HelpUrlKey ="ImportJUnitTestsActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [DataContract]
    public class ImportJUnitTestsAction : ImportTestsBaseAction
    {
        /// <summary>
        /// Backing list for FilePatterns; it stays null until the getter first runs or a value is
        /// assigned.
        /// </summary>
        List<string> _filePatterns;

        public ImportJUnitTestsAction()
        {
            // Defaults read the package attribute from each test suite, with the expanded Assembly
            // value "_" as the fallback when that attribute is absent.
            AssemblyMappingOption = JUnitAssemblyMapping.UsePackageAttributeOnTestSuite;
            AlternativeAssemblyMappingOption = JUnitAssemblyMapping.UseSpecificValue;
            Assembly = "_";
        }

        /// <summary>
        /// A single path kept alongside FilePatterns; the FilePatterns getter moves any non-empty
        /// value here into the pattern list.
        /// </summary>
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        [PlugInProperty("File", "XML Files",
            Type = PlugInPropertyType.Text,
            MaxLength = 10240,
            IsRequired = true,
            Expandable = true,
            Size = 6,
            Patternable = true,
            Description ="The path or paths of JUnit output XML files to import.",
            PlaceHolderText = @"$Workspace$\**Test.xml")]
        [DataMember(Order = 2)]
        public override string[] FilePatterns
        {
            // The getter has a side effect: a non-empty FileName is appended once and then
            // cleared, so later reads do not add it again. It returns a new array each time, so
            // changing the returned array does not change the stored patterns.
            get
            {
                if (_filePatterns == null)
                {
                    _filePatterns = new List<string>();
                }

                //If there is still a value in the FileName property then migrate to FilePatterns and clear FileName
                if (!String.IsNullOrEmpty(FileName))
                {
                    _filePatterns.Add(FileName);
                    FileName = null;
                }

                return _filePatterns.ToArray();
            }
            set
            {
                // LINQ's ToList throws ArgumentNullException if null is assigned.
                _filePatterns = value.ToList();
            }
        }

        [PlugInProperty("Settings", "Assembly Mapping", Description = "Choose what value to use for the Assembly column in the Unit Tests view",
            Group = "Settings", Type = PlugInPropertyType.Selection,
            Default =nameof(JUnitAssemblyMapping.UsePackageAttributeOnTestSuite),
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 3)]
        public JUnitAssemblyMapping AssemblyMappingOption { get; set; }

        /// <summary>
        /// Shown only while the primary mapping reads the package attribute, because it is used
        /// only when that attribute is missing or empty.
        /// </summary>
        [PlugInProperty("Settings", "Alternative Assembly Mapping", Description = "Choose what value to use for the Assembly column in the Unit Test view if the package attribute is missing or empty",
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            Default = nameof(JUnitAssemblyMapping.UseFileName),
            ValueOptionsGetterExcludeDisplayNames = "Use Package Attribute On Test Suite",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("AssemblyMappingOption", PlugInRuleOperator.EqualTo, nameof(JUnitAssemblyMapping.UsePackageAttributeOnTestSuite))]
        [DataMember(Order = 4)]
        public JUnitAssemblyMapping AlternativeAssemblyMappingOption { get; set; }

        /// <summary>
        /// With Or evaluation the field is visible when either mapping option is UseSpecificValue;
        /// its value is expanded per file in Execute.
        /// </summary>
        [PlugInProperty("Settings", "Assembly", Group = "Settings", 
                        Expandable = true, IsRequired = true, 
                        Default ="_",
                        VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.Or
                        )]
        [VisibilityRule("AssemblyMappingOption", PlugInRuleOperator.EqualTo, nameof(JUnitAssemblyMapping.UseSpecificValue))]
        [VisibilityRule("AlternativeAssemblyMappingOption", PlugInRuleOperator.EqualTo, nameof(JUnitAssemblyMapping.UseSpecificValue))]
        [DataMember(Order = 5)]
        public string Assembly { get; set; }

        /// <summary>
        /// Treated as a regular expression, not a literal string; a blank value turns the check
        /// off.
        /// </summary>
        [PlugInProperty("File", "System Out Error Match", Group = "Options", Description = "Fail action with error if the specified regular expression pattern is found in the system output message. Set to blank string to skip error matching.", PlaceHolderText = "Error:", Default = "Error:")]
        [DataMember(Order = 6)]
        public string SystemOutErrorMatch { get; set; }


        public override (bool, string) Execute(IBuildSteppingContext context, bool verbose, bool quiet)
        {
            if (verbose)
            {
                context.SendLogMessage(new Message(MessageStatusType.Debug, "System out error match: " + SystemOutErrorMatch), false);
                context.SendLogMessage(new Message(MessageStatusType.Debug, $"Fail action if any tests fail: {FailIfTestFails}"), false);
                context.SendLogMessage(new Message(MessageStatusType.Debug, $"Fail action if any tests error: {FailIfTestErrors}"), false);
            }

            // Variables in each pattern are expanded before any file matching takes place.
            List<string> expandedPatterns = ExpandFilePatterns(context, "XML Files", FilePatterns);

            IEnumerable<string> matchingFiles;
            using (var matcher = new FileMatcher(false, 1000))
            {
                matchingFiles = matcher.GetMatches(expandedPatterns);
            }
            var errors = string.Empty;
            // With no matches the action fails at once and nothing is registered.
            if (!matchingFiles.Any())
            {
                errors = "No input files were found that match the specified patterns.";
                Message message = new Message(MessageStatusType.Error, errors);
                context.SendLogMessage(message, false);
                return (false, errors);
            }

            bool success = true;
            

            foreach (var inputFile in matchingFiles)
            {
                try
                {
                    // A missing file sets success to false but does not skip the file; parsing is
                    // still attempted, and any exception it raises is handled by the catch below.
                    if (!Alphaleonis.Win32.Filesystem.File.Exists(inputFile))
                    {
                        errors = "The input file " + inputFile + " was not found.";
                        Message message = new Message(MessageStatusType.Error, errors);
                        context.SendLogMessage(message, false);
                        success = false;
                    }

                    // Example: package attribute with the alternative UseFileName gives
                    // useSuitePackageAttribute true, useFileName true and a null assembly value.
                    // With the alternative UseSpecificValue, useFileName is false and Assembly is
                    // expanded, for example to "_".
                    bool useSuitePackageAttribute = AssemblyMappingOption == JUnitAssemblyMapping.UsePackageAttributeOnTestSuite;
                    bool useFileName = AssemblyMappingOption == JUnitAssemblyMapping.UseFileName || 
                        (useSuitePackageAttribute && AlternativeAssemblyMappingOption == JUnitAssemblyMapping.UseFileName);
                    string assemblyAttributeValue = useFileName ? null : context.ExpandSafeString(Assembly, nameof(Assembly));


                    var helper = new JUnitParserHelper(useSuitePackageAttribute, useFileName, assemblyAttributeValue) { ReportFile = inputFile };
                    var result = helper.ParseReport(context);

                    // Standard-error text captured from the report is logged as an error and fails
                    // the action, whatever the test results are.
                    if (!string.IsNullOrWhiteSpace(result.SystemErrorMessage))
                    {
                        errors = result.SystemErrorMessage;
#pragma warning disable CS0618 // Type or member is obsolete
                        Message message = new Message(MessageStatusType.Error, errors);
                        context.SendLogMessage(message, false);
                        success = false;
                    }

                    if (!string.IsNullOrWhiteSpace(result.SystemOutMessage))
                    {
                        bool errorsFoundInSystemOutMessages = false;
                        // A null setting falls back to "Error:", but an empty or whitespace
                        // setting skips matching entirely. For example, null still matches
                        // "Error:", while "" never matches.
                        if (!string.IsNullOrWhiteSpace(SystemOutErrorMatch ?? "Error:"))
                        {
                            try
                            {
                                errorsFoundInSystemOutMessages = Regex.IsMatch(result.SystemOutMessage, SystemOutErrorMatch ?? "Error:");
                            }
                            catch ( Exception ex)
                            {
                                errors = "An error occurred while matching the regular expression '" + SystemOutErrorMatch + "' against the System Output message: " + ex.Message;
                                Message message = new Message(MessageStatusType.Error, errors);
                                context.SendLogMessage(message, false);
                                success = false;
                            }
                            
                        }

                        // On a match the whole system output is logged as an error, not just the
                        // matching part.
                        if (errorsFoundInSystemOutMessages)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, result.SystemOutMessage), false);

                            success = false;
                        }
                        else if (verbose)
                        {                            
                            context.SendLogMessage(new Message(MessageStatusType.Debug, result.SystemOutMessage), false);
                        }
                    }

                    if (!quiet)
                    {
                        // The parse result is formatted into the message through its own string
                        // conversion.
                        Message message = new Message(MessageStatusType.Debug, "JUnit results from file '{0}': {1} ", inputFile, result);
                        context.SendLogMessage(message, false);
                    }
#pragma warning restore CS0618 // Type or member is obsolete

                    // A null test list counts as zero here; the same null list is still passed to
                    // RegisterUnitTests below.
                    var tempTotalTestCount = result.UnitTests?.Count ?? 0;
                    if (verbose)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Debug, $"Registering {tempTotalTestCount} unit tests with server"), false);
                    }

                    // Registration runs for every parsed file, even when errors were already found
                    // for it.
                    context.RegisterUnitTests(result.UnitTests, result.UnitTestTotals);
                    context.AdjustMetricsForShelvedUnitTests(result);
                    if(!quiet)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Finished registering {tempTotalTestCount} unit tests with server"), false);
                    }

                    // These checks append with += while the earlier error paths replace the text
                    // with =, so counts from several files build up in the returned text.
                    if (FailIfTestFails && result.Failures > 0)
                    {
                        errors += $"{result.Failures} tests in file {inputFile} failed. ";
                        success = false;
                    }

                    if (FailIfTestErrors && result.Errors > 0)
                    {
                        errors += $"{result.Errors} tests in file {inputFile} errors. ";
                        success = false;
                    }
                    // Parse errors fail the action under the FailIfTestErrors option, not under a
                    // separate setting.
                    if (FailIfTestErrors && result.ParseErrors > 0)
                    {
                        errors += $"{result.ParseErrors} tests in file {inputFile} had parse errors.";
                        success = false;
                    }
                
                }
                catch (Exception ex)
                {
                    // The first exception stops processing of all remaining files and returns
                    // failure with this message.
                    errors = "Error importing file "+inputFile+" \n"+ex.Message+".";
                    Message message = new Message(MessageStatusType.Error, errors);
                    context.SendLogMessage(message, false);

                    return (false, errors);
                }
            }

            return (success, errors);
        }

        /// <summary>
        /// Validates the stepping action.
        /// </summary>
        /// <param name="context">The context.</param>
        public override bool Validate(IExpansionContext context)
        {
            //Check the file path
            if (FilePatterns == null || !FilePatterns.Any(f=>!string.IsNullOrWhiteSpace(f)))
            {
                // An empty setting throws here rather than returning false.
                throw new ValidationException("XML Files is required");
            }
            foreach (var path in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Blank entries are skipped; only non-blank patterns are checked as expression
                    // paths.
                    ExpressionUtils.ValidateExpressionPathField(path, "XML Files");
                }
            }

            return base.Validate(context);
        }
    }
}
