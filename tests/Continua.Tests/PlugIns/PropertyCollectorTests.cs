using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Shared.Extensibility;
using Continua.Shared.PropertyCollectors.PlugIns;
using Xunit;

namespace Continua.Tests.PlugIns
{
    /// <summary>
    /// Property collectors as the agent runs them: the plug-in is found by the name the server sends,
    /// made from the collector's settings (text values) by the plug-in manager, and asked for the
    /// properties of its namespace on this machine.
    /// </summary>
    public class PropertyCollectorTests
    {
        private readonly string _folder = ProgramRunner.NewFolder();

        static PropertyCollectorTests()
        {
            Shared.PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            Modules.Builds.PropertyCollectors.PropertyCollectorPlugInRegistration.Register();
            // The agent's own registrations (AgentTypeRegistryRegister) of its built-in collectors.
            TypeRegistry<PropertyCollectorPlugIn>.Register<OperatingSystemPlugin>();
        }

        [Fact]
        public void CollectorsReportThePropertiesOfThisMachine()
        {
            Environment.SetEnvironmentVariable("CONTINUA_TEST_FOLDER", _folder);

            var os = Collect("Operating System", "OS");
            Assert.Equal(("Mono", "Unix", "True", "False"), (os["OS.Runtime"], os["OS.Platform"], os["OS.IsLinuxOS"], os["OS.IsWindowsOS"]));
            Assert.Equal(Environment.OSVersion.Version.Major.ToString(), os["OS.MajorVersion"]);
            Assert.Equal(_folder, Collect("Environment Variable", "Agent", ("Name", "CONTINUA_TEST_FOLDER"))["Agent.CONTINUA_TEST_FOLDER"]);
            Assert.Empty(Collect("Environment Variable", "Agent", ("Name", "CONTINUA_TEST_UNSET")));
            Assert.Equal("True", Collect("Path Exists PlugIn", "Work", ("Path", "%CONTINUA_TEST_FOLDER%"))["Work.Exists"]);
            Assert.Equal("False", Collect("Path Exists PlugIn", "Work", ("Path", "%CONTINUA_TEST_FOLDER%/missing"))["Work.Exists"]);
        }

        /// <summary>
        /// Search paths are tried in order, each expanded and split at ';'; the first folder holding
        /// the executable gives the properties, and a search path may name the executable itself.
        /// </summary>
        [Theory]
        [InlineData("/missing\n%CONTINUA_TEST_TOOLS%/b", "", "Tool.Path=b/tool")]
        [InlineData("%CONTINUA_TEST_TOOLS%/a;%CONTINUA_TEST_TOOLS%/b", "", "Tool.Path=a/tool")]
        [InlineData("%CONTINUA_TEST_TOOLS%/b/tool", "", "Tool.Path=b/tool")]
        [InlineData("%CONTINUA_TEST_TOOLS%/b", "Docs.Readme=readme.txt\nHome=\nMissing=none.txt", "Tool.Path=b/tool|Docs.Readme=b/readme.txt|Tool.Home=b")]
        [InlineData("/missing\n%CONTINUA_TEST_TOOLS%/c", "", "")]
        public void PathFinderReportsTheFirstSearchPathHoldingTheExecutable(string searchPaths, string extraProperties, string expected)
        {
            var tools = Path.Combine(_folder, "tools");
            foreach (var file in new[] { "a/tool", "b/tool", "b/readme.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tools, file)));
                File.WriteAllText(Path.Combine(tools, file), "");
            }
            Directory.CreateDirectory(Path.Combine(tools, "c"));
            Environment.SetEnvironmentVariable("CONTINUA_TEST_TOOLS", tools);

            var properties = Collect("Path Finder PlugIn", "Tool", ("PropertyName", "Path"), ("Executable", "tool"), ("SearchPaths", searchPaths), ("ExtraProperties", extraProperties));

            Assert.Equal(expected.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), properties.Select(p => p.Key + "=" + p.Value.Replace(tools + "/", "").Replace(tools, "")));
        }

        /// <summary>
        /// SelneLio's collector reads the folder of FBCMD.exe from the registry key of its major
        /// version and publishes each property under the name it declares.
        /// </summary>
        [Fact]
        public void SelneLioPublishesTheNamesItDeclares()
        {
            const string key = @"Software\Wow6432Node\RentaRel\SelneLio\99.0";
            File.WriteAllText(Path.Combine(_folder, "FBCMD.exe"), "");
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, "Directory", _folder);
            try
            {
                var properties = Collect("SelneLio", "SelneLio", ("Version", "99"));

                Assert.Equal(Path.Combine(_folder, "FBCMD.exe"), properties["SelneLio.Path"]);
                Assert.Equal(new[] { "BuildVersion", "MajorVersion", "MinorVersion", "Path", "ReleaseVersion", "Version" }, properties.Keys.Select(k => k.Substring(9)).OrderBy(k => k));
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        private static Dictionary<string, string> Collect(string plugInName, string @namespace, params (string Name, string Value)[] settings)
        {
            var manager = new PlugInManager<PropertyCollectorPlugIn>();
            var plugIn = manager.CreateInstance(manager.GetPlugInDescription(plugInName, true), settings.ToDictionary(s => s.Name, s => s.Value));
            return (plugIn.GetPropertyValues(@namespace) ?? new List<PropertyInfo>()).ToDictionary(p => p.Namespace + "." + p.Name, p => p.Value);
        }
    }
}
