/*
 * Holds one assembly's outcome counts and total test time for a build; nothing here ties Total to
 * the other counts, so whoever fills it keeps them consistent.
 */
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.UnitTests
{
    public class UnitTestAssemblySummaryEntityBase
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// BuildId, not Id, is what the derived summaries compare for equality.
        /// </summary>
        public virtual int BuildId { get; set; }

        public virtual int NotRun { get; set; }
        public virtual int Inconclusive { get; set; }
        public virtual int Passed { get; set; }
        public virtual int Failed { get; set; }
        public virtual int Errors { get; set; }
        public virtual int NewFailures { get; set; }
        public virtual int Fixed { get; set; }
        public virtual int Shelved { get; set; }
        public virtual int Total { get; set; }
        public virtual string AssemblyName { get; set; }
        public virtual decimal TestTime { get; set; }

        public UnitTestAssemblySummaryEntityBase() { }
    }
}
