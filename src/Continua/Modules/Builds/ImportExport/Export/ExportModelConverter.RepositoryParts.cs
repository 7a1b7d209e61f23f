/*
 * Turns repository-related objects into dynamic ExpandoObject models for export. Disabled-time
 * models leave out values that match a default instance unless _emitDefaults is set. Issue
 * connectors and user mappings have their fields copied directly.
 */
using System.Dynamic;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        private dynamic ToDynamicModel(RepositoryDisabledTime disabledTime)
        {
            dynamic model = new ExpandoObject();

            // The default instance is created on first use and kept in the shared field, so later
            // calls compare against the same object.
            if (_defaultRepositoryDisabledTime == null)
            {
                _defaultRepositoryDisabledTime = new RepositoryDisabledTime();
            }

            // Each property is added only when defaults are emitted or its value differs, so a
            // value equal to the default is left out of the model.
            if (_emitDefaults || disabledTime.DisabledDays != _defaultRepositoryDisabledTime.DisabledDays)
            {
                model.DisabledDays = disabledTime.DisabledDays;
            }

            if (_emitDefaults || disabledTime.FromTime != _defaultRepositoryDisabledTime.FromTime)
            {
                model.FromTime = disabledTime.FromTime;
            }

            if (_emitDefaults || disabledTime.ToTime != _defaultRepositoryDisabledTime.ToTime)
            {
                model.ToTime = disabledTime.ToTime;
            }

            return model;
        }

        private dynamic ToDynamicModel(IssueConnector issueConnector)
        {
            dynamic model = new ExpandoObject();
            model.Name = issueConnector.Name;
            model.RegEx = issueConnector.RegEx;
            model.ServerUrl = issueConnector.ServerUrl;

            return model;
        }

        private dynamic ToDynamicModel(RepositoryUserMap userMapping)
        {
            dynamic model = new ExpandoObject();
            model.RepositoryUserName = userMapping.Username;
            // With no linked user, UserName is left off the model rather than set to null.
            if (userMapping.User != null)
            {
                model.UserName = userMapping.User.UserName;
            }

            return model;
        }
    }
}
