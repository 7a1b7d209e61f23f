/*
 * Gathers details for requeuing a stage: the stage and build identity, the build's configuration
 * version beside the latest one, which kinds of files have been cleaned, and a workspace changes
 * message.
 */
using Continua.DTO;
using System;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class StageRequeueDetailsDTO : DataTransferObject
    {
        public string StageName { get; set; }
        public string BuildVersion { get; set; }
        public int BuildNumber { get; set; }
        public int BuildId { get; set; }
        public int ConfigurationVersion { get; set; }
        public Guid? ConfigurationId { get; set; }
        public int LatestConfigurationVersion { get; set; }
        public bool ArtifactsCleaned { get; set; }
        public bool LogsCleaned { get; set; }
        public bool OtherFilesCleaned { get; set; }
        public bool ReportsCleaned { get; set; }
        public string WorkspaceChangesMessage { get; set; }
    }
}
