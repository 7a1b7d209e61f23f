/*
 * Describes an issue connector entity: a name, a server URL and a pattern, each required and
 * length-limited, all set by the three-argument constructor.
 */
using Continua.Core.Entities;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.Issues
{
    public class IssueConnector : Entity<IssueConnector>
    {
        public IssueConnector()
        {
        }

        public IssueConnector(string name, string serverUrl, string regEx)
        {
            Name = name;
            ServerUrl = serverUrl;
            RegEx = regEx;
        }

        /// <summary>
        /// Accepts either a single word character, or a word character followed by word characters,
        /// spaces or the listed symbols that ends on a non-space character from that set.
        /// </summary>
        [Required]
        [StringLength(128)]
        [RegularExpression(@"^(?:\w|\w[\w \{\-\}\.\(\)\:]*[\w\{\-\}\.\(\)\:]+)$", ErrorMessage = "Issue Connector Name must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
        public virtual string Name { get; set; }

        [Required]
        [StringLength(1024)]
        public virtual string ServerUrl { get; set; }

        [Required]
        [StringLength(256)]
        public virtual string RegEx { get; set; }
    }
}
