using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Clone is overridden below and drops FileName.
    /// </summary>
    [DataContract]
    public class TemplateDTO : DataTransferObject
    {
        public TemplateDTO()
        {
        }

        public TemplateDTO(string fileName, string name, string description, string author, DateTime date)
        {
            FileName = fileName;
            Name = name;
            Description = description;
            Author = author;
            Date = date;
        }

        [DataMember( Order = 1 )]
        public string FileName { get; set; }

        /// <summary>
        /// The display name of the template
        /// </summary>
        [DataMember( Order = 2 )]
        public string Name { get; set; }

        /// <summary>
        /// The template's description
        /// </summary>
        [DataMember( Order = 3 )]
        public string Description { get; set; }

        /// <summary>
        /// Who made the template
        /// </summary>
        [DataMember( Order = 4 )]
        public string Author { get; set; }

        /// <summary>
        /// When the template was written
        /// </summary>
        [DataMember( Order = 5 )]
        public DateTime Date { get; set; }

        public override object Clone()
        {
            // The copy has a null FileName and keeps the other fields.
            return new TemplateDTO (null,Name, Description, Author, Date);
        }
    }
}
