/*
 * Configures the shared .NET Core folder scan for the ASP.NET Core shared runtime. It supplies the
 * folder under Program Files, the file that each version folder must contain, and the names used
 * in log lines and property keys. All scanning and property building is done by
 * DotNetCoreBasePlugIn.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using NuGet.Versioning;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [PlugIn("Compilers", @"AspNetCoreRuntime")]
    [PlugInCategoryDescription("Behaviour", "Gets the paths for all versions of the Microsoft AspNetCore Runtime.")]
    [Serializable]
    public class AspNetCoreRuntimePlugIn : DotNetCoreBasePlugIn
    {
        public AspNetCoreRuntimePlugIn()
            : base()
        {
            // A new instance starts with Version set to All. The base class uses Version as the
            // version part of property keys only when PathFilter is non-blank.
            Version = "All";
        }
        protected override string PlugInName => $"AspNetCore.App Runtime PlugIn";
        protected override string PackageName => $"AspNetCore.App runtime";
        public override string BaseNamespace => $"AspNetCore.App";
        /// <summary>
        /// This path is relative to each Program Files folder, for example C:\Program
        /// Files\dotnet\shared\Microsoft.AspNetCore.App. Each subfolder whose name parses as a
        /// semantic version counts as one installed version.
        /// </summary>
        protected override string RootPath => $"dotnet\\shared\\Microsoft.AspNetCore.App";
        protected override string ExpectedFileName => $"Microsoft.AspNetCore.dll";
    }
}
