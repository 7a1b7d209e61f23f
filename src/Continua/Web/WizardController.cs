/*
 * Gives the wizard controllers one helper that turns a repository DTO into the row model their
 * views show. The links in it are built from the controller's Slug and the repository Id, and two
 * permission flags decide which links are filled in.
 */
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Models;
using Continua.Web.Builds.Utils;

namespace Continua.Web
{
    /// <summary>
    /// Base of the controllers of the step-by-step wizards.
    /// </summary>
    public abstract class WizardController : ContinuaController
    {
        /// <summary>
        /// A repository row of a wizard, with the links of the actions the user may take on it.
        /// </summary>
        protected RepositoryModel GenerateRepositoryModel(RepositoryDTO repository, bool hasEditPerms, bool hasCheckRepositoryPerms)
        {
            // LastChecked may be null: the row then shows "Never", its ticks are 0, and the
            // humanised summary gets null.
            var lastChecked = repository.LastChecked;
            // A link the user may not use is set to the empty string rather than null. Edit,
            // delete and the three scope changes need hasEditPerms, and check needs
            // hasCheckRepositoryPerms. MappingsHref is always set, with no slug or id.
            return new RepositoryModel(repository)
            {
                UsedBy = Builds.Helpers.UsedBy(repository, Url).ToHtmlString(),
                EditHref = hasEditPerms ? Url.Action("SaveRepository", new { slug = Slug }) : string.Empty,
                DeleteHref = hasEditPerms ? Url.Action("Delete", "_repositories", new { slug = Slug, id = repository.Id }) : string.Empty,
                CheckHref = hasCheckRepositoryPerms ? Url.Action("CheckNow", "_repositories", new { slug = Slug, id = repository.Id }) : string.Empty,
                MappingsHref = Url.Action("Mappings", "_repositories"),
                UpdateScopeToProjectHref = hasEditPerms ? Url.Action("UpdateRepositoryScope", new { slug = Slug, id = repository.Id, scopeChangeType = ScopeChangeType.Project }) : string.Empty,
                UpdateScopeToConfigHref = hasEditPerms ? Url.Action("UpdateRepositoryScope", new { slug = Slug, id = repository.Id, scopeChangeType = ScopeChangeType.Configuration }) : string.Empty,
                UpdateScopeToGlobalHref = hasEditPerms ? Url.Action("UpdateRepositoryScope", new { slug = Slug, id = repository.Id, scopeChangeType = ScopeChangeType.Global }) : string.Empty,
                StatusText = repository.Status,
                LastCheckedString = lastChecked.HasValue ? Builds.Helpers.ToClientTime(lastChecked.Value, TimeZoneOffsetInfo).ToString() : "Never",
                LastCheckedHumanised = Builds.Helpers.ToHumanizedSummary(lastChecked, TimeZoneOffsetInfo, true),
                LastCheckedTicks = lastChecked?.Ticks ?? 0
            };
        }
    }
}
