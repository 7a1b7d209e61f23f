/*
 * Holds an issue's name and a parameter string, both required and length-limited by data
 * annotations; the second constructor sets only the name.
 */
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.Issues
{
    public class Issue
    {
        [Required]
        [StringLength(128)]
        public virtual string Name { get; set; }

        [Required]
        [StringLength(256)]
        public virtual string Params { get; set; }

        public Issue()
        {
        }

        public Issue(string name)
        {
            Name = name;
        }
    }
}
