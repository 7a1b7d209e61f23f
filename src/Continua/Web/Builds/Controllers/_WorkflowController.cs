/*
 * Backs the build configuration workflow editor with POST endpoints. Each endpoint calls
 * IConfigurationService through With and returns JSON, except Action, which renders a plug-in
 * property view. Failures are turned into an AjaxError through HandleAjaxException. Save
 * deserializes the posted stage JSON, and when parsing fails on an unterminated string it rebuilds
 * the error with a fragment of the JSON around the failing position. Actions keeps the slim action
 * list in MemoryCache for two hours, guarded by double-checked locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.ServiceModel;
using System.Web.Script.Serialization;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Shared.Extensions;
using Continua.Web.Models;
using Continua.Web.Helpers;
using Continua.Web.PlugIn;
using System.Text.RegularExpressions;
using System.Runtime.Caching;
using Continua.API.PlugIns;

namespace Continua.Web.Builds.Controllers
{
	public class _WorkflowController : AdministrationController
    {
        [HttpPost]
        public ActionResult Load(Guid id)
        {
            var configuration = new ConfigurationDTO();

            try
            {                
                this.With<IConfigurationService>(x =>
                {
                    // The service call runs inside the callback given to With, and its result
                    // reaches the outer variable through the closure.
                    configuration = x.GetConfigurationById(id, true, true, false);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }

            // Only Stages is sent, wrapped in an anonymous object, so the JSON has a single Stages
            // member.
            var data = new { configuration.Stages };
            return Json(data);
        }

        [HttpPost]
        public ActionResult Save(Guid id, string stagesJson)
        {
            var message = string.Empty;
            JavaScriptSerializer serializer;
            StageDefinitionDTO[] stages;

            try
            {
                serializer = new JavaScriptSerializer();
                // The serializer's default length limit is lifted so that large stage definitions
                // still deserialize.
                serializer.MaxJsonLength = Int32.MaxValue;
                stages = serializer.Deserialize<StageDefinitionDTO[]>(stagesJson);

                message = String.Empty;
                this.With<IConfigurationService>(x =>
                {                    
                    // Whatever message the service returns goes back as errorMessage, and success
                    // is still true even when that message is non-empty.
                    message = x.UpdateStagesForConfig(id, stages);
                });
            }
            catch (Exception ex)
            {
                // The detailed error is tried first. It is null for any other kind of failure, and
                // then the generic handling applies.
                AjaxError err = GetImprovedUnterminatedStringError(ex, id, stagesJson);

                if (err == null)
                    err = HandleAjaxException(ex, false, true);

                return Json(err);
            }

            var data = new { success = true, errorMessage = message };
            return Json(data);
        }

        /// <summary>
        /// Builds an AjaxError only for JavaScriptSerializer's unterminated-string
        /// ArgumentException and returns null in every other case. It reads the character position
        /// from the message and quotes the nearby JSON.
        /// </summary>
        private AjaxError GetImprovedUnterminatedStringError(Exception ex, Guid configId, string stagesJson)
        {
            AjaxError err = null;
            // The message text is matched without regard to case.
            if (ex is ArgumentException && ex.Message != null && ex.Message.IndexOf("Unterminated string passed in", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The position is taken from the first parenthesised integer in the message.
                Match m = Regex.Match(ex.Message, @"\(\d+\)");
                int position = -1;
                if (m.Success)
                {
                    string posStr = m.Value;
                    posStr = posStr?.TrimStart('(')?.TrimEnd(')');
                    // A position that is zero, negative or can't be parsed leaves err null, so the
                    // caller falls back to generic handling.
                    if (Int32.TryParse(posStr, out position) && position > 0)
                    {
                        // Up to 1000 characters before the position are quoted, and together with
                        // the text after it the quote reaches 2000. For position 1500 this gives
                        // exceptionIdx 500, exceptionLen 1000 and len 1000. For position 300 it
                        // gives exceptionIdx 0, exceptionLen 300 and len 1700.
                        int exceptionIdx = position < 1000 ? 0 : position - 1000;
                        int exceptionLen = position < 1000 ? position : 1000;
                        int len = 2000 - exceptionLen;
                        string beforeErrStr = stagesJson.SafeSubstring(exceptionIdx, exceptionLen);
                        string afterErrStr = stagesJson.SafeSubstring(position, len);

                        // The ^*^ marker sits exactly at the reported position, and the parser's
                        // exception is kept as the inner exception.
                        ArgumentException e = new ArgumentException($"Unterminated string found in JSON sent when saving stages for configuration with id {configId}. Character position is {position} marked by ^*^ in following fragment of JSON: {beforeErrStr}^*^{afterErrStr}", ex);
                        err = HandleAjaxException(e, false, true);
                    }
                }
            }
            return err;
        }

        [HttpPost]
        public ActionResult Action(Guid id, string name)
        {
            var model = new PlugInModel(TimeZoneOffsetInfo);

            try
            {
                this.With<IConfigurationService>(x =>
                {                    
                    // The service result replaces the PlugInDescription set on the new model.
                    model.PlugInDescription = x.GetActionByName(id, name);
                });
            }
            catch(Exception ex)
            {
                // Unlike the JSON endpoints, this does not return on failure, so rendering goes on
                // with the model as it stands.
                HandleException(ex);
            }

            var permissions = GetPermissions();

            // The renderer draws the description in a tabbed view showing the name, the enabled
            // state and the comments.
            var render = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription , model.PlugIn, permissions, false);
            render.Style = RenderStyle.Tabs;
            render.RenderName = true;
            render.RenderEnabled = true;
            render.RenderTabsView = true;
            render.RenderComments = true;

            return View(render);
        }

        /// <summary>
        /// The lock is static, so every controller instance shares it and only one request at a
        /// time can fill the cache.
        /// </summary>
        private static readonly object _actionDescriptionsCacheLock = new Object();

        /// <summary>
        /// A new policy is made for each Set, so expiry falls two hours after the moment of
        /// caching.
        /// </summary>
        private System.Runtime.Caching.CacheItemPolicy ActionDescriptionsCIP()
        {
            return new CacheItemPolicy()
            {
                AbsoluteExpiration = System.DateTimeOffset.UtcNow.AddHours(2)
            };
        }

        [HttpPost]
        public ActionResult Actions(Guid id)
        {
            IList<PlugInDescriptionSlim> actions;
            try
            {
                // The first read takes no lock. The second read inside the lock stops requests
                // that waited on it from each calling the service again.
                actions = (MemoryCache.Default.Get("actionDescriptionsSlim") as IList<PlugInDescriptionSlim>);
                if (actions == null)
                {
                    lock (_actionDescriptionsCacheLock)
                    {
                        actions = (MemoryCache.Default.Get("actionDescriptionsSlim") as IList<PlugInDescriptionSlim>);
                        if (actions == null)
                        {
                            // The cache key does not include id, so the list loaded for the first
                            // configuration is returned for every id until it expires.
                            this.With<IConfigurationService>(x =>
                            {
                                actions = x.GetActionDescriptionsSlim(id);
                            });

                            // If the service throws, nothing is cached and the error goes back to
                            // the client.
                            MemoryCache.Default.Set("actionDescriptionsSlim", actions, ActionDescriptionsCIP());
                        }
                    }
                }                                
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }

            return Json(actions);
        }

        [HttpPost]
        public ActionResult ActionDescription(Guid id, string name)
        {
            var description = new PlugInDescription();
            try
            {
                this.With<IConfigurationService>(x =>
                {                    
                    description = x.GetActionByName(id, name);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }

            return Json(description);
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult ValidateAction(Guid id, PlugInDTO action)
        {
            try
            {
	            // Get a clean version of the plugin name
                action.Name = action.Name.RemoveHtmlXss();

                this.With<IConfigurationService>(x => 
                {                
                    // A failed validation surfaces as an exception. On success the posted action
                    // is echoed back.
                    x.ValidateAction(action, id); 
                });
            }
            catch (Exception ex)
            {
                AjaxError err = HandleAjaxException(ex, false, true);
                // A ValidationFault is flagged as an error with ErrorOverride set. Other
                // exceptions keep the flags HandleAjaxException gave them.
                if (ex is FaultException<ValidationFault>)
                {
                    err.IsError = true;
                    err.ErrorOverride = true;
                }
                return Json(err);
            }
            return Json(action);
        }

        [HttpPost]
        public ActionResult ValidateWorkspaceRules(Guid id, string rules)
        {
            var wsRules = new List<WorkspaceRuleDTO>();
            try
            {
                // The raw rules text goes to the service, and the parsed rules it returns are sent
                // back.
                this.With<IConfigurationService>(x =>
                {
                    wsRules = x.ValidateWorkspaceRules(id, rules).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }
            return Json(wsRules);
        }

        [HttpPost]
        public ActionResult ValidateWorkspaceRepositoryRules(Guid id, string rules)
        {
            var wsRules = new List<WorkspaceRuleDTO>();
            try
            {
                // Works like ValidateWorkspaceRules, but uses the service's repository rule
                // validation.
                this.With<IConfigurationService>(x =>
                {
                    wsRules = x.ValidateWorkspaceRepositoryRules(id, rules).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }
            return Json(wsRules);
        }

        [HttpPost]
        public ActionResult ValidateArtifactRules(Guid id, string rules)
        {
            var artifactRules = new List<ArtifactRuleDTO>();
            try
            {
                // The artifact rules text is checked by the service, and the parsed
                // ArtifactRuleDTO list is sent back.
                this.With<IConfigurationService>(x =>
                {
                    artifactRules = x.ValidateArtifactRules(id, rules).ToList();
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }

            return Json(artifactRules);
        }

    }

}
