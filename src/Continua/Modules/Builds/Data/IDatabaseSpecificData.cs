/*
 * Declares one database-specific operation that inserts a batch of changeset source files.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Repositories;

namespace Continua.Modules.Builds.Data
{
    public interface IDatabaseSpecificData
    {
        void InsertChangesetFiles(IList<SourceFile> changesetFiles);
    }
}
