/*
 * Builds export models for a project, a chain of stepping actions and a repository-to-branch map,
 * each as an ExpandoObject so that only the properties that are set get written. Unless
 * _emitDefaults is set, a value is left out when it matches a freshly constructed default
 * instance. Those default instances are created on first use and kept in the fields, so later
 * conversions reuse them.
 */
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        /// <summary>
        /// Name, Slug and DetailsIncluded are always set, so an import can tell a reference-only
        /// project from a full one.
        /// </summary>
        private dynamic ToDynamicModel(Project project, bool includeProjectDetails)
        {
            dynamic model = new System.Dynamic.ExpandoObject();

            model.Name = project.Name;
            model.Slug = project.Slug;
            model.DetailsIncluded = includeProjectDetails;

            // Without details the model holds only the three identifying properties and skips the
            // default comparison entirely.
            if (!includeProjectDetails)
                return model;

            // A new Project supplies the defaults to compare against; it is built once and reused
            // by later calls.
            if (_defaultProject == null)
                _defaultProject = new Project();

            if (_emitDefaults || project.DecrementBuildNumberOnDiscard != _defaultProject.DecrementBuildNumberOnDiscard)
                model.DecrementBuildNumberOnDiscard = project.DecrementBuildNumberOnDiscard;
            if (_emitDefaults || project.DailyBuildNumberResetNumber != _defaultProject.DailyBuildNumberResetNumber)
                model.DailyBuildNumberResetNumber = project.DailyBuildNumberResetNumber;
            if (_emitDefaults || IsNotEquivalentText(project.Description, _defaultProject.Description))
                model.Description = project.Description;
            if (_emitDefaults || project.NextBuildNumber != _defaultProject.NextBuildNumber)
                model.NextBuildNumber = project.NextBuildNumber;
            if (_emitDefaults || IsNotEquivalentText(project.VersionFormat, _defaultProject.VersionFormat))
                model.VersionFormat = project.VersionFormat;

            return model;
        }


        /// <summary>
        /// Flattens a sibling chain into one list in Next order, nesting each action's child chain
        /// under Children; for A→B where A has child C, the result is [A{Children:[C]}, B].
        /// </summary>
        private List<dynamic> ToDynamicModels(Stepping.Common.Action action)
        {
            var actionItemModels = new List<dynamic>();

            // A null action ends the recursion with an empty list, so the last sibling's call
            // returns just itself.
            if (action == null)
                return actionItemModels;

            dynamic actionModel = new System.Dynamic.ExpandoObject();

            if (_defaultSteppingAction == null)
                _defaultSteppingAction = new SurrogateAction();

            // Name is written unconditionally, unlike the other action properties, which depend on
            // _emitDefaults or a difference from the default action.
            actionModel.Name = action.Name;
            if (_emitDefaults || IsNotEquivalentText(action.NameEx, _defaultSteppingAction.NameEx))
                actionModel.NameEx = action.NameEx;
            if (_emitDefaults || action.Enabled != _defaultSteppingAction.Enabled)
                actionModel.Enabled = action.Enabled;
            if (_emitDefaults || !action.Comments.IsNullOrEmpty(true))
                actionModel.Comments = action.Comments;
            actionModel.PlugIn = ToDynamicModel(action, null, null, null);

            // Children is present only for parent actions with at least one child, so leaf actions
            // carry no empty list.
            if (action is IParent parent && parent.FirstChild != null)
                actionModel.Children = ToDynamicModels(parent.FirstChild);

            actionItemModels.Add(actionModel);

            // Siblings are gathered by recursing on Next and appending, which keeps the original
            // order after this action.
            if (action.Next != null)
            {
                var nextActionModels = ToDynamicModels(action.Next);

                actionItemModels.AddRange(nextActionModels);
            }

            return actionItemModels;
        }
        /// <summary>
        /// Resolves each repository id to its name through the dictionary; an entry is dropped
        /// entirely when its key is Guid.Empty, has no match, or maps to null.
        /// </summary>
        private List<dynamic> ToDynamicRepoBranchModels(Dictionary<Guid, string> repoBranches, Dictionary<Guid, Repository> configurationrepositoryNameDictionary)
        {
            var repoBranchModels = new List<dynamic>();

            foreach (var repoBranch in repoBranches)
            {
                dynamic repoBranchModel = new System.Dynamic.ExpandoObject();

                if (repoBranch.Key != Guid.Empty && configurationrepositoryNameDictionary.TryGetValue(repoBranch.Key, out var repo) && repo != null)
                {
                    var repoName = repo.Name;
                    // When _emitDefaults is off, a null name or branch path is left out instead of
                    // written as null.
                    if (_emitDefaults || repoName != null)
                        repoBranchModel.RepositoryName = repoName;

                    if (_emitDefaults || repoBranch.Value != null)
                        repoBranchModel.BranchPath = repoBranch.Value;

                    repoBranchModels.Add(repoBranchModel);
                }
            }

            return repoBranchModels;
        }
    }
}
