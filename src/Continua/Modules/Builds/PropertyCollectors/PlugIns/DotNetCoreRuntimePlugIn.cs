/*
 * Points the shared .NET Core folder scan at the Microsoft.NETCore.App shared runtime, and accepts
 * a version folder only if it contains coreclr.dll. Property keys start with DotNetCore.Runtime.
 * PackageNamespace is overridden to a different name, so for this plug-in the two values differ,
 * while in the ASP.NET Core plug-in they are the same.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common.PlugIns;
using Continua.Shared.Descriptors;
using Continua.Shared.Descriptors.Attributes;
using Continua.Shared.Descriptors.Validation;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using NuGet.Versioning;
using System;
using System.Diagnostics.CodeAnalysis;
using Continua.Shared.Configuration;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [PlugIn("Compilers", @"DotNetCoreRuntime")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths for all versions of the Microsoft Dot Net Core Runtime.")]
    [Serializable]
    public class DotNetCoreRuntimePlugIn : DotNetCoreBasePlugIn
    {
        public DotNetCoreRuntimePlugIn()
            : base()
        {
            // New instances start with Version set to All. The base class uses this value in keys
            // only when PathFilter is non-blank.
            Version = "All";
        }
        protected override string PlugInName => $"Dot Net Runtime PlugIn";
        protected override string PackageName => $"Core Runtime";
        public override string BaseNamespace => $"DotNetCore.Runtime";
        public override string PackageNamespace => $"DotNetCore.Microsoft.DotNet.Core.Runtime";
        /// <summary>
        /// This path is combined with each Program Files folder, and every subfolder whose name
        /// parses as a semantic version is a candidate runtime.
        /// </summary>
        protected override string RootPath => $"dotnet\\shared\\Microsoft.NETCore.App";
        protected override string ExpectedFileName => $"coreclr.dll";
    }
}
