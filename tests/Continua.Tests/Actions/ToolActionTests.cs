using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.WebApp;
using Continua.Modules.Builds.Actions.Deployment.Docker;
using Continua.Modules.Builds.Actions.Docker;
using Continua.Modules.Builds.Agent.Context;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Descriptors;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.Actions
{
    public class ToolActionTests
    {
        private static int _port;

        /// <summary>
        /// Links the agent's descriptor for its collected properties in as $Agent$, the way the agent
        /// builds the root descriptor of a stage (a port of its own, as the descriptors are cached).
        /// </summary>
        private static StageRunner OnAgentWith(params PropertyDTO[] properties)
        {
            var stage = new StageRunner();
            foreach (var property in properties)
                stage.AgentProperties.Add(property);
            var factory = typeof(AgentStageSteppingContext).Assembly.GetType("Continua.Modules.Builds.Agent.AgentRootDescriptorFactory");
            var agent = factory.GetMethod("ForAgent_Runtime").Invoke(null, new object[] { "localhost", Interlocked.Increment(ref _port), properties, new AgentDescriptorCache() });
            stage.Root.RegisterMember("Agent", (IDescriptor)agent);
            return stage;
        }

        private static string Dotnet() => Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
            .Select(p => Path.Combine(p, "dotnet")).First(File.Exists);

        private static string Log(StageRunner stage) => string.Join("\n", stage.Messages.Select(m => m.MessageType + ": " + m.Text));

        /// <summary>
        /// dotnet build runs on a class library with the product's MSBuild logger; the logger's
        /// service messages become the build log's warnings, errors and compiler metrics, and a
        /// compiler error fails the action.
        /// </summary>
        [Theory]
        [InlineData("return 2;", true)]
        [InlineData("return \"2\";", false)]
        public void BuildsTheProjectThroughTheProductsLogger(string body, bool compiles)
        {
            var stage = OnAgentWith(new PropertyDTO("NetCore.App.2_Plus.CLI", "Path", Dotnet(), ElementType.Text, true));
            Directory.CreateDirectory(Path.Combine(stage.WorkspacePath, "lib"));
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "lib", "lib.csproj"),
                "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "lib", "Calc.cs"),
                "public class Calc { public int Two() { int unused = 1; " + body + " } }");

            // No build servers are left behind by the test.
            var result = stage.Run(new DotNetBuildAction { Project = "lib/lib.csproj", PropertyNamespace = "NetCore.App.10.0.0", LoggingVerbosity = MSBuildVerbosity.Minimal,
                AdditionalArguments = new[] { "-nodeReuse:false", "-p:UseSharedCompilation=false" } });

            Assert.True(compiles == result.Success, Log(stage));
            var logger = Path.Combine(Path.GetDirectoryName(typeof(DotNetBuildAction).Assembly.Location), "Continua.Modules.Builds.MSBuild.v40.dll");
            Assert.Contains(stage.Texts(MessageStatusType.Information), t => t.StartsWith("Arguments: build ") && t.Contains(" -noconsolelogger -l:ParallelLogger,\"" + logger + "\""));
            Assert.Contains(stage.Texts(MessageStatusType.Warning), t => t.Contains("warning CS0219"));
            Assert.Equal(compiles, !stage.Texts(MessageStatusType.Error).Any(t => t.Contains("error CS0029")));
            Assert.Equal(new[] { "Warning=1", "Error=" + (compiles ? 0 : 1) },
                stage.Metrics.Where(m => m.Category == "Compiler").Select(m => m.Name + "=" + m.Value.ToString("0")));
            Assert.Equal(compiles, File.Exists(Path.Combine(stage.WorkspacePath, "lib", "bin", "Debug", "net10.0", "lib.dll")));
        }

        /// <summary>
        /// The actions' default property collectors run on the agents, where the actions look up
        /// their tools' paths.
        /// </summary>
        [Fact]
        public void ActionsCollectTheirToolPathsOnTheAgents()
        {
            var onServer = typeof(BuildExecuteAction).Assembly.GetTypes()
                .Where(t => typeof(BuildExecuteAction).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .SelectMany(t => ((BuildExecuteAction)Activator.CreateInstance(t)).GetDefaultCollectors()
                    .Where(c => c.RunOn == PropertyCollectorRunOn.Server).Select(c => t.Name + ": " + c.Namespace));

            Assert.Empty(onServer);
        }

        /// <summary>
        /// A tool the agent does not have (no 7-Zip here): without its collected property, or with a
        /// property whose file is gone, the action ends with its own message and runs nothing.
        /// </summary>
        [Theory]
        [InlineData(null, "No property was found which contains the string '7-Zip.Path' in 1 agent properties")]
        [InlineData("/opt/7-Zip/7z", "Could not find the installed executable at /opt/7-Zip/7z")]
        public void AToolTheAgentDoesNotHaveFailsWithTheActionsOwnError(string collectedPath, string reason)
        {
            var stage = OnAgentWith(new PropertyDTO(collectedPath == null ? "NetCore.App.2_Plus.CLI" : "7-Zip", "Path", collectedPath ?? Dotnet(), ElementType.Text, true));

            var result = stage.Run(new SevenZipCreateAction { PropertyNamespace = "7-Zip", RootDirectory = "", ArchiveFile = "out.7z" });

            Assert.False(result.Success);
            Assert.EndsWith("' has failed due to an error.", stage.Texts(MessageStatusType.Error).First());
            Assert.True(stage.Texts(MessageStatusType.Error).Last().Contains(reason + ". Action cannot continue without an executable."), Log(stage));
            Assert.False(File.Exists(Path.Combine(stage.WorkspacePath, "out.7z")));
        }

        /// <summary>
        /// Calls one of the action's protected steps (command line, result check, cleanup) with the
        /// stage's context, as the execute action does.
        /// </summary>
        private static T Step<T>(object action, string name, params object[] arguments) =>
            (T)action.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(action, arguments);

        private static string CommandLine(StageRunner stage, object action) =>
            Step<Continua.Shared.Utils.ProcessArguments>(action, "GetCommandLine", stage.Context).Value;

        /// <summary>
        /// MSBuild gets the Configuration, Output Path and Platform fields also when the Properties
        /// list is empty.
        /// </summary>
        [Fact]
        public void MSBuildPassesTheConfigurationFieldsWithoutAPropertiesList()
        {
            var stage = new StageRunner();

            var commandLine = CommandLine(stage, new MSBuildAction { PropertyNamespace = "MSBuild.17.0", Targets = "Build", Properties = new string[0], Configuration = "Release", OutputPath = "out" });

            Assert.Contains("/target:\"Build\" /P:outputpath=\"out\" /P:configuration=\"Release\" /noconsolelogger", commandLine);
        }

        /// <summary>
        /// A package field that expands a masked variable shows only the mask in the logged
        /// command line.
        /// </summary>
        [Fact]
        public void PipWheelLogsTheMaskOfAMaskedPackage()
        {
            var stage = new StageRunner();
            stage.Build.Add("Package", "", "https://user:secret@host/pkg.zip", ElementType.Text, maskValue: true);

            var commandLine = Step<Continua.Shared.Utils.ProcessArguments>(new PipWheelAction { PackageID = "%Package%" }, "GetCommandLine", stage.Context);

            Assert.EndsWith(" https://user:secret@host/pkg.zip", commandLine.Value);
            Assert.DoesNotContain("secret", commandLine.ToString());
        }

        /// <summary>
        /// The pip install that pytest and virtualenv run first shows only the mask of a masked
        /// alternate package source in its logged command line.
        /// </summary>
        [Theory]
        [InlineData(typeof(PyTestAction), "InstallPyTest")]
        [InlineData(typeof(PythonVirtualenvAction), "InstallVirtualEnv")]
        public void PipInstallBeforeAPythonToolLogsTheMaskOfAMaskedSource(Type actionType, string install)
        {
            var stage = new StageRunner();
            stage.Build.Add("Package", "", "https://user:secret@host/pkg.zip", ElementType.Text, maskValue: true);
            var action = Activator.CreateInstance(actionType);
            foreach (var (name, value) in new (string, object)[] { (install, true), ("PipUseAlternateSource", true), ("PipPackageSource", "%Package%") })
                actionType.GetProperty(name).SetValue(action, value);

            var pip = ((IHasAdditionalExecuteActions<Continua.Modules.Builds.API.Actions.IBuildSteppingContext>)action).GetFirstAdditionalAction(stage.Context, ActionExecutionTiming.BeforeMainAction);
            var commandLine = Step<Continua.Shared.Utils.ProcessArguments>(pip, "GetCommandLine", stage.Context);

            Assert.EndsWith(" \"https://user:secret@host/pkg.zip\"", commandLine.Value);
            Assert.DoesNotContain("secret", commandLine.ToString());
        }

        /// <summary>
        /// Web apps targeted by resource id still get the slot (and the delete action's keep flags),
        /// so a staging slot is not swapped for the production slot.
        /// </summary>
        [Theory]
        [InlineData(typeof(AzureDeleteWebAppAction), "webapp delete --output json --ids /app/a /app/b --slot \"staging\" --keep-dns-registration")]
        [InlineData(typeof(AzureControlWebAppAction), "webapp start --output json --ids /app/a /app/b --slot staging")]
        [InlineData(typeof(AzureDeployWebAppAction), "webapp deployment source config-zip --output json --ids /app/a /app/b --slot \"staging\"")]
        public void AzureWebAppsTargetedByResourceIdKeepTheSlot(Type actionType, string expected)
        {
            var action = Activator.CreateInstance(actionType);
            foreach (var (name, value) in new (string, object)[] { ("UseResourceIds", true), ("ResourceIds", new[] { "/app/a", "", " /app/b " }),
                ("WebAppName", "app"), ("ResourceGroup", "group"), ("Slot", "staging") })
                actionType.GetProperty(name).SetValue(action, value);
            if (action is AzureDeleteWebAppAction delete)
                delete.KeepDNSRegistration = true;

            Assert.Equal(expected, CommandLine(new StageRunner(), action));
        }

        /// <summary>
        /// docker inspect: a failed command fails the step even with no output variable chosen, the
        /// JSON output, which ends in a newline, is queried with the JSON path, and a query that
        /// finds nothing fails the step unless only a warning is asked for.
        /// </summary>
        [Theory]
        [InlineData(1, "Error: No such object: web\n", false, false, null)]
        [InlineData(0, "[{\"Id\": \"4e1f\"}]\n", false, true, "Inspection result is: '4e1f'")]
        [InlineData(0, "[{\"Name\": \"web\"}]\n", false, false, null)]
        [InlineData(0, "[{\"Name\": \"web\"}]\n", true, true, null)]
        public void DockerInspectFailsOnAFailedCommandAndQueriesItsJsonOutput(int exitCode, string output, bool warnOnly, bool success, string logged)
        {
            var stage = new StageRunner();
            var action = new DockerInspectAction { Identifier = "web", SelectionFormat = DockerSelectionFormat.JsonPath, JsonPath = "$[0].Id", WarnOnlyIfJsonQueryFails = warnOnly };

            Assert.Equal(success, Step<bool>(action, "OnInterpretResult", stage.Context, "main", exitCode, output));
            if (logged != null)
                Assert.Contains(logged, stage.Texts(MessageStatusType.Information));
        }

        /// <summary>
        /// VSTest passes a test adapter path and a test case filter that hold spaces in double
        /// quotes, which the Windows command line reads as one argument each.
        /// </summary>
        [Fact]
        public void VSTestQuotesAnAdapterPathAndAFilterWithSpacesInDoubleQuotes()
        {
            var stage = new StageRunner();
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "Tests.dll"), "");
            var action = new VSTestAction { TestAssemblies = new[] { "Tests.dll" }, TestCaseFilters = "Name=adds two", TestAdapterPath = @"C:\My Adapters" };

            Assert.EndsWith(" /TestCaseFilter:\"Name=adds two\" /TestAdapterPath:\"C:\\My Adapters\"", CommandLine(stage, action));
        }

        /// <summary>
        /// docker build writes the image ID to the file named for it, and the context stays the
        /// last argument.
        /// </summary>
        [Fact]
        public void DockerBuildPassesTheImageIdFileBeforeTheContext()
        {
            var action = new DockerBuildAction { WriteImageIdToFile = true, ImageIdFile = "image.id", DockerContext = "src" };

            Assert.EndsWith(" build --iidfile \"image.id\" src", CommandLine(new StageRunner(), action));
        }

        /// <summary>
        /// A global.json.ci_bak that an earlier run left behind is not copied over the user's
        /// global.json by a run that made no backup.
        /// </summary>
        [Fact]
        public void DotNetCleanupLeavesGlobalJsonAloneWhenThisRunMadeNoBackup()
        {
            var stage = new StageRunner();
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "global.json"), "{\"sdk\": {\"version\": \"10.0.100\"}}");
            File.WriteAllText(Path.Combine(stage.WorkspacePath, "global.json.ci_bak"), "{\"sdk\": {\"version\": \"2.1.0\"}}");
            var action = new DotNetBuildAction { Project = stage.WorkspacePath, SdkVersion = "Default" };

            Assert.True(Step<bool>(action, "OnBeforeExecute", stage.Context));
            Assert.True(Step<bool>(action, "OnAfterExecute", stage.Context));

            Assert.Equal("{\"sdk\": {\"version\": \"10.0.100\"}}", File.ReadAllText(Path.Combine(stage.WorkspacePath, "global.json")));
        }
    }
}
