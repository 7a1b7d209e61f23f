/*
 * Holds the details of a report attached to a build stage: the stage it belongs to, a path
 * relative to some root, its main file and the file patterns it covers. Each instance gets its own
 * new Id, and its creation time is fixed once it is built.
 */
using System;

namespace Continua.Modules.Builds.API.Actions
{
    public class ActionReportInfo
    {
        public ActionReportInfo(Guid stageId, string name, string description, string relativePath, string mainFileName, DateTime created, 
            bool multipleFiles = false, string[] filePatterns = null, int runOrder = 0)
        {
            Name = name;
            Description = description;
            RelativePath = relativePath;
            MainFilename = mainFileName;
            MultipleFiles = multipleFiles;
            // Only a null argument becomes the match-everything pattern "**"; an empty array
            // passed in is kept as it is.
            FilePatterns = filePatterns ?? new[] { "**" };
            // The Id is always freshly generated here and never taken from the caller.
            Id = Guid.NewGuid();
            StageId = stageId;
            RunOrder = runOrder;
            Created = created;
        }
        
        public string Name { get; set; }
        public Guid Id { get; set; }
        public Guid StageId { get; set; }
        
        public string Description { get; set; }

        public string RelativePath { get; set; }
        public string MainFilename { get; set; }
        public bool MultipleFiles { get; set; }
        public string[] FilePatterns { get; set; }

        public int RunOrder { get; set; }

        public DateTime Created { get; }
    }
}
