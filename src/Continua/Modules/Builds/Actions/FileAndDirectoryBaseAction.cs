/*
 * Declares an empty BuildAction subclass that adds no members.
 */
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions
{
    public class FileAndDirectoryBaseAction : BuildAction { }
}
