/*
 * Renders and compiles the web project's views inside the ASP.NET domain that WebFolder creates,
 * filling models through static factories that the domain calls by name.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Models;
using Xunit;

namespace Continua.Tests.Web
{
    /// <summary>
    /// The views in an ASP.NET domain over the web folder, from models the tests fill.
    /// </summary>
    public class ViewTests : IClassFixture<ViewTests.Domain>
    {
        /// <summary>
        /// As a class fixture, the domain is created once and shared by every test in the class.
        /// </summary>
        public class Domain
        {
            public readonly WebFolder Web = WebFolder.CreateDomain();
        }

        private readonly WebFolder _web;

        public ViewTests(Domain domain)
        {
            _web = domain.Web;
        }

        [Fact]
        public void EveryViewCompiles()
        {
            var errors = _web.CompileViews();
            // The joined errors become the failure message, one view per line.
            Assert.True(errors.Length == 0, string.Join("\n", errors));
        }

        /// <summary>
        /// Public and static, because Render finds the factory by name with GetMethod and invokes
        /// it without an instance inside the other domain.
        /// </summary>
        public static object IssuesModel()
        {
            var build = new BuildDTO(42) { Version = "1.0.42", State = BuildState.BuildCompleted, StatusMessage = "Success" };
            var issues = new List<IssueDTO> { new IssueDTO { Name = "CI-7", IssueURL = "http://localhost/issues/7", RepositoryName = "main" } };
            return new BuildSectionModel(null, build, issues);
        }

        [Fact]
        public void BuildIssuesPageShowsTheBuildAndItsIssues()
        {
            // partial is false here, so the page is rendered with its layout, which the "<html>"
            // check depends on.
            var html = _web.Render("builds", "issues", false, typeof(ViewTests), nameof(IssuesModel));

            Assert.Contains("<html>", html);
            Assert.Contains("<h1>1.0.42</h1>", html);
            Assert.Contains("<a href=\"http://localhost/issues/7\">CI-7</a>", html);
        }

        public static object TimelineModel()
        {
            var build = new BuildDTO(42)
            {
                Stages = new List<StageDTO> { new StageDTO { Name = "Build", State = BuildState.StageCompleted, HasWarnings = true, AgentName = "agent1" } },
                StatusHistory = new List<BuildStatusDTO> { new BuildStatusDTO { State = BuildState.BuildQueued, Message = "Queued by trigger" } }
            };
            return new BuildSectionModel(null, build) { ShowStageWarnings = true };
        }

        [Fact]
        public void TimelinePartialShowsStagesAndStatusHistoryWithoutTheLayout()
        {
            // partial is true, so no layout is rendered and "<html>" is absent.
            var html = _web.Render("builds", "Partial/_TabTimeline", true, typeof(ViewTests), nameof(TimelineModel));

            Assert.DoesNotContain("<html>", html);
            // "(with warnings)" appears because the stage has HasWarnings set and the model sets
            // ShowStageWarnings.
            Assert.Contains("<td>Build</td><td>StageCompleted (with warnings)</td><td>agent1</td>", html);
            Assert.Contains("Queued by trigger", html);
        }
    }
}
