/*
 * Gives build steps one context that combines stepping services with build commands, workspace
 * path helpers, unit test registration and the current build and its repositories. As an
 * IServiceProvider it can also hand out services by type.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping;

namespace Continua.Modules.Builds.Stepping {
    public interface IBuildSteppingContext : ISteppingContext, IServiceProvider {
        #region Build Commands

        /// <summary>
        /// The target picks whether the current stage or the whole build stops.
        /// </summary>
        void Stop(StopTarget target);
        void RegisterBuildTags(string[] tags, bool appendTags);
        void RegisterBuildPin(string comment, bool appendComment);
        void SendMetric(string category, string name, decimal value);
        void SendMetric(string category, string name, decimal value, MetricType type);
        void SetBuildVersionString(string value);

        #endregion

        #region Workspace Helpers

        string AnchorPathToWorkspace(string path);
        string GetPathRelativeToWorkspace(string path);
        string GetWorkspacePath();

        #endregion

        #region Unit Tests

        /// <summary>
        /// Returns a UnitTestDTO, the element type that RegisterUnitTests takes in its list.
        /// </summary>
        UnitTestDTO CreateUnitTest(string assemblyName, string @namespace, string fixture, string test, bool success, string testResult, bool executed, decimal time, string messages, string stackTrace);
        void RegisterUnitTests(IList<UnitTestDTO> tests, IList<MetricTotalDTO> metrics);

        #endregion

        #region Properties

        BuildDTO Build { get; }

        IList<BuildRepositoryDTO> BuildRepositories { get; }

        #endregion
    }
}
