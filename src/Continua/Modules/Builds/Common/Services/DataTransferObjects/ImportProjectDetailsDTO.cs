using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects;

[DataContract]
public class ImportProjectDetailsDTO
{
    /// <summary>
    /// Only Messages is set up; every other member starts at its default.
    /// </summary>
    public ImportProjectDetailsDTO()
    {
        Messages = new List<string>();
    }

    /// <summary>
    /// Import file read successfully
    /// </summary>
    [DataMember(Order = 1)]
    public bool ImportSuccess { get; set; }

    [DataMember(Order = 2)]
    public string Name { get; set; }

    /// <summary>
    /// Slug of project stored in import data
    /// </summary>
    [DataMember(Order = 3)]
    public string Slug { get; set; }

    /// <summary>
    /// Project Slug already exists in platform
    /// </summary>
    [DataMember(Order = 4)]
    public bool IsSlugMatch { get; set; }

    /// <summary>
    /// Project Name already exists in platform (but does not need to exist as well as slug)
    /// </summary>
    [DataMember(Order = 5)]
    public bool IsNameMatch { get; set; }

    /// <summary>
    /// Indicates if the details have been included in the export file
    /// </summary>
    [DataMember(Order = 6)]
    public bool DetailsIncluded { get; set; }

    /// <summary>
    /// If the slug match specify matching name of project
    /// </summary>
    [DataMember(Order = 7)]
    public string MatchingProjectName { get; set; }

    /// <summary>
    /// If there is the name match the SLUG of the project being matched
    /// </summary>
    [DataMember(Order = 8)]
    public string MatchingProjectSlug { get; set; }

    /// <summary>
    /// Id of the matching project
    /// </summary>
    [DataMember(Order = 9)]
    public Guid MatchingProjectId { get; set; }

    /// <summary>
    /// New name and slug are used when the project should not go into the matched one.
    /// </summary>
    [DataMember(Order = 10)]
    public string NewProjectName { get; set; }

    [DataMember(Order = 11)]
    public string NewProjectSlug { get; set; }

    /// <summary>
    /// Indicates that the Project name is to be overwritten (in the event of a name/slug match)
    /// </summary>
    [DataMember(Order = 12)]
    public bool OverwriteProjectName { get; set; }

    /// <summary>
    /// Indicates that the Project details are to be overwritten
    /// </summary>
    [DataMember(Order = 13)]
    public bool OverwriteProjectDetails { get; set; }

    /// <summary>
    /// If selected project slug (maybe new slug) matches an existing project
    /// </summary>
    [DataMember(Order = 14)]
    public string ExistingProjectSlug { get; set; }

    /// <summary>
    /// Specifies the selection for the project import (no change support and ability to select alternative project to import into
    /// as well as completing the import or cancelling it).
    /// </summary>
    [DataMember(Order = 15)]
    public ProjectImportOption ProjectImportSelection { get; set; }

    /// <summary>
    /// Only relevant if there are selected import items. Capturing processing error message against individual import entities.
    /// Relevant to the import fail/skip immediately setting of import validation.
    /// </summary>
    [DataMember(Order = 16)]
    public IList<string> Messages { get; set; }

    /// <summary>
    /// Held as text, so its format is set by whoever fills it.
    /// </summary>
    [DataMember(Order = 17)]
    public string ImportTime { get; set; }

    [DataMember(Order = 18)]
    public bool ProjectPermissionsIncluded { get; set; }

    [DataMember(Order = 19)]
    public bool ConfigurationPermissionsIncluded { get; set; }

    [DataMember(Order = 20)]
    public bool OverwriteProjectPermissions { get; set; }

    [DataMember(Order = 21)]
    public bool OverwriteConfigurationPermissions { get; set; }
}
