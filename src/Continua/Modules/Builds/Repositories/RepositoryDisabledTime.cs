/*
 * Records a window during which a repository is disabled: a from time and a to time together with
 * RepositoryDisabledDays, tied to a required Repository. The parameterless constructor leaves all
 * values at their defaults.
 */
namespace Continua.Modules.Builds.Repositories
{
    using System;
    using Continua.Modules.Builds.Common;

    using Shared;
    using Shared.Exceptions;
    using System.ComponentModel.DataAnnotations;

    public class RepositoryDisabledTime
    {

        public RepositoryDisabledTime() {}

        public RepositoryDisabledTime(Repository repository, DateTime from, DateTime to, RepositoryDisabledDays disabledDays)
        {
            Repository = repository;
            DisabledDays = disabledDays;
            FromTime = from;
            ToTime = to;
        }

        /// <summary>
        /// Neither constructor sets Id, so it stays Guid.Empty until assigned.
        /// </summary>
        public virtual Guid Id { get; set; }

        [Required]
        public virtual Repository Repository { get; set; }

        public virtual DateTime FromTime { get; set; }

        public virtual DateTime ToTime { get; set; }

        public virtual RepositoryDisabledDays DisabledDays { get; set; }
    }
}
