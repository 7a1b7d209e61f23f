using System;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A project or configuration offered by the import and export wizards, with what the user
    /// may do with it.
    /// </summary>
    public class EntityModelForImport
    {
        public EntityModelForImport(Guid id, string name, string slug = null)
        {
            Id = id;
            Name = name;
            Slug = slug;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Slug { get; }

        public bool CanExport { get; set; }

        public bool CanAdministrate { get; set; }
    }
}
