/*
 * Copies a Build entity onto a BuildDTO and returns it. Changesets are mapped only when paging is
 * supplied: they are filtered by comment, reduced to one per changeset id, ordered, paged, and
 * then flagged as built, triggering or to-build. Stages are listed by following the Next chain
 * from the first stage, and the last terminated stage in that walk is marked restartable.
 * Changeset, report, tag, comment and issue counts come from the entity's collections.
 */
namespace Continua.Modules.Builds.Services.DataTransferObjects
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;

	using Common.Services.DataTransferObjects;

	using Continua.Shared;
	using Continua.Shared.Extensions;
	using Continua.Comments;
	using Continua.Common.Services.DataTransferObjects;
	using Continua.Core.Entities;
	using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.Repositories.Changesets;

    public static class BuildMapper
    {
	    public static BuildDTO Map(Build build, BuildDTO buildDto = null, Paging changesetPaging = null)
	    {
		    // When a DTO is passed in, its fields are overwritten in place and that same instance
		    // is returned.
		    if (buildDto == null)
		    {
			    buildDto = new BuildDTO();
		    }
			buildDto.Id = build.Id;
			buildDto.ShortId = build.ShortId;
			buildDto.Version = build.Version;
			buildDto.BuildNumber = build.BuildNumber;
			buildDto.StartedByTrigger = build.StartedByTrigger?.Name;
			buildDto.StartedBy = build.StartedByUser == null ? null : Mapping<User,UserInformationDTO>.Map(build.StartedByUser);
			buildDto.StartedFromIPAddress = build.StartedFromIPAddress;
			if (build.TriggeringRepository != null)
			{
				buildDto.TriggeringRepositoryId = build.TriggeringRepository.Id;
			}
			buildDto.Configuration = Mapping<Configuration,SecurableEntityDTO>.Map(build.Configuration);
			if (build.Configuration != null)
			{
				buildDto.Project = Mapping<Project,EntityDTO>.Map(build.Configuration.Project);
                // Only definitions that are enabled and not archived are counted.
                buildDto.ReportCount =
                    build.Configuration.BuildReportDefinitions.Where(r => !r.Archived && r.Enabled).Count();
			}

			// This counts every association before filtering or de-duplication, so it can exceed
			// the number of mapped changesets.
			buildDto.ChangesetCount = build.Changesets.Count();
		    // Without paging, no changesets are mapped and none get Built, Triggering or ToBuild
		    // flags.
		    if (changesetPaging == null)
		    {
			    buildDto.Changesets = new List<ChangesetDTO>();
		    }
		    else
		    {
			    var changesets = build.Changesets.AsEnumerable();
                if (!string.IsNullOrWhiteSpace(changesetPaging.Filter))
                {
                    // Both sides are lower-cased, so the comment match is a case-insensitive
                    // substring test.
                    var lcFilter = changesetPaging.Filter.ToLower();
                    changesets = changesets.Where(x => x.Changeset.Comment.ToLower().Contains(lcFilter));
                }

                // Keeping one association per changeset id keeps the dictionary keys built below
                // unique.
                var orderedChangesets = changesets.DistinctBy(x => x.Changeset.Id).OrderByLatestDescending();
		    
			    IEnumerable<BuildChangesetAssociation> changesetsList;
				if (changesetPaging  != null)
				{
					// For example, SkipCount 20 and PageSize 10 select the 21st to 30th changesets
					// of the ordered list.
					changesetsList =
						orderedChangesets.Skip(changesetPaging.SkipCount).Take(changesetPaging.PageSize);
				}
				else
				{
					changesetsList = orderedChangesets;
				}
			
		        buildDto.Changesets =
			        Mapping<Changeset, ChangesetDTO>.Map(changesetsList.Select(bc => bc.Changeset))
				        .ToList();
				var changesetDict = buildDto.Changesets.ToDictionary(k=>k.Id, v=>v);
				
				//Identify which changesets have their since repositories cache updated when triggering, and thus used in the build
				BuildRepository buildRepository = null;
				
				// Sorting by repository id groups the associations, so the BuildRepository lookup
				// only runs again when the repository changes.
				foreach (var changeset in changesetsList.OrderBy(c=>c.Changeset?.Repository?.Id))
				{
					if (changeset.Changeset != null)
					{
						var repoId = changeset.Changeset.Repository?.Id;
						var changesetId = changeset.Changeset.Id;
						if (buildRepository == null ||
						    buildRepository.Repository.Id != repoId)
						{
							buildRepository = build.BuildRepositories.FirstOrDefault(r =>
								r.Repository.Id == repoId);
						}

						ChangesetDTO changesetDTO = null;

						// A changeset counts as built when its CacheRevision equals the revision
						// this build recorded for its repository.
						if (buildRepository != null && changeset.Changeset.CacheRevision == buildRepository.CacheRevision && 
						    changesetDict.ContainsKey(changesetId))
						{
							changesetDTO = changesetDict[changesetId];
							if (changesetDTO != null)
							{
								changesetDTO.Built = true;
							}
						}
						
						// Triggering and ToBuild are set independently, and they reuse the DTO
						// found above or look it up by id.
						if(changeset.Triggering)
						{
							if (changesetDTO == null && changesetDict.ContainsKey(changesetId))
							{
								changesetDTO = changesetDict[changesetId];
							}

							if (changesetDTO != null)
							{
								changesetDTO.Triggering = true;
							}
						}
						
						if(changeset.ToBuild)
						{
							if (changesetDTO == null && changesetDict.ContainsKey(changesetId))
							{
								changesetDTO = changesetDict[changesetId];
							}

							if (changesetDTO != null)
							{
								changesetDTO.ToBuild = true;
							}
						}
					}
				}
				
		    }
			buildDto.SummaryState = build.SummaryState;
			buildDto.Started = build.Started;
			buildDto.Created = build.Created;
			buildDto.Queued = build.Queued;
			buildDto.Finished = build.Finished;
			buildDto.Pinned = build.Pinned;
			buildDto.PinComment = build.PinComment;
			buildDto.PinUser = Mapping<User, EntityDTO>.Map(build.PinUser);
			buildDto.Priority = build.Priority;
			if (build.StartedFromBuild != null)
			{
				buildDto.StartedFromBuildId = build.StartedFromBuild.Id;
				buildDto.StartedFromBuildVersion = build.StartedFromBuild.Version;
			}

			buildDto.State = build.State;
			buildDto.StatusDateTime = build.StatusDateTime;
			buildDto.StatusMessage = build.StatusMessage;
			buildDto.IsFeatureBranchBuild = build.IsFeatureBranchBuild;
			buildDto.UsesDefaultBranch = build.UsesDefaultBranch;
			buildDto.ArtifactCount = build.Artifacts.Count();
			buildDto.OnlyNotifyTriggeringUser = build.OnlyNotifyTriggeringUser;
			buildDto.CleanedUp = build.CleanedUp;
			buildDto.QuietPeriodExpiry = build.QuietPeriodExpiry;
			// Only tags whose Type is "user", in any case, are kept, and TagCount counts them
			// after this filter.
			buildDto.Tags = Mapping<BuildTag, BuildTagDTO>.Map(build.Tags)
				.Where(t => t.Type.Equals("user", StringComparison.OrdinalIgnoreCase)).ToList();
			buildDto.TagCount = buildDto.Tags.Count();
			var stageDtos = new List<StageDTO>();
			// The walk starts at the stage marked IsFirst, and Order is its zero-based position,
			// so three chained stages get 0, 1 and 2.
			var currentStage = build.Stages.FirstOrDefault(x => x.IsFirst);
			var stageCount = 0;
			StageDTO lastStage = null;
			while (currentStage != null)
			{
				var stageDto = Mapping<Stage,StageDTO>.Map(currentStage);
				stageDto.Order = stageCount++;
				stageDtos.Add(stageDto);
				if (currentStage.State.IsStageTerminated())
				{
					lastStage = stageDto;
				}
				currentStage = currentStage.Next;
			}
			// Because lastStage is overwritten on each terminated stage, only the last one in
			// chain order becomes restartable.
			if (lastStage != null)
			{
				lastStage.Restartable = true;
			}
			buildDto.Stages = stageDtos;
			buildDto.CommentCount = build.Comments.Count();
			var issueCount = 0;
			// Issues are summed over all associations, not just the paged ones, and changesets
			// whose Issues is null are skipped.
			foreach (var cs in build.Changesets)
			{
				if (cs.Changeset.Issues != null)
				{
					issueCount += cs.Changeset.IssueCount;
				}
			}
			buildDto.IssueCount = issueCount;
			buildDto.HasNewChanges = build.HasNewChanges;
			buildDto.TimeOnQueue = build.TimeOnQueue;

			buildDto.RunningActionId = build.RunningActionId;
			buildDto.RunningActionName = build.RunningActionName;
			buildDto.RunningActionType = build.RunningActionType;
			buildDto.RunningActionMessage = build.RunningActionMessage;
			if (build.Comments.Count>0)
			{
				// StartComment takes the message of the first comment in the collection.
				buildDto.StartComment = build.Comments.FirstOrDefault().Message;
			}
			
			return buildDto;
	    }
    }
}
