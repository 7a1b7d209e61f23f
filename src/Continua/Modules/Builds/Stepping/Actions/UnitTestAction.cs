using System;
using System.IO;
using System.Xml.Schema;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.BuildWorking;
using Continua.Modules.Builds.Resources;
using Continua.Modules.Builds.UnitTests.ParserHelpers;
using Continua.API.PlugIns;
using Continua.Shared.Step;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Stepping.Actions
{
    /// <summary>
    /// Base class for test action used to run unit tests within a build.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public abstract class UnitTestAction : BuildExecuteAction
    {
        /// <summary>
        /// Abstract property for the search pattern for finding test result file.
        /// </summary>
        public abstract string FileName { get; set; }

        /// <summary>
        /// Each concrete test action supplies the parser that matches its report format.
        /// </summary>
        protected abstract IUnitTestParserHelper Parser { get; }

        /// <summary>
        /// Abstract property to the name of the final test result file.
        /// </summary>
        public abstract string ReportFilename { get; set; }

        /// <summary>
        /// Fail the action if any tests fail.
        /// </summary>
        [PlugInProperty("Behaviour", "Fail action if any tests Fail", Type = PlugInPropertyType.CheckBox, Default = "false")]
        [System.Runtime.Serialization.DataMember(Order = 1)]
        public bool FailIfTestFails { get; set; }

        /// <summary>
        /// Fail the action if any tests error.
        /// </summary>
        [PlugInProperty("Behaviour", "Fail action if any tests Error", Type = PlugInPropertyType.CheckBox, Default = "true")]
        [System.Runtime.Serialization.DataMember(Order = 2)]
        public bool FailIfTestErrors { get; set; }


        /// <summary>
        /// Set by derived actions after parsing; this base class never reads it.
        /// </summary>
        protected bool AllPassed { get; set; }

        /// <summary>
        /// Creates the report file name in the working directory based on the given file name and returns it.
        /// If a file with that name already exists, a time-stamped name is returned instead.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="oldFileName">Optional, if null it will be obtained from the FileName property.</param>
        protected string GetReportFileName(IBuildSteppingContext context, string oldFileName = null)
        {
            if (oldFileName == null)
                oldFileName = FileName;
            var path = context.AnchorPathToWorkspace(context.ExpandQueries(oldFileName));
            var fileName = System.IO.Path.GetFileNameWithoutExtension(path);
            // The report is always written as .xml whatever extension the search pattern had, so
            // "Results\*.trx" becomes "*.xml" in the working directory.
            fileName += ".xml";
            var fullPath = Path.Combine(GetWorkingDirectory(context), fileName);
            var fileInfo = new FileInfo(fullPath);
            // Avoids overwriting an earlier report: the new name keeps the whole existing name,
            // extension included, and appends the UTC binary tick value, e.g.
            // "tests.xml_5247...xml".
            if (fileInfo.Exists)
            {                
                var directory = fileInfo.DirectoryName;
                var name = string.Format("{0}_{1}.xml", fileInfo.Name, DateTime.UtcNow.ToBinary());
                fullPath = Path.Combine(directory, name);
            }
            
            return fullPath;
        }

        protected UnitTestParseResult ParseReport(IBuildSteppingContext context, string reportFilename)
        {
            try
            {
                return this.Parser.ParseReport(context, reportFilename);
            }
            catch (Exception ex)
            {
                // Parser failures are rethrown as SteppingException carrying only the message; the
                // original exception and its stack are not kept.
                throw new Continua.Stepping.SteppingException(ex.Message);
            }
        }
    }
}
