/*
 * Orders changesets, changeset tags and build-changeset associations by how recent they are, in
 * both directions. Each ordering ranks branch-head changesets apart from the rest, then sorts by
 * OrderNumber, then by Created. The IQueryable overloads spell out the branch-head test as inline
 * comparisons on Branch.HeadRevision and VCSRevision. The IEnumerable overloads read IsBranchHead
 * instead.
 */
using Continua.Core.Entities;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Repositories.Changesets
{
    public static class IChangesetQueryableExtensions
    {
        /// <summary>
        /// Booleans sort false before true, so descending puts branch heads first. Example: head A
        /// with OrderNumber 5 and non-head B with OrderNumber 9 come out as A, B.
        /// </summary>
        public static IOrderedQueryable<Changeset> OrderByLatestDescending(this IQueryable<Changeset> source)
        {
            // The Length > 0 check stops an empty head revision from matching a changeset whose
            // VCSRevision is also empty.
            return source.OrderByDescending(c => c.Branch != null
                && c.Branch.HeadRevision != null && c.Branch.HeadRevision.Length > 0
                && c.Branch.HeadRevision == c.VCSRevision)
                .ThenByDescending(c => c.OrderNumber)
                .ThenByDescending(c => c.Created);
        }

        /// <summary>
        /// This is the exact reverse of the descending form, so branch heads come last. In the A/B
        /// example the result is B, A.
        /// </summary>
        public static IOrderedQueryable<Changeset> OrderByLatest(this IQueryable<Changeset> source)
        {
            return source.OrderBy(c => c.Branch != null
                && c.Branch.HeadRevision != null && c.Branch.HeadRevision.Length > 0
                && c.Branch.HeadRevision == c.VCSRevision)
                .ThenBy(c => c.OrderNumber)
                .ThenBy(c => c.Created);
        }

        /// <summary>
        /// Tags are ranked by their own changeset using the same three keys, so tags on the same
        /// changeset keep no defined order among themselves.
        /// </summary>
        public static IOrderedQueryable<ChangesetTag> OrderByLatestDescending(this IQueryable<ChangesetTag> source)
        {
            return source.OrderByDescending(ct => ct.Changeset.Branch != null
                && ct.Changeset.Branch.HeadRevision != null && ct.Changeset.Branch.HeadRevision.Length > 0
                && ct.Changeset.Branch.HeadRevision == ct.Changeset.VCSRevision)
                .ThenByDescending(ct => ct.Changeset.OrderNumber)
                .ThenByDescending(ct => ct.Changeset.Created);
        }

        public static IOrderedQueryable<ChangesetTag> OrderByLatest(this IQueryable<ChangesetTag> source)
        {
            return source.OrderBy(ct => ct.Changeset.Branch != null
                && ct.Changeset.Branch.HeadRevision != null && ct.Changeset.Branch.HeadRevision.Length > 0
                && ct.Changeset.Branch.HeadRevision == ct.Changeset.VCSRevision)
                .ThenBy(ct => ct.Changeset.OrderNumber)
                .ThenBy(ct => ct.Changeset.Created);
        }

        /// <summary>
        /// In-memory variant: the head test comes from IsBranchHead rather than the inline revision
        /// comparison.
        /// </summary>
        public static IOrderedEnumerable<Changeset> OrderByLatestDescending(this IEnumerable<Changeset> source)
        {

            return source.OrderByDescending(c => c.IsBranchHead)
                .ThenByDescending(c => c.OrderNumber)
                .ThenByDescending(c => c.Created);
        }

        public static IOrderedEnumerable<Changeset> OrderByLatest(this IEnumerable<Changeset> source)
        {
            return source.OrderBy(c => c.IsBranchHead)
                .ThenBy(c => c.OrderNumber)
                .ThenBy(c => c.Created);
        }

        /// <summary>
        /// After the changeset's own IsBranchHead, the association's BranchHead flag breaks ties
        /// before OrderNumber and Created are compared.
        /// </summary>
        public static IOrderedEnumerable<BuildChangesetAssociation> OrderByLatestDescending(this IEnumerable<BuildChangesetAssociation> source)
        {

            return source.OrderByDescending(bc => bc.Changeset.IsBranchHead)
                .ThenByDescending(bc => bc.BranchHead)
                .ThenByDescending(bc => bc.Changeset.OrderNumber)
                .ThenByDescending(bc => bc.Changeset.Created);
        }

        /// <summary>
        /// Ascending mirror of the association ordering, with the same four keys in the same order.
        /// </summary>
        public static IOrderedEnumerable<BuildChangesetAssociation> OrderByLatest(this IEnumerable<BuildChangesetAssociation> source)
        {
            return source.OrderBy(bc => bc.Changeset.IsBranchHead)
                .ThenBy(bc => bc.BranchHead)
                .ThenBy(bc => bc.Changeset.OrderNumber)
                .ThenBy(bc => bc.Changeset.Created);
        }
    }
}
