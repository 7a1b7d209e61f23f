/*
 * Defines the project entity. It starts build numbering at 1 and refreshes a lowercase copy of its
 * name on every assignment. As a securable it reports itself as a Project with no parent, so a
 * walk up a securable chain ends at it.
 */
using System;
using System.Collections.Generic;
using Continua.Core.EntityInterfaces;
using Continua.Modules.Builds;
using Continua.Shared.Variables;

namespace Continua.Core.Entities
{
    /// <summary>
    /// A project: a named, securable group of configurations sharing variables and build numbering.
    /// </summary>
    public class Project : Entity<Project>, INamedEntity, ISecurable
    {
        private string _name;

        /// <summary>
        /// The named constructor chains here, so every project starts with NextBuildNumber 1 and an
        /// empty, non-null Configurations list.
        /// </summary>
        public Project()
        {
            NextBuildNumber = 1;
            Configurations = new List<Configuration>();
        }

        /// <summary>
        /// A new project with its variable namespace below the application namespace.
        /// </summary>
        public Project(string name, VariableNamespace applicationNamespace) : this()
        {
            Name = name;
            // The namespace takes the project's name only at this point; renaming the project
            // later through Name leaves the namespace as it was.
            Variables = new VariableNamespace(name, applicationNamespace);
        }

        public virtual string Name
        {
            get { return _name; }
            // NameLower is refreshed only through this setter, so "MyProj" stores "myproj". A null
            // name gives a null NameLower instead of throwing.
            set
            {
                _name = value;
                NameLower = value?.ToLowerInvariant();
            }
        }

        public virtual string NameLower { get; set; }
        public virtual string NameSortCode { get; set; }
        public virtual string Slug { get; set; }
        public virtual string Description { get; set; }
        public virtual string VersionFormat { get; set; }
        public virtual int? NextBuildNumber { get; set; }
        public virtual bool DecrementBuildNumberOnDiscard { get; set; }
        public virtual int DailyBuildNumberResetNumber { get; set; }
        public virtual VariableNamespace Variables { get; set; }
        public virtual IList<Configuration> Configurations { get; set; }

        /// <summary>
        /// Returning null makes the project the top of the chain, which ends the parent walk in
        /// ActivityStreamManager.Record.
        /// </summary>
        public virtual ISecurable ParentSecurable
        {
            get { return null; }
        }

        /// <summary>
        /// ActivityStreamManager.Record stops its walk at the securable that returns Project here.
        /// </summary>
        public virtual SecurableType GetSecurableType()
        {
            return SecurableType.Project;
        }

        public virtual string GetSecurableName()
        {
            return Name;
        }
    }
}
