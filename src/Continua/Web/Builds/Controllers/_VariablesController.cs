/*
 * Serves the administration page and AJAX calls for managing variables: an Index view listing
 * application and environment variables, and JSON endpoints to fetch, add, update and delete one
 * variable. The variable actions first call RequirePermissions for the administrator permission.
 * They then run their service call inside With<IVariablesService>, whose lambda writes results
 * back to captured locals. Service DTOs become VariableModel objects carrying the time zone offset
 * plus Get and Delete URLs from Url.Action, so the client can call Variable and Delete directly.
 * Errors in AJAX actions come back as JSON from HandleAjaxException instead of an error page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Continua.Common.Enums;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using System.Web.Script.Serialization;
using Continua.Web.Models;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common;
using Continua.Common.SharedResources;
using Continua.Stepping.Common;

namespace Continua.Web.Builds.Controllers
{
	public class _VariablesController : AdministrationController
	{
		#region MANAGING VARIABLES
        [HttpGet]
        [Breadcrumb("Variables", "*Administration")]
        public ActionResult Index()
        {
            RequirePermissions("Administration.Administrator");

            // Both lists start empty, so the view still receives two groups if the service never
            // assigns them.
            IEnumerable<VariableDTO> applicationVariables = Enumerable.Empty<VariableDTO>();
            IEnumerable<VariableDTO> environmentVariables = Enumerable.Empty<VariableDTO>();
            try
            {
                With<IVariablesService>(x =>
                {
                    applicationVariables = x.GetApplicationVariables(null);
                    environmentVariables = x.GetEnvironmentVariables(null);
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
                // On failure both lists are cleared after HandleException runs, so the page is
                // rendered empty rather than with partial lists.
                applicationVariables = Enumerable.Empty<VariableDTO>();
                environmentVariables = Enumerable.Empty<VariableDTO>();
            }

            List<VariablesModel> model = new List<VariablesModel>();
            // The view always gets exactly two groups in this order, Application then Environment,
            // differing in the boolean passed (false, then true).
            model.Add(new VariablesModel("Application", false, ConvertVariableDTOsToModels(applicationVariables)));
            model.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(environmentVariables)));
            return View(model);
        }

        public ActionResult Variable(Guid id)
        {
            RequirePermissions("Administration.Administrator");

            VariableModel actualModel;
            try
            {
                // The model is created before the service call so the local is definitely
                // assigned; the lambda then replaces it with the converted application variable
                // looked up by id.
                actualModel = new VariableModel(TimeZoneOffsetInfo);
               
                With<IVariablesService>(x =>
                {
                    VariableDTO variable = x.GetApplicationVariable(id);
                    actualModel = ConvertVariableDTOToModel(variable);
                });
                return Json(actualModel);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }
        }

        [HttpPost]
        public ActionResult New(VariableDTO variable)
        {
            RequirePermissions("Administration.Administrator");

            try
            {
                With<IVariablesService>(x =>
                {
                    // The parameter is overwritten with the DTO the service returns, so the JSON
                    // and the Get and Delete URLs reflect that returned object, including its Id.
                    variable = x.AddVariable(variable);
                });
                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            RequirePermissions("Administration.Administrator");

            try
            {
                With<IVariablesService>(x =>
                {
                    x.DeleteVariable(id);
                });
            }
            catch (Exception JsonExc)
            {
                return Json(HandleAjaxException(JsonExc, false, true));
            }
            // Reached only when DeleteVariable did not throw; the client gets a plain JSON true,
            // while failures return the HandleAjaxException result instead.
            return Json(true);
        }

        [HttpPost]
        public ActionResult Update(VariableDTO variable)
        {
            RequirePermissions("Administration.Administrator");

            try
            {
                With<IVariablesService>(x =>
                {
                    // As in New, the returned DTO replaces the posted one before conversion, so
                    // the response shows what the service returned.
                    variable = x.UpdateVariable(variable);
                });

                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, true));
            }
        }

        IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables)
        {
            List<VariableModel> actualModels = new List<VariableModel>();

            // A null sequence yields an empty list rather than an exception, so the view always
            // receives a list.
            if (variables != null)
            { 
                foreach (VariableDTO variableDTO in variables)
                {
                    VariableModel actualModel = ConvertVariableDTOToModel(variableDTO);
                    actualModels.Add(actualModel);
                }
            }
            return actualModels;
        }

        VariableModel ConvertVariableDTOToModel(VariableDTO variableDTO)
        {
            // Both URLs embed the variable's Id as a route value, so each model links back to this
            // controller's Variable and Delete actions for that same variable.
            return new VariableModel(TimeZoneOffsetInfo, variableDTO)
            {
                GetUrl = Url.Action("Variable", new { id = variableDTO.Id }),
                DeleteUrl = Url.Action("Delete", new { id = variableDTO.Id })
            };
        }

		[HttpPost]
        public ActionResult GetQuerySuggestions(string slug, QuerySuggestionFor suggestionsFor, string current)
        {
            IEnumerable<Suggestion> suggestions = Enumerable.Empty<Suggestion>();
            try
            {
                // The service receives null for its first two arguments; only suggestionsFor and
                // current are passed through.
                With<IConfigurationService>(x =>
                {
                    suggestions = x.GetQuerySuggestions(null, null, suggestionsFor, current);
                });
            }
            catch (Exception)
            {
                // Any exception is swallowed and replaced by an empty sequence, so the client
                // receives an empty JSON array rather than an error.
                suggestions = Enumerable.Empty<Suggestion>();
            }

            // ToArray runs the sequence before serialization, so the Json result holds a finished
            // array.
            return Json(suggestions.ToArray());
		}
		#endregion
    }
}
